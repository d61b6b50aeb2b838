using System;
using System.IO;
using Newtonsoft.Json;

namespace Zalriza.Common
{
    /// <summary>
    /// 产品与签章服务配置, 保存在程序目录下的AppConfig.json
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Properties missing from the JSON keep these defaults.
        /// </summary>
        public string AppName { get; set; } = "";
        public string SignSysUrl { get; set; } = "";
        public string SignSysLogoUrl { get; set; } = "";
        public string SignSysErCodeUrl { get; set; } = "";
        public string SignSysVersion { get; set; } = "";
        public string SignSysCopyRight { get; set; } = "";
        /// <summary>最近一次可用的签章日志服务地址</summary>
        public string SignLogUrl { get; set; } = "";
        /// <summary>依次尝试的签章日志服务地址</summary>
        public string[] SignLogUrlList { get; set; } = new string[0];
        public DateTime LastUpdateTime { get; set; }

        private static string FilePath
        {
            // The path is under the application base directory, not the working directory, so Save
            // needs write access there.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppConfig.json"); }
        }

        /// <summary>
        /// 读取配置; 文件不存在或无法解析时返回默认配置, 不返回null
        /// </summary>
        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    AppConfig config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(FilePath));
                    if (config != null)
                    {
                        // A JSON null for the list is turned into an empty array so callers can
                        // iterate without a null check.
                        if (config.SignLogUrlList == null)
                            config.SignLogUrlList = new string[0];
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog.WritLog("读取配置文件失败:" + ex.Message);
            }
            // Reached when the file is missing, fails to parse, or holds the JSON literal null.
            return new AppConfig();
        }

        public void Save()
        {
            // Unlike Load, IO errors here go to the caller.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
