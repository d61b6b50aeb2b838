using System;
using System.Collections.Generic;
using System.IO;

namespace Zalriza.Common
{
    /// <summary>
    /// ini文件读取(托管代码, 节名与键名不区分大小写)
    /// </summary>
    public class IniHelper
    {
        /// <summary>
        /// A single static path is shared by every caller in the process.
        /// </summary>
        private static string _iniPath;

        public static void SetIniPath(string path)
        {
            _iniPath = path;
        }

        /// <summary>
        /// 读取[section]下key的值, 文件或键不存在时返回""
        /// </summary>
        public static string IniReadValue(string section, string key)
        {
            Dictionary<string, string> keys;
            string value;
            // The file is read again on every call; nothing is cached.
            if (ReadIni(_iniPath).TryGetValue(section, out keys) && keys.TryGetValue(key, out value))
                return value;
            return "";
        }

        /// <summary>
        /// 读取整个ini文件: 节名 -> (键 -> 值)
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return sections;
            Dictionary<string, string> cur = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A repeated section header merges into the same dictionary.
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out cur))
                        sections[name] = cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (cur != null && !line.StartsWith(";") && line.IndexOf('=') > 0)
                {
                    int i = line.IndexOf('=');
                    string k = line.Substring(0, i).Trim();
                    // The first occurrence of a key wins; later duplicates are ignored.
                    if (!cur.ContainsKey(k))
                        cur[k] = line.Substring(i + 1).Trim();
                }
            }
            return sections;
        }
    }
}
