using System.Text.RegularExpressions;

namespace Zalriza.Common
{
    public class CertificateUtility
    {
        /// <summary>
        /// 从DN("CN=张三, OU=部门, O=单位")中取某一项的值, 没有时返回""
        /// </summary>
        public static string ExtractValueFromDN(string dn, string attr)
        {
            // The attribute must start the DN or follow a comma, so "CN" does not match inside
            // "XCN=". Case is ignored and the first match wins. Quoted values may hold commas.
            // Example: o in "CN=A, O=\"X, Y\"" gives X, Y.
            Match m = Regex.Match(dn ?? "", @"(?:^|,)\s*" + Regex.Escape(attr) + @"\s*=\s*(""(?:[^""]|"""")*""|[^,]*)", RegexOptions.IgnoreCase);
            if (!m.Success)
                return "";
            string v = m.Groups[1].Value.Trim();
            // Strips the quotes and turns each doubled quote into one.
            if (v.Length > 1 && v[0] == '"')
                v = v.Substring(1, v.Length - 2).Replace("\"\"", "\"");
            return v;
        }
    }
}
