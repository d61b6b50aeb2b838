using System;

namespace Zalriza.Common.WinOper
{
    /// <summary>
    /// 操作系统信息
    /// </summary>
    public class OSVersionInfo
    {
        public static string Name
        {
            get { return Environment.OSVersion.VersionString; }
        }

        public static string ServicePack
        {
            get { return Environment.OSVersion.ServicePack; }
        }

        public static string Edition
        {
            // This is the platform enum name, such as Win32NT or Unix, not a product edition.
            get { return Environment.OSVersion.Platform.ToString(); }
        }

        public static int OSBits
        {
            // Reports the OS width, not the process width. A 32-bit process on a 64-bit OS gives
            // 64.
            get { return Environment.Is64BitOperatingSystem ? 64 : 32; }
        }
    }
}
