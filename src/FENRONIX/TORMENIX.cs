/*
 * Declares the numbered command codes and the plain data structures for messages exchanged with a
 * device, where a sendhead header travels with a byte payload; no methods are defined here, so the
 * order of calls and how fields are filled is decided elsewhere.
 */
using System;
using System.IO.Ports;
using Microsoft.Win32;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System.Windows;
using System.Windows.Forms;

namespace FENRONIX
{
	/// <summary>
	/// Values count up from zero in declaration order, so CMD_LINK is 0 and CMD_READ_dbm is 1;
	/// inserting or reordering a member shifts every later code.
	/// </summary>
	public enum CMDS
	{
		CMD_LINK = 0,  //连接心跳帧
		CMD_READ_dbm,  //读取dBm值
		CMD_CAL_USR,   //用户区
		CMD_CAL_OPM,   //光功率计区
		CMD_CAL_OPM_USR, //光功率计区
		CMD_DEL,       //复位出厂设置
		CMD_PUSH_DEL,  //推出复位出厂设置

		CMD_PUSH_OPM,  //推出(读取光功率值工作模式)光功率计区-->客户区的校准
		CMD_PUSH_CAL,  //推出(读取光功率值工作模式)用户区-->光功率计区的校准
		CMD_PUSH_dbm,  //推出只读(读取光功率值工作模式)

		CMD_ZERO,      //设置归零值
		CMD_PUSH_ZERO, //设置归零值

		CMD_UPDATA,  //升级
		CMD_PUSH_UPDATA,

		CMD_READTHR,    //读阈值
		CMD_PUSH_READTHR,
		CMD_READrelatethr,   //读相对阈值
		CMD_PUSH_READrelatethr,
		CMD_SET_THR,       //设阈值
		CMD_PUSH_SET_THR,

		CMD_SET_ADDR, //设置地址
		CMD_PUSH_SET_ADDR,

		CMD_DEF_CAL, //默认校准值
		CMD_PUSH_DEF_CAL,

		CMD_CAL,    //校准

		CMD_SET_TIME, //设置高级模式下时间
		
		CMD_UPDATE_OPM,
		
		CMD_SET_OPM_WAVE_NUM,
		CMD_SET_OPM_WAVE,
		CMD_SET_OPM_TYPE,
		
		CMD_Change_OPM_WAVE,
	}

	public struct buffer
	{
		public byte[] data;
		public short pw;
		public short pr;
	}

    [Serializable]
	public struct playload
	{
	  public sendhead  head;
	  public byte[] data;
	}

	public struct sendhead
	{
		public byte head1;
		public byte head2;
		public byte addr;
		public byte localaddr;
		public byte rev2;
		public byte rev3;
		public byte cmd;
		/// <summary>
		/// As a byte, len holds at most 255.
		/// </summary>
		public byte len;
		public ushort checksum;
	}
}
