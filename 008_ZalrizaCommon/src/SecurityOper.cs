using System.Security.Cryptography;
using System.Text;

namespace Zalriza.Common
{
    public class SecurityOper
    {
        /// <summary>
        /// MD5值, 小写十六进制
        /// </summary>
        public static string GetMD5(byte[] data)
        {
            // The result is always 32 characters, because MD5 gives 16 bytes and each prints as
            // two digits.
            StringBuilder sb = new StringBuilder();
            using (MD5 md5 = MD5.Create())
                foreach (byte b in md5.ComputeHash(data))
                    sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
