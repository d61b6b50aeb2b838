using System;

namespace Zalriza.Common
{
    public class ArrayUtility
    {
        /// <summary>
        /// 两个数组长度与内容都相同
        /// </summary>
        public static bool IsEqual(byte[] a, byte[] b)
        {
            // Covers the null and length cases: both null gives true, one null gives false,
            // different lengths give false.
            if (a == null || b == null || a.Length != b.Length)
                return a == b;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>
        /// 整数转4字节(低位在前, 同SKF的ULONG)
        /// </summary>
        public static byte[] IntToHex(int value)
        {
            // Low byte first. Example: 0x12345678 gives 78 56 34 12, and -1 gives FF FF FF FF.
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }
    }
}
