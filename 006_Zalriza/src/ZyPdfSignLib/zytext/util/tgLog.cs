using System;
using System.IO;
using System.Text;

namespace ZyPdfSignLib.zytext.util
{
    public class tgLog
    {
        /**
        * log日志
        * */
        public static void logWrite(String log)
        {

            // FileMode.Append creates the file when it is absent and writes at its end. Each call
            // opens and closes the file; a log that cannot be written is skipped.
            try
            {
                using (FileStream fs = new FileStream("D:\\ZyPdfSignLog.txt", FileMode.Append))
                {
                    // The timestamp uses the current culture's date format.
                    byte[] timeBytes = Encoding.UTF8.GetBytes(DateTime.Now.ToString() + ":");
                    fs.Write(timeBytes, 0, timeBytes.Length);
                    byte[] lineBytes = Encoding.UTF8.GetBytes(log + "\r\n");
                    fs.Write(lineBytes, 0, lineBytes.Length);
                }
            }
            catch
            {
            }
        }
    }
}
