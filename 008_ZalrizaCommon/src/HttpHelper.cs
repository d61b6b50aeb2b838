using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Zalriza.Common
{
    /// <summary>
    /// HTTP请求参数
    /// </summary>
    public class HttpItem
    {
        public string URL { get; set; }
        /// <summary>默认GET</summary>
        public string Method { get; set; } = "GET";
        public string ContentType { get; set; }
        public string Postdata { get; set; }
        /// <summary>返回内容编码, null时按响应的charset, 否则UTF-8</summary>
        public Encoding Encoding { get; set; }
        /// <summary>Post数据编码, 默认UTF-8</summary>
        public Encoding PostEncoding { get; set; }
        public WebHeaderCollection Header { get; set; } = new WebHeaderCollection();
        public ICredentials ICredentials { get; set; }
    }

    /// <summary>
    /// HTTP请求结果
    /// </summary>
    public class HttpResult
    {
        public HttpStatusCode StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string Html { get; set; }
    }

    /// <summary>
    /// HTTP请求(HttpWebRequest)
    /// </summary>
    public class HttpHelper
    {
        /// <summary>
        /// The default type is 0, so no token header is sent until setTokenType(1, token) is
        /// called.
        /// </summary>
        private int _tokenType;
        private string _token;

        /// <summary>
        /// 设置令牌: 1 = Blade-Auth bearer
        /// </summary>
        public void setTokenType(int type, string token)
        {
            _tokenType = type;
            _token = token;
        }

        public static string UrlEncode(string str, string encName)
        {
            return HttpUtility.UrlEncode(str, Encoding.GetEncoding(encName));
        }

        /// <summary>
        /// 发送请求; 连接失败时StatusCode为0, StatusDescription为错误信息
        /// </summary>
        public HttpResult GetHtml(HttpItem item)
        {
            HttpResult result = new HttpResult();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item.URL);
                // Upper-casing lets "post" pass the POST check below.
                request.Method = string.IsNullOrEmpty(item.Method) ? "GET" : item.Method.ToUpper();
                // item.Header is added first. Restricted headers such as Content-Type throw here,
                // so they must go through ContentType; the exception ends in the catch-all with
                // StatusCode 0.
                request.Headers.Add(item.Header);
                if (_tokenType == 1 && !string.IsNullOrEmpty(_token))
                    request.Headers.Add("Blade-Auth", "bearer " + _token);
                if (item.ContentType != null)
                    request.ContentType = item.ContentType;
                if (item.ICredentials != null)
                    request.Credentials = item.ICredentials;
                // Turning off Expect: 100-continue sends the POST body at once, without waiting
                // for an interim reply.
                request.ServicePoint.Expect100Continue = false;
                // A body is sent only for POST; Postdata is ignored for other methods.
                if (request.Method == "POST" && item.Postdata != null)
                {
                    byte[] data = (item.PostEncoding ?? Encoding.UTF8).GetBytes(item.Postdata);
                    request.ContentLength = data.Length;
                    using (Stream s = request.GetRequestStream())
                        s.Write(data, 0, data.Length);
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    response = (HttpWebResponse)ex.Response;
                }
                using (response)
                {
                    result.StatusCode = response.StatusCode;
                    result.StatusDescription = response.StatusDescription;
                    Encoding enc = item.Encoding;
                    if (enc == null)
                    {
                        // An empty or unknown charset makes GetEncoding throw, so UTF-8 is used
                        // instead.
                        try { enc = Encoding.GetEncoding(response.CharacterSet); }
                        catch { enc = Encoding.UTF8; }
                    }
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), enc))
                        result.Html = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // StatusCode stays 0. Html repeats the message so callers that read only Html
                // still see the error.
                result.StatusDescription = ex.Message;
                result.Html = ex.Message;
            }
            return result;
        }
    }
}
