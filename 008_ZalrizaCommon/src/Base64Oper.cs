using System.Text.RegularExpressions;

namespace Zalriza.Common
{
    public class Base64Oper
    {
        /// <summary>
        /// 是否为Base64格式(非空, 长度为4的倍数, 只含Base64字符)
        /// </summary>
        public static bool IsBase64Formatted(string str)
        {
            // Up to two '=' and only at the end. Whitespace and the URL-safe characters '-' and
            // '_' fail.
            return !string.IsNullOrEmpty(str) && str.Length % 4 == 0 && Regex.IsMatch(str, "^[A-Za-z0-9+/]*={0,2}$");
        }
    }
}
