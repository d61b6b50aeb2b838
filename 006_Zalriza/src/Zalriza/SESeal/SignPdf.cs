/*
 * Two signing-log record types, one for a signed PDF file and one for signed HTML data, carry the
 * certificate, seal, host, user and timing details of a signature. Each offers two ways to pass a
 * record on. An instance method raises sendSignEvent with the record itself and leaves the
 * transport to whatever handler is attached. A static method posts the record to a given URL. The
 * static methods serialize the whole object to JSON, log it, send it, and return a JSON
 * ReturnValBase string instead of throwing, so callers check for Code 0 to learn whether the
 * server accepted it.
 */
using System;
using System.Text;

using System.Security.Cryptography.X509Certificates;

using Zalriza.Common;

using Newtonsoft.Json.Linq;

using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;

using Zalriza.SESeal;

namespace Zalriza.SESeal

{
    //SEAL PDF 签署日志
    public class FileSignLog
    {
        /// <summary>
        /// Handlers receive the record that raised the event, so one handler can serve many
        /// records.
        /// </summary>
        public delegate void SendSignDelegate(FileSignLog signlog);
        public event SendSignDelegate sendSignEvent;

        public FileSignLog()
        {

        }

        public string SignId { get; set; }
        public string CertSn { get; set; }
        public string SealCode { get; set; }
        public int SESealId { get; set; }

        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileMd5 { get; set; }
        public string FileSha1 { get; set; }

        public string OriginalFileHash { get; set; }
        public string SignatureBytes { get; set; }

        public string SelfSignatureBytes { get; set; }

        public string Memo { get; set; }

        public string ClientIP { get; set; }
        public string HostName { get; set; }
        public string CpuIds { get; set; }
        public string MainboardId { get; set; }
        public string DiskIds { get; set; }

        public string UserID { get; set; }
        public string UserName { get; set; }
        public string Company { get; set; }
        public string Position { get; set; }

        public string Direction { get; set; }
        public int OperStaffId { get; set; }

        public int SignType { get; set; }
        public string SignPages { get; set; }

        public int OperResult { get; set; }

        public string SignLocalTime { get; set; }
        public string SignTsaTime { get; set; }
        public string SignServerTime { get; set; }

        public int IsActive { get; set; }

        public int SysFlag { get; set; }

        /// <summary>
        /// Does nothing when no handler is attached; otherwise the handlers run synchronously on
        /// the caller's thread.
        /// </summary>
        public void SendSignLog()
        {
            if (sendSignEvent != null)
            {
                sendSignEvent.Invoke(this);
            }
        }

        public static string SendSignLog(string url, FileSignLog signLog)
        {



            try
            {
                // Json.NET writes each public property under its C# name, such as SignId or
                // IsActive, so the receiving server has to accept those names. The same text goes
                // to the local log before sending.
                string signLogStr = Newtonsoft.Json.JsonConvert.SerializeObject(signLog);
                Zalriza.Common.MyLog.writestr(signLogStr);

                // The body is the whole URL-encoded JSON text with no form field name, even though
                // the content type is form-urlencoded.
                string postData = Zalriza.Common.HttpHelper.UrlEncode(signLogStr, "UTF-8");
                Zalriza.Common.HttpHelper httphelper = new Zalriza.Common.HttpHelper();
                Zalriza.Common.HttpItem httpitem = new Zalriza.Common.HttpItem()
                {
                    URL = url,
                    Encoding = System.Text.Encoding.UTF8,
                    Method = "post",
                    ContentType = "application/x-www-form-urlencoded",
                    Postdata = postData

                };

                Zalriza.Common.HttpResult httpresult = httphelper.GetHtml(httpitem);
                // Any status other than 200 skips parsing and falls through to the Code -1
                // request-failed result at the end.
                if (httpresult.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string respString = httpresult.Html;

                    Zalriza.Common.ReturnValBase returnValObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Zalriza.Common.ReturnValBase>(respString);

                    // On failure, the server's own code and reason are copied through unchanged.
                    // On success, a new reply is built with Code 0 and a fixed reason, so any
                    // extra reply fields are dropped.
                    if (returnValObj.Code == 0)
                    {
                        return Newtonsoft.Json.JsonConvert.SerializeObject(new Zalriza.Common.ReturnValBase() { Code = 0, Reason = "成功" });
                    }
                    else
                    {
                        return Newtonsoft.Json.JsonConvert.SerializeObject(new Zalriza.Common.ReturnValBase() { Code = returnValObj.Code, Reason = returnValObj.Reason });

                    }




                }

            }
            catch (Exception exp)
            {
                // Any exception from serializing, sending or parsing shows a message box, then
                // returns Code -1 with the exception text as the reason.
                System.Windows.Forms.MessageBox.Show(exp.Message);

                return Newtonsoft.Json.JsonConvert.SerializeObject(new Zalriza.Common.ReturnValBase() { Code = -1, Reason = exp.Message });
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(new Zalriza.Common.ReturnValBase() { Code = -1, Reason = "请求失败" });

        }

    }

    //SEAL HTML签署日志
    public class HtmlSignLog
    {
        /// <summary>
        /// Same event pattern as the file log, typed to HtmlSignLog.
        /// </summary>
        public delegate void SendSignDelegate(HtmlSignLog signLog);
        public event SendSignDelegate sendSignEvent;

        public HtmlSignLog()
        {

        }


        public string SignId { get; set; }

        public string OriginalDataUUID { get; set; }
        public string OriginalDataHash { get; set; }
        public string SignatureBytes { get; set; }

        public string Memo { get; set; }

        public string ClientIP { get; set; }
        public string HostName { get; set; }
        public string CpuIds { get; set; }
        public string MainboardId { get; set; }
        public string DiskIds { get; set; }

        public string CertSn { get; set; }

        public string SESealCode { get; set; }

        public int SESealId { get; set; }

        public string UserID { get; set; }
        public string UserName { get; set; }
        public string Company { get; set; }
        public string Position { get; set; }

        public string Direction { get; set; }
        public int OperStaffId { get; set; }
        public int OperType { get; set; }
        public int OperResult { get; set; }

        public string SignLocalTime { get; set; }
        public string SignTsaTime { get; set; }

        /// <summary>
        /// Unlike the int IsActive of the file log, this is a bool, so it serializes as true or
        /// false.
        /// </summary>
        public bool IsActive { get; set; }

        public void SendSignLog()
        {
            if (sendSignEvent != null)
            {
                sendSignEvent.Invoke(this);
            }
        }

        /// <summary>
        /// Same request and reply handling as FileSignLog.SendSignLog. Only the serialized property
        /// set differs; for example, it sends OriginalDataUUID and OperType instead of file names
        /// and paths.
        /// </summary>
        public static string SendSignLog(string url, HtmlSignLog signLog)
        {



            try
            {
                string signLogStr = Newtonsoft.Json.JsonConvert.SerializeObject(signLog);
                Zalriza.Common.MyLog.writestr(signLogStr);

                string postData = Zalriza.Common.HttpHelper.UrlEncode(signLogStr, "UTF-8");
                Zalriza.Common.HttpHelper httphelper = new Zalriza.Common.HttpHelper();
                Zalriza.Common.HttpItem httpitem = new Zalriza.Common.HttpItem()
                {
                    URL = url,
                    Encoding = System.Text.Encoding.UTF8,
                    Method = "post",
                    ContentType = "application/x-www-form-urlencoded",
                    Postdata = postData

                };

                Zalriza.Common.HttpResult httpresult = httphelper.GetHtml(httpitem);
                if (httpresult.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string respString = httpresult.Html;

                    Zalriza.Common.ReturnValBase returnValObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Zalriza.Common.ReturnValBase>(respString);

                    if (returnValObj.Code == 0)
                    {
                        return Newtonsoft.Json.JsonConvert.SerializeObject(new Zalriza.Common.ReturnValBase() { Code = 0, Reason = "成功" });
                    }
                    else
                    {
                        return Newtonsoft.Json.JsonConvert.SerializeObject(new Zalriza.Common.ReturnValBase() { Code = returnValObj.Code, Reason = returnValObj.Reason });

                    }




                }

            }
            catch (Exception exp)
            {
                // Shown before returning, so the caller still gets the Code -1 JSON after the user
                // closes the box.
                System.Windows.Forms.MessageBox.Show(exp.Message);

                return Newtonsoft.Json.JsonConvert.SerializeObject(new Zalriza.Common.ReturnValBase() { Code = -1, Reason = exp.Message });
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(new Zalriza.Common.ReturnValBase() { Code = -1, Reason = "请求失败" });

        }

    }


}
