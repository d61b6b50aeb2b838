using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Zalriza.Common.WinOper
{
    /// <summary>
    /// UKEY驱动信息(drivers\driver.ini中的一节)
    /// </summary>
    public class UKeyDriveInfo
    {
        public string name;
        public string vid;
        public string pid;
        public string desc;
        /// <summary>drivers目录下的驱动库文件名</summary>
        public string dll;
    }

    public class UKeyDetector
    {
        /// <summary>
        /// 读取驱动列表: 每节一个驱动, 节名为name, 键vid/pid/desc/dll; 文件不存在时返回空列表
        /// </summary>
        public static List<UKeyDriveInfo> ReadAllDevicesFromIni(string path)
        {
            List<UKeyDriveInfo> list = new List<UKeyDriveInfo>();
            foreach (var sec in IniHelper.ReadIni(path))
            {
                string vid, pid, desc, dll;
                sec.Value.TryGetValue("vid", out vid);
                sec.Value.TryGetValue("pid", out pid);
                sec.Value.TryGetValue("desc", out desc);
                sec.Value.TryGetValue("dll", out dll);
                // Sections without a dll are dropped. A missing vid, pid or desc leaves the out
                // value null, which is stored as "".
                if (!string.IsNullOrEmpty(dll))
                    list.Add(new UKeyDriveInfo { name = sec.Key, vid = vid ?? "", pid = pid ?? "", desc = desc ?? "", dll = dll });
            }
            return list;
        }

        /// <summary>
        /// 内置驱动列表(driver.ini缺失时使用): USB-key中间件libZySESeal.so
        /// </summary>
        public static List<UKeyDriveInfo> GetDefaultUKeyDriveList()
        {
            // This entry is still filtered by DetectUniqueUKeys, so it is used only if its library
            // is in drivers.
            return new List<UKeyDriveInfo> { new UKeyDriveInfo { name = "ZySESeal", vid = "0000", pid = "0000", desc = "USB-key中间件", dll = "libZySESeal.so" } };
        }

        /// <summary>
        /// 可用的驱动: 本机没有按vid/pid枚举USB设备的途径, 取drivers目录下驱动库存在的项, 同一驱动库只保留一项
        /// </summary>
        public static List<UKeyDriveInfo> DetectUniqueUKeys(List<UKeyDriveInfo> drives)
        {
            List<UKeyDriveInfo> list = new List<UKeyDriveInfo>();
            HashSet<string> dlls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The path is relative to the executable, not the current directory.
            string dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "drivers");
            // A null list is treated as empty.
            foreach (UKeyDriveInfo d in drives ?? list)
                if (File.Exists(Path.Combine(dir, d.dll)) && dlls.Add(d.dll))
                    list.Add(d);
            return list;
        }
    }
}
