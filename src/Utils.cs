/*
 * Static helpers that read and write big-endian integers and doubles in byte arrays for the FLV
 * parsing code.
 */
using System;
using System.Text;

namespace VideoHelper
{
    class Utils
    {
        /// <summary>
        /// Only a byte of exactly 1 counts as true.
        /// </summary>
        public static bool ReadBoolen(byte[] arry, int start)
        {
            return (arry[start] == 1);
        }

        /// <summary>
        /// Reverses the 8 bytes so that a big-endian double from the file matches the order
        /// BitConverter reads on a little-endian host. WriteDouble does the reverse.
        /// </summary>
        public static double ReadDouble(byte[] arry, int start)
        {
            byte[] double_bytes = new byte[8];
            for (int i = 0; i < 8; ++i)
            {
                double_bytes[7 - i] = arry[start + i];
            }

            return BitConverter.ToDouble(double_bytes, 0);
        }

        public static int ReadInt16(byte[] arry, int start)
        {
            return (int)(ReadyNInt(arry, start, 2));
        }

        public static string ReadString(byte[] arry, int start, int count)
        {
            return ASCIIEncoding.Default.GetString(arry, start, count);
        }

        /// <summary>
        /// Builds a big-endian unsigned value from 1 to 4 bytes and throws on any other count.
        /// Bytes 01 02 give (1 &lt;&lt; 8) + 2 = 258.
        /// </summary>
        public static uint ReadyNInt(byte[] arry, int start, int count)
        {
            if (count > 4 || count < 1)
            {
                throw new Exception("Too many byte to convert to int");
            }

            uint rv = 0;
            for (int i = start, i_end = start + count; i < i_end; ++i)
            {
                uint v = arry[i];
                int sh = (i_end - i - 1) << 3;
                rv += (v << sh);
            }

            return rv;
        }

        /// <summary>
        /// Writes num big-endian, so 258 becomes 00 00 01 02.
        /// </summary>
        public static byte[] UInt32ToArry(uint num)
        {
            byte[] arry = new byte[4];
            arry[0] = (byte)((num >> 24) & 0xff);
            arry[1] = (byte)((num >> 16) & 0xff);
            arry[2] = (byte)((num >> 8) & 0xff);
            arry[3] = (byte)(num & 0xff);

            return arry;
        }

        public static bool WriteDouble(byte[] arry, int start, double d)
        {
            byte[] double_bytes = BitConverter.GetBytes(d);

            if (double_bytes.Length != 8)
            {
                return false;
            }

            for (int i = 0; i < 8; ++i)
            {
                arry[start + i] = double_bytes[7 - i];
            }

            return true;
        }

    }
}
