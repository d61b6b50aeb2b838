using System;
using System.Runtime.InteropServices;

namespace Zalriza.Common.WinOper
{
    /// <summary>
    /// 操作系统信息
    /// </summary>
    public class OSVersionInfo
    {
        public static string Name
        {
            get { return RuntimeInformation.OSDescription; }
        }

        public static string ServicePack
        {
            get { return Environment.OSVersion.ServicePack; }
        }

        public static string Edition
        {
            get { return Environment.OSVersion.VersionString; }
        }

        public static int OSBits
        {
            get { return Environment.Is64BitOperatingSystem ? 64 : 32; }
        }
    }
}
