/*
 * Appends timestamped entries to a daily file in a SystemLog folder under the application's base
 * directory, and also to a fixed file on drive D when that file already exists. WritLog and
 * WritLogWeb swallow every exception, so a failed write never reaches their callers. ReadLog reads
 * a log file back as a single string.
 */
using System;
using System.Text;
using System.IO;
using System.Web;

namespace Zalriza.Common
{
  public  class MyLog
    {
      public static void writestr(string readme)
      {
          // The extra file is only appended to, never created; if it is absent, writestr does
          // nothing.
          if (File.Exists("D:\\ZySealServer.txt"))
          {
              StreamWriter sw = new StreamWriter("D:\\ZySealServer.txt", true);
              sw.Write("\r\n" + "事件：" + readme + "\r\n" + "操作时间：" + DateTime.Now.ToString("yyy-MM-dd HH:mm:ss"));
              sw.Close();
          }
      }

        /// <summary>
        /// 写入日志(System Log)
        /// </summary>
        /// <param name="message">日志内容</param>
        public static void WritLog(string message)
        {
            try
            {
                writestr(message);

                // The folder is created on first use. Entries go to a file named from today's date
                // in yyyyMMdd form, so each day starts a new file.
                string filePath = System.AppDomain.CurrentDomain.BaseDirectory.ToString() + "/SystemLog";
                DirectoryInfo dir = new DirectoryInfo(filePath);
                if (!dir.Exists)
                {
                    dir.Create();
                }
            
                  string currentTime = DateTime.Now.ToString();
                // Writes in GB2312; each entry is the current time, six spaces and the message,
                // followed by a blank line.
                StreamWriter sw = new StreamWriter(filePath + "/" + DateTime.Now.ToString("yyyyMMdd") + ".txt", true, Encoding.GetEncoding("gb2312"));
                sw.WriteLine(currentTime + "      " + message);
                sw.WriteLine();
                sw.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 写入签章过程日志, 同WritLog
        /// </summary>
        public static void writeZyLogFile(string message)
        {
            WritLog(message);
        }

        /// <summary>
        /// 写入日志(System Log)
        /// </summary>
        /// <param name="message">日志内容</param>
        public static void WritLogWin(string message)
        {
        }

        /// <summary>
        /// 写入日志(System Log)
        /// </summary>
        /// <param name="message">日志内容</param>
        public static void WritLogWeb(string message)
        {
            try
            {
                // Same format and file as WritLog, but without the extra write to the drive-D
                // file.
                string sPath = System.AppDomain.CurrentDomain.BaseDirectory.ToString() + "/SystemLog";
                DirectoryInfo dirInfo = new DirectoryInfo(sPath);
                if (!Directory.Exists(sPath))
                {
                    Directory.CreateDirectory(sPath);
                }

                DateTime currentTime = DateTime.Now;
                StreamWriter sw = new StreamWriter(sPath + "/" + DateTime.Now.ToString("yyyyMMdd") + ".txt", true, Encoding.GetEncoding("gb2312"));
                sw.WriteLine(currentTime + "      " + message);
                sw.WriteLine();
                sw.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// 读取日志信息
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="message">日志内容</param>
        /// <returns></returns>
        public static bool ReadLog(string filePath, ref string message)
        {
            bool isSucceed = false;
            try
            {
                FileInfo fInfo = new FileInfo(filePath);
                // A missing file puts a notice in message and returns false; any exception puts
                // the full exception text in message.
                if (!fInfo.Exists)
                {
                    message = "文件不存在！";
                    isSucceed = false;
                    return isSucceed;
                }

                StreamReader sr = new StreamReader(filePath, Encoding.Default);
                StringBuilder sb = new StringBuilder();
                string currLine = null;
                // Lines are appended with no separator, so the line breaks of the file are lost in
                // message.
                while ((currLine = sr.ReadLine()) != null)
                {
                    sb.Append(currLine);
                }
                sr.Close();
                message = sb.ToString();
                isSucceed = true;
            }
            catch (Exception ioEx)
            {
                message = "异常：" + ioEx.ToString();
                isSucceed = false;
            }

            return isSucceed;
        }
    }
}
