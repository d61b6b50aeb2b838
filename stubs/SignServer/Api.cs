// Stand-in for the JSON services: the zyca API (server time, sign time, seal check, sign-log submit),
// the oauth account check, the seal-admin API of 004 (/JhSESealAdmin/api/htmlsign) and the
// SESeal user/log service (/api/SESeal/*).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignServer
{
    public partial class Server
    {
        public readonly List<JObject> SignLogs = new List<JObject>();
        readonly Dictionary<string, JObject> htmlSeals = new Dictionary<string, JObject>();

        static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        static string Reply(int code, string reason, object more = null)
        {
            var o = new JObject { ["Code"] = code, ["Reason"] = reason };
            if (more != null)
                o.Merge(JObject.FromObject(more));
            return o.ToString(Formatting.None);
        }

        /// <summary>The JSON the SESeal calls post as a form body, with "+" sent as %2B.</summary>
        static JObject JsonBody(string text)
        {
            return JObject.Parse(text.Replace("%2B", "+"));
        }

        /// <summary>Whether the account's certificate has the serial number (hex).</summary>
        static bool HasSerial(Account acc, string hex)
        {
            try { return acc.Cert != null && acc.Cert.SerialNumber.Equals(new Org.BouncyCastle.Math.BigInteger(hex, 16)); }
            catch (Exception) { return false; }
        }

        void KeepLog(JObject log)
        {
            lock (SignLogs) SignLogs.Add(log);
            Log("  sign log kept: " + log.ToString(Formatting.None));
        }

        string Json(string path, string text, HttpListenerRequest req)
        {
            bool isJson = (req.ContentType ?? "").StartsWith("application/json");
            var form = Form(text);
            JObject o;
            Seal seal;
            switch (path)
            {
                case "/zyca/api/getServerTime":
                    // 006 reads Code/ServerTime, 005 code/data.ServerTime.
                    return Reply(0, "成功", new { ServerTime = Now(), code = 200, msg = "操作成功", data = new { ServerTime = Now() } });
                case "/zyca/api/getServerSignTime":
                    string t = Now();
                    lock (signs)
                        if (form["SignId"] != null && signs.ContainsKey(form["SignId"]))
                            signs[form["SignId"]]["serverSignTime"] = t;
                    return Reply(0, "成功", new { ServerSignTime = t });
                case "/zyca/api/verifySESeal":
                    lock (seals) seals.TryGetValue(form["SEALCODE"] ?? "", out seal);
                    if (seal == null)
                        return Reply(1, "印章不存在");
                    if (!string.IsNullOrEmpty(form["USERNAME"]) && form["USERNAME"] != seal.Owner)
                        return Reply(2, "印章不属于该用户");
                    if (form["SEALIMAGEMD5"] != null && !string.Equals(form["SEALIMAGEMD5"], seal.ImageMd5, StringComparison.OrdinalIgnoreCase))
                        return Reply(3, "印章图片不符");
                    return Reply(0, "成功", new { SealCode = seal.Code });
                case "/zyca/api/uKey/sign/submit":
                    // A form post (006 with a file) expects Code 0, a JSON post the bladex code 200.
                    o = isJson ? JObject.Parse(text) : new JObject(form.AllKeys.Where(k => k != null).Select(k => new JProperty(k, form[k])));
                    string sid = (string)(o["SignId"] ?? o["signId"]);
                    if (string.IsNullOrEmpty(sid))
                        return isJson ? JsonConvert.SerializeObject(new { code = 400, msg = "缺少SignId", success = false }) : Reply(1, "缺少SignId");
                    KeepLog(o);
                    return isJson ? JsonConvert.SerializeObject(new { code = 200, msg = "操作成功", success = true, data = sid }) : Reply(0, "成功");
                case "/api/blade-auth/oauth/token":
                    var q = req.QueryString;
                    Account acc;
                    bool ok = q["grant_type"] == "password" && Check(q["username"], q["password"], "2", out acc) == 0;
                    return Reply(0, ok ? "成功" : "用户名或密码错误", new { Result = ok });
                case "/JhSESealAdmin/api/htmlsign":
                    return HtmlSign(JObject.Parse(text));
                case "/api/SESeal/GetAuthUserInfo":
                    o = JsonBody(text);
                    lock (seals) seals.TryGetValue((string)o["sealCode"] ?? "", out seal);
                    if (seal == null)
                        return Reply(1, "印章不存在");
                    lock (accounts) acc = accounts[seal.Owner];
                    if (!HasSerial(acc, (string)o["certSN"]))
                        return Reply(2, "证书与印章不符");
                    return Reply(0, "成功", new { UserID = acc.Name, UserName = acc.Name });
                case "/api/SESeal/FileSign":
                    o = JsonBody(text);
                    KeepLog(JObject.Parse((string)o["fileSignLog"]));
                    return Reply(0, "成功");
                case "/api/SESeal/VerifySESealUser":
                    o = JsonBody(text);
                    lock (accounts) accounts.TryGetValue((string)o["userId"] ?? "", out acc);
                    if (acc == null)
                        return Reply(1, "用户不存在");
                    if (!HasSerial(acc, (string)o["certSn"]))
                        return Reply(2, "证书不属于该用户");
                    return Reply(0, "成功");
            }
            return null;
        }

        /// <summary>The seal records of contracts (htbh) and seal numbers (yzh), as JhManCtrl reads them.</summary>
        string HtmlSign(JObject req)
        {
            string key = req["htbh"] + "/" + req["yzh"];
            JObject rec;
            lock (htmlSeals)
            {
                htmlSeals.TryGetValue(key, out rec);
                switch ((string)req["Code"])
                {
                    case "10000":
                        var list = htmlSeals.Values.Where(r => (string)r["htbh"] == (string)req["htbh"]);
                        return new JObject { ["Result"] = "200", ["Dispatcher"] = new JArray(list) }.ToString(Formatting.None);
                    case "10010":
                        if (string.IsNullOrEmpty((string)req["htbh"]) || string.IsNullOrEmpty((string)req["yzh"]))
                            return "{\"Result\":\"400\"}";
                        req.Remove("Code");
                        req["asn"] = HttpUtility.UrlDecode((string)req["asn"] ?? "");
                        htmlSeals[key] = req;
                        return "{\"Result\":\"200\"}";
                    case "10011":
                        return rec == null ? "{\"Result\":\"404\"}" : new JObject { ["Result"] = "200", ["asn"] = rec["asn"] }.ToString(Formatting.None);
                    case "10100":
                        return htmlSeals.Remove(key) ? "{\"Result\":\"200\"}" : "{\"Result\":\"404\"}";
                    case "11000":
                        if (rec == null)
                            return "{\"Result\":\"404\"}";
                        foreach (string f in new[] { "dispos_top", "dispos_left", "ckzb_left", "ckzb_top" })
                            rec[f] = req[f];
                        return "{\"Result\":\"200\"}";
                }
            }
            return "{\"Result\":\"400\"}";
        }
    }
}
