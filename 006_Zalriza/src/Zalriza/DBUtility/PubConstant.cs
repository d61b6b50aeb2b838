using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Zalriza.DBUtility
{
    public class PubConstant
    {
        /// <summary>
        /// 读本程序集自己的配置文件(Zalriza.exe.config / Zalriza.dll.config)的 appSettings,
        /// 宿主进程(浏览器、测试)的配置不是它; 没有该键时返回 null
        /// </summary>
        public static string GetConfigValue(string key)
        {
            KeyValueConfigurationElement e = ConfigurationManager.OpenExeConfiguration(typeof(PubConstant).Assembly.Location).AppSettings.Settings[key];
            return e == null ? null : e.Value;
        }
    }

    public class DESEncrypt
    {
        /// <summary>
        /// 解密 Base64 的 DES(CBC) 密文(配置中的 SignDBPasswd); 密钥与向量都是 Key.
        /// 注: Debian 的 libsqlite3 不带加密, 有口令的库需另用支持 sqlite3_key 的 SQLite
        /// </summary>
        public static string Decrypt(string text)
        {
            using (DES des = DES.Create())
            {
                byte[] key = Encoding.ASCII.GetBytes(Key);
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(des.CreateDecryptor(key, key).TransformFinalBlock(data, 0, data.Length));
            }
        }

        private const string Key = "DBUtilit";
    }
}
