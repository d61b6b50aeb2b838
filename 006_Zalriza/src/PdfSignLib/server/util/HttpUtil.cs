/*
 * Sends HTTP POST requests and returns the response body read as UTF-8 text, or null when the URL
 * is missing or the status is not 200. PostResponse posts XML. The first PostJsonResponse posts a
 * JSON string with a generated auth-token header. The second sends key/value pairs in the query
 * string with Basic, Blade-Auth and Tenant-Id headers. UrlEncode builds that query string, and
 * UrlDecode with StrToInt reverses percent escapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Zalriza.Common;

namespace PdfSignLib.server.util
{
    public class HttpUtil
    {

        public static string PostResponse(string url, string param)
        {
            string responseStr = null;
            // Both a URL and a body are required here; either one being null or empty yields null
            // without any network call.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(param))
                return null;

            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Timeout = 30000;
            // Turning off Expect100Continue makes the body go out with the headers, instead of
            // waiting for a 100 Continue reply from the server.
            request.ServicePoint.Expect100Continue = false;

            using (Stream writer = request.GetRequestStream())
            {
                byte[] postBytes = Encoding.UTF8.GetBytes(param);
                writer.Write(postBytes, 0, postBytes.Length);
            }

            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            // GetResponse raises a WebException for 4xx and 5xx replies, so only other non-200
            // successes reach this branch. The response is closed before returning null.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Close();
                return null;
            }

            Stream resStream = response.GetResponseStream();
            // Get the response stream  
            using (StreamReader reader = new StreamReader(resStream, Encoding.UTF8))
            {
                responseStr = reader.ReadToEnd();
            }
            return responseStr;
        }

        public static string PostJsonResponse(string url, string param)
        {
            string responseJsonStr = null;
            if (string.IsNullOrEmpty(url))
                return null;

            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            TokenHelper tokenHelper = new TokenHelper("YOUR_APP_KEY", "YOUR_APP_SECRET");
            // The expiry value is DateOper.currentTimeMillis() plus 43,200,000, divided by 1000
            // with integer truncation. For example, 1,000,000 gives 44,200,000 / 1000 = 44,200.
            long expireTime = (DateOper.currentTimeMillis() + 43200000L) / 1000L;
            // The token is derived from the exact URL, the method "POST", an empty third argument,
            // the body and the expiry, so it must be generated after the body string is final.
            string authToken = tokenHelper.generateToken(url, "POST", "", param, expireTime);
            request.Headers.Add("X-IbeeAuth-Token", authToken);
            request.Method = "POST";
            request.Timeout = 10000;
            request.ContentType = "application/json; charset=UTF-8";
            // This later assignment overrides the 10000 set above, so requests time out after
            // 30,000 ms.
            request.Timeout = 30000;
            request.ServicePoint.Expect100Continue = false;

            if (!string.IsNullOrEmpty(param))
            {
                using (Stream writer = request.GetRequestStream())
                {
                    byte[] postBytes = Encoding.UTF8.GetBytes(param);
                    writer.Write(postBytes, 0, postBytes.Length);
                }
            }
            else
                request.ContentLength = 0;  // Mono sends an empty POST without Content-Length
            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Close();
                return null;
            }

            Stream resStream = response.GetResponseStream();
           //  Get the response stream  
            using (StreamReader reader = new StreamReader(resStream, Encoding.UTF8))
            {
                responseJsonStr = reader.ReadToEnd();
            }
            return responseJsonStr;
        }

        public static string PostJsonResponse(string url, Dictionary<string, string> dicParams)
        {
            string responseJsonStr = null;
            if (string.IsNullOrEmpty(url))
                return null;
            string param = "";
            string token = "";
            string tenantId = "";
            StringBuilder sb = new StringBuilder();
            foreach (var key in dicParams.Keys)
            {
                // Values are percent-encoded but keys are not, and every pair ends with "&". For
                // example, {a: "x y"} becomes "a=x%20y&", and the request URL becomes url +
                // "?a=x%20y&".
                sb.AppendFormat("{0}={1}&", key, UrlEncode(dicParams[key], Encoding.UTF8));
                if (key.Equals("token"))
                        token = dicParams["token"];
                if (key.Equals("tenantId"))
                        tenantId = dicParams["tenantId"];
            }
            string result = sb.ToString();
            HttpWebRequest request = WebRequest.Create(url+"?"+ result) as HttpWebRequest;
             request.Headers.Add("Blade-Requested-With", "BladeHttpRequest");
            string imageTokenAuth = "YOUR_CLIENT_ID:YOUR_CLIENT_SECRET";
            string authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(imageTokenAuth));
            request.Headers.Add("Authorization", "Basic " + authorization);
            // The token and tenantId entries are sent both in the query string and, unencoded, in
            // these headers. An empty value adds no header.
            if (token != "")
                request.Headers.Add("Blade-Auth", "bearer " + token);
            if (tenantId != "")
                request.Headers.Add("Tenant-Id", tenantId);
            request.Method = "POST";
            request.Timeout = 10000;
            request.ContentType = "application/json; charset=UTF-8";
            request.Timeout = 30000;
            request.ServicePoint.Expect100Continue = false;

            if (!string.IsNullOrEmpty(param))
            {
                using (Stream writer = request.GetRequestStream())
                {
                    byte[] postBytes = Encoding.UTF8.GetBytes(param);
                    writer.Write(postBytes, 0, postBytes.Length);
                }
            }
            else
                request.ContentLength = 0;  // Mono sends an empty POST without Content-Length
            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Close();
                return null;
            }

            Stream resStream = response.GetResponseStream();
            //  Get the response stream  
            using (StreamReader reader = new StreamReader(resStream, Encoding.UTF8))
            {
                responseJsonStr = reader.ReadToEnd();
            }
            return responseJsonStr;
        }

        public static string UrlDecode(string str, Encoding e)
        {
            byte[] btyeArray = e.GetBytes(str);
            int length = btyeArray.Length;
            int pos = 0;
            int desPos = 0;
            while (pos < length)
            {
                // A '%' is decoded only when two more bytes follow it. In "a%4", the '%' sits at
                // pos 1 and 1 + 2 >= 3, so it is copied literally. Decoding happens in place,
                // because desPos never passes pos.
                if (btyeArray[pos] != '%' || pos + 2 >= length)
                {
                    btyeArray[desPos] = btyeArray[pos];
                }
                else
                {
                    // The two hex digits combine as high and low nibble: "%41" gives (4 << 4) | 1
                    // = 0x41, which is 'A'. pos then skips both digits.
                    btyeArray[desPos] = (byte)((StrToInt(btyeArray[pos + 1]) << 4) | StrToInt(btyeArray[pos + 2]));
                    pos += 2;
                }
                ++desPos;
                ++pos;
            }
            if (desPos != length)
            {
                btyeArray[desPos] = 0;
            }
            return e.GetString(btyeArray, 0, desPos);
        }

        private static int StrToInt(byte t)
        {
            // Bytes up to 0x3a are read as '0'..'9'. Bytes above 'Z' are read as lowercase letters
            // and the rest as uppercase, so 'f' gives 15 and 'B' gives 11.
            if (t > 0x3a)
            {
                if (t > 'Z')
                {
                    return ((t - 'a') + 10);
                }
                return ((t - 'A') + 10);
            }
            return (t - '0');
        }

        public static string UrlEncode(string str, Encoding e)
        {
            StringBuilder sb = new StringBuilder();
            byte[] byteArray = e.GetBytes(str);
            Regex regex = new Regex("^[A-Za-z0-9]+$");
            for (int i = 0; i < byteArray.Length; i++)
            {
                // Each single byte becomes a char with the same code, so a multi-byte UTF-8
                // character is tested one byte at a time and never matches the ASCII-only pattern.
                string c = Convert.ToChar(byteArray[i]).ToString();
                if (regex.IsMatch(c))
                {
                    sb.Append(c);
                }
                else
                {
                    // Any byte that is not an ASCII letter or digit becomes '%' plus two lowercase
                    // hex digits. A space becomes "%20", '-' becomes "%2d", and UTF-8 "é" (C3 A9)
                    // becomes "%c3%a9".
                    sb.Append("%" + Convert.ToString(byteArray[i], 0x10).PadLeft(2, '0'));
                }
            }
            return sb.ToString();
        }

    }
}
