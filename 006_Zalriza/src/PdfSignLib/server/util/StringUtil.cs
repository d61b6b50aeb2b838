/*
 * Returns true exactly when the given string is null or empty.
 */
namespace PdfSignLib.server.util
{
    internal class StringUtil
    {
        public static bool IsNull(string str)
        {
            return ((string.IsNullOrEmpty(str) || (str.Length <= 0)) || (str.Length == 0));
        }
    }
}
