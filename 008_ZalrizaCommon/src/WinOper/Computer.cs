using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Zalriza.Common.WinOper
{
    /// <summary>
    /// COM组件注册: 查注册表HKCR\CLSID, 注册由regsvr32/regasm完成; 没有这两个程序时注册失败
    /// </summary>
    public class Computer
    {
        public static bool CheckRegistredOcx(string clsid)
        {
            try
            {
                // The CLSID is expected without braces. Passing braces doubles them and the check
                // returns false. A denied or failed read also counts as not registered.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + clsid + "}"))
                    return key != null;
            }
            catch
            {
                return false;
            }
        }

        public static bool RegisterOcx(string file)
        {
            // /s suppresses regsvr32's message boxes, so the exit code is the only result.
            return Run("regsvr32", "/s \"" + file + "\"");
        }

        public static bool UnRegisterOcx(string file)
        {
            return Run("regsvr32", "/s /u \"" + file + "\"");
        }

        public static bool RegisterCSharpDll(string regasm, string dll)
        {
            // /codebase writes the dll path into the registry, so the dll need not be in the GAC.
            return Run(regasm, "\"" + dll + "\" /codebase");
        }

        public static bool UnRegisterCSharpDll(string regasm, string dll)
        {
            return Run(regasm, "\"" + dll + "\" /u");
        }

        private static bool Run(string exe, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    // There is no timeout, so a hung registration blocks the caller.
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                MyLog.WritLog("执行" + exe + "失败:" + ex.Message);
                return false;
            }
        }
    }
}
