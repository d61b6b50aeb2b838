using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalriza.Common
{
    /// <summary>
    /// 请求令牌: appKey:过期时间:Base64(HMAC-SHA256(appSecret, 方法\n路径\n查询\nMD5(正文)\n过期时间))
    /// </summary>
    public class TokenHelper
    {
        private readonly string _appKey;
        private readonly string _appSecret;

        public TokenHelper(string appKey, string appSecret)
        {
            _appKey = appKey;
            _appSecret = appSecret;
        }

        public string generateToken(string url, string method, string query, string body, long expireTime)
        {
            // Only the URL path is signed, not the host. The query is signed exactly as passed. A
            // null body is hashed as an empty body.
            string text = method + "\n" + new Uri(url).AbsolutePath + "\n" + query + "\n"
                + SecurityOper.GetMD5(Encoding.UTF8.GetBytes(body ?? "")) + "\n" + expireTime;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_appSecret)))
                return _appKey + ":" + expireTime + ":" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }
}
