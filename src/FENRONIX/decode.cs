/*
 * Frames commands over a serial port and dispatches received frames to registered handlers. The
 * DataReceived handler copies incoming bytes into the ring buffer usartbuf. The thread started by
 * star_decode polls that buffer every 100 ms and assembles a 10-byte header plus head.len payload
 * bytes. It checks both sums and the target address, then calls the delegate stored in Cmds for
 * the command. send_cmd writes the same layout: a header with its own sum, the data, then a
 * two-byte data sum. Open sys_port and set localaddr and the handlers before starting the thread.
 */
using System;
using System.IO.Ports;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;

namespace FENRONIX
{
    /// <summary>
    /// 串口通信
    /// </summary>
    internal class decode
    {
        public byte localaddr;
        private playload rev_pload;
        private int rev_num;
        private int time;
        public SerialPort sys_port = new SerialPort();
        public buffer usartbuf;
        private byte dst_addr = 0xff;
        /// <summary>
        /// Holds the header bytes gathered so far; rev_num counts how many bytes of the header, or
        /// of the whole frame, have arrived.
        /// </summary>
        private byte[] rev_buf = new byte[1024];
        private Thread t;
        private Hashtable Cmds = new Hashtable();
        public byte link;
        //构造函数

        public delegate void do_cmd_fun(byte[] arg ,byte addr);

        public decode()
        {
            rev_pload.data = new byte[1024];//分配内存空间
            usartbuf.data = new byte[1024];
            t = new Thread(new ThreadStart(decode_fun));//新建解析线程
            sys_port.DataReceived += new SerialDataReceivedEventHandler(this.sys_port_DataReceived); 

        }

        private void sys_port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] btbuf = new byte[1024];  //定义缓存区域

            // Reads at most 1024 bytes per pass and loops until the port reports nothing left, so
            // a large burst is drained in chunks.
            int number = Math.Min(sys_port.BytesToRead, btbuf.Length);//得到数据长度
            while (number > 0)
            {
                number = sys_port.Read(btbuf, 0, number);  //读取数据
                write_buffer(ref usartbuf,btbuf, number);
                number = Math.Min(sys_port.BytesToRead, btbuf.Length);
            }
        }


        public void star_decode()
        {
            t.Start();
        }

        public void stop_decode()
        {
            t.Abort();
        }

        public byte Dst_addr
        {
            get
            {
                return dst_addr;
            }
            set
            {
                dst_addr = value;
            }
        }
        private UInt16 add_sum(byte[] arg,int len)
        {
            UInt16 sum = 0;

            // Plain byte sum that wraps at 65536; for example, 0xFF + 0x02 gives 0x0101.
            for (int i = 0; i < len; i++)
            {
                sum = (UInt16)(sum + arg[i]);
            }
            return sum;
        }

        public void send_cmd(byte cmd, byte[] data, byte len)
        {
            sendhead cmd_send = new sendhead();
            UInt16 sum = 0;

            if(false == sys_port.IsOpen)
            {
                return ;
            }

            cmd_send.head1 = Convert.ToByte('J');
            cmd_send.head2 = Convert.ToByte('W');
            cmd_send.addr = dst_addr;
            cmd_send.localaddr = localaddr;
            cmd_send.cmd = cmd;
            // len counts the data plus the two trailing sum bytes, so 3 data bytes give 5.
            cmd_send.len = (byte)(len + 2);
            cmd_send.checksum = 0;
            byte[] Send_buf = ByteConvertHelper.Object2Bytes(cmd_send);

            // The header is marshalled twice: first with a zero checksum so every byte but the
            // last two can be summed, then again with that sum filled in.
            cmd_send.checksum = add_sum(Send_buf,Send_buf.Length -2);
            Send_buf = ByteConvertHelper.Object2Bytes(cmd_send);

           
            sys_port.Write(Send_buf,0, Send_buf.Length);
            sum = add_sum(data, len);
            
            if(len >0)
            {
               
                try
                {
                    sys_port.Write(data, 0, len);
                }
                catch (Exception)
                {
                }

            }
            try
            {
                // The data sum goes out in UInt16's marshalled byte order, which decode_fun reads
                // back with BitConverter.
                sys_port.Write(ByteConvertHelper.Object2Bytes(sum), 0, 2);
            }
            catch (Exception)
            {
            }
            


        }



        public int write_buffer(ref buffer buf, byte[] data, int len)
        {
            // Ring-buffer writer shared with read_buffer: pw wraps at 1024, and when it meets pr,
            // pw steps back one slot and i - len is returned. For example, if pw meets pr after
            // the third of 5 bytes, len is then 2, and 5 - 2 = 3 is returned.
            int i = len;
            int temp=0;
            while (len-- > 0)
            {
                buf.data[buf.pw++] = data[temp++];
                if (buf.pw == 1024)
                    buf.pw = 0;
                if(buf.pw == buf.pr)
                {
                    buf.pw--;
                    if (buf.pw < 0)
                        buf.pw = 1023;
                    return (i - len);
                    
                }
            }
            return i;
        }

         private int read_buffer(ref buffer buf, ref byte[] data, int len)
        {

            int i = len;
            int temp = 0;
            // pr equal to pw means the buffer is empty. Otherwise bytes are copied until len is
            // met or pr reaches pw, and the count copied is returned.
            if(buf.pr == buf.pw)
            {
                return 0;
            }
            while (len > 0)
            {
                len--;
                data[temp++]= buf.data[buf.pr++];
                if (buf.pr == 1024)
                    buf.pr = 0;
                if (buf.pr == buf.pw)
                    return (i - len);

            }
            return i;
        }

         private void decode_fun()
        {

            while(true)
            {
                // Each pass reads at most what the header still lacks, or up to 100 payload bytes.
                Thread.Sleep(100);
                byte[] data = new byte[100];

                int j = 0;
                if (rev_num < 10)
                {
                    j = read_buffer(ref usartbuf, ref data, 10 - rev_num);
                    data.CopyTo(rev_buf, rev_num);               //copy data from index of zero to index of rev_num
                    rev_num += j;
                }

                if (rev_num >= 10)
                {
                    rev_pload.head = (sendhead)ByteConvertHelper.Bytes2Object(rev_buf, typeof(sendhead));//处理数据
                    // A header is accepted only if it starts with 'J' 'W', its checksum equals the
                    // sum of its first 8 bytes, and len is at least 2. Otherwise all 10 gathered
                    // bytes are dropped and gathering starts over.
                    if (rev_pload.head.head1 == 'J' && rev_pload.head.head2 == 'W' && rev_pload.head.checksum == add_sum(rev_buf, 8) && rev_pload.head.len >= 2)
                    {
                        if (rev_num < 10 + rev_pload.head.len)
                        {
                            j = read_buffer(ref usartbuf, ref data, Math.Min(data.Length, 10 + rev_pload.head.len - rev_num));
                            // Payload bytes are placed at rev_num minus the header size, so the
                            // payload starts at index 0 of rev_pload.data.
                            data.CopyTo(rev_pload.data, rev_num - Marshal.SizeOf(rev_pload.head));             //copy head to data,and data is  the message content
                            rev_num += j;

                            if (rev_num >= 10 + rev_pload.head.len)
                            {

                                // The last two payload bytes hold the data sum; for example, len 5
                                // means 3 data bytes at indexes 0 to 2 and the sum at 3 and 4. A
                                // frame with a wrong sum or for another address is dropped without
                                // notice.
                                if ((BitConverter.ToUInt16(rev_pload.data, rev_pload.head.len - 2) == add_sum(rev_pload.data, rev_pload.head.len - 2)) && (rev_pload.head.addr == localaddr))
                                {
                                    if (Cmds[(CMDS)rev_pload.head.cmd] != null)//有此命令,则调用
                                    {
                                        // A len of exactly 2 means no data, so the handler gets
                                        // null instead of the buffer.
                                        if (rev_pload.head.len > 2)
                                            (Cmds[(CMDS)rev_pload.head.cmd] as do_cmd_fun)(rev_pload.data, rev_pload.head.localaddr);
                                        else
                                            (Cmds[(CMDS)rev_pload.head.cmd] as do_cmd_fun)(null, rev_pload.head.localaddr);
                                    }


                                }
                              
                                rev_num = 0;
                            }
                        }
                    }
                    else
                    {
                        rev_num = 0;
                    }
                }
                if (j > 0)
                {
                    time = 0;
                }
                else
                {
                    time++;
                }


                // More than 20 passes without new bytes, about 2 seconds, discards a half-received
                // frame.
                if (time > 20)
                {
                    time = 0;
                    rev_num = 0;
                }

            }
        }


        public void add_cmd(CMDS CMD, do_cmd_fun cmd_fun)//按键添加c命令
        {

            // A second registration for the same command is chained onto the existing delegate, so
            // both handlers run in turn; the indexer's setter replaces instead.
            if (Cmds[CMD] != null)
            {

                do_cmd_fun fun = Cmds[CMD] as do_cmd_fun;
                fun += cmd_fun;
                Cmds[CMD] = fun;
                return;
            }
            Cmds[CMD] = cmd_fun;
        }

        public do_cmd_fun this[CMDS key]
        {
            get
            {
                return Cmds[key] as do_cmd_fun;
            }
            set
            {
                Cmds[key] = value;
            }
        }




    }

}
