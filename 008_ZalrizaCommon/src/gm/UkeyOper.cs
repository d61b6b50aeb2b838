using System;
using System.Runtime.InteropServices;

namespace Zalriza.Common.gm
{
    /// <summary>
    /// 按路径加载UKey的SKF驱动库(Mono/Linux下用dlopen)
    /// </summary>
    public class UkeyOper
    {
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        private const int RTLD_NOW = 2;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint SKF_EnumDev(bool bPresent, byte[] szNameList, ref uint pulSize);

        private IntPtr hModule = IntPtr.Zero;

        public bool LoadDll(string dllPath)
        {
            // Windows-style backslashes from the config are turned into slashes. RTLD_NOW resolves
            // every symbol at load, so a library with a missing dependency fails here and not on a
            // later call.
            hModule = dlopen(dllPath.Replace('\\', '/'), RTLD_NOW);
            return hModule != IntPtr.Zero;
        }

        /// <summary>
        /// 枚举设备, 返回0成功, 设备名以\0分隔
        /// </summary>
        public int skf_EnumDev(bool bPresent, byte[] szNameList, ref uint pulSize)
        {
            // The symbol is looked up on each call. Without a loaded library the result is -1
            // rather than an exception.
            IntPtr proc = hModule == IntPtr.Zero ? IntPtr.Zero : dlsym(hModule, "SKF_EnumDev");
            if (proc == IntPtr.Zero)
                return -1;
            SKF_EnumDev enumDev = (SKF_EnumDev)Marshal.GetDelegateForFunctionPointer(proc, typeof(SKF_EnumDev));
            return (int)enumDev(bPresent, szNameList, ref pulSize);
        }

        public void UnLoadDll()
        {
            if (hModule != IntPtr.Zero)
                dlclose(hModule);
            // Calling this again after unloading does nothing.
            hModule = IntPtr.Zero;
        }
    }
}
