/*
 * Converts between objects and raw bytes. Two methods use the marshaller, so their bytes follow
 * the unmanaged layout of the type. The one-argument Bytes2Object reads a BinaryFormatter stream
 * instead. The serial decoder uses Object2Bytes to build frames and Bytes2Object(buff, typ) to
 * read frame headers.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace FENRONIX
{
    internal class ByteConvertHelper
    {
        public static byte[] Object2Bytes(object obj)
        {
            // The array is sized to the marshalled size of the object's type, so it holds exactly
            // one unmanaged copy of it.
            int size = Marshal.SizeOf(obj);
            byte[] bytes = new byte[size];

            // Pinning keeps the array from moving while the marshaller writes to its address;
            // finally frees the handle even if marshalling throws.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(obj, handle.AddrOfPinnedObject(), true);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }
        /// <summary>
        /// byte数组转结构体
        /// </summary>
        /// <param name="buff"></param>
        /// <param name="typ"></param>
        /// <returns></returns>
        public static object Bytes2Object(byte[] buff, Type typ)
        {
            // Only the first SizeOf(typ) bytes of buff are read, so buff must be at least that
            // long.
            int len = Marshal.SizeOf(typ);
            IntPtr i = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.Copy(buff, 0, i, len);
                return Marshal.PtrToStructure(i, typ);
            }
            finally
            {
                Marshal.FreeHGlobal(i);
            }
        }


        /// <summary>
        /// byte数组转结构体  支持字符串的转换
        /// </summary>
        /// <param name="buff"></param>
        /// <returns></returns>
        public static object Bytes2Object(byte[] buff)
        {
            object obj;
            using (MemoryStream stream = new MemoryStream(buff))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                obj = formatter.Deserialize(stream);
            }
            return obj;
        }
    }
}
