// Stand-in for the cloud signing service (/esign/rest/*!SOF_*.xml and /tgsign/rest/*!SOF_*.xml):
// accounts, SMS codes, account certificates, seals, sign records and signing with the account's key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace SignServer
{
    public class Account
    {
        public string Name, Password, SmsCode;
        public DateTime SmsTime;
        public AsymmetricKeyParameter Key;
        public X509Certificate Cert;
        public List<Seal> Seals = new List<Seal>();
    }

    public class Seal
    {
        public string Code, Owner, XmlB64, ImageMd5;
        public int Type;
    }

    public partial class Server
    {
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, Seal> seals = new Dictionary<string, Seal>();
        readonly Dictionary<string, Dictionary<string, string>> signs = new Dictionary<string, Dictionary<string, string>>();
        readonly Random rnd = new Random();

        public void AddAccount(string name, string password)
        {
            lock (accounts) accounts[name] = new Account { Name = name, Password = password };
        }

        static string Ret(int code, string more = "")
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><outDatas><retcode>" + code + "</retcode>" + more + "</outDatas>";
        }

        static string El(string name, string text)
        {
            return "<" + name + ">" + SecurityElement.Escape(text) + "</" + name + ">";
        }

        /// <summary>
        /// 0, or 1 when the account is unknown, 2 when the password is neither its SMS code (sent in the
        /// last 10 minutes) nor its password; identifyMode 1 takes only the code, 2 only the password.
        /// </summary>
        int Check(string name, string pwd, string mode, out Account acc)
        {
            lock (accounts) accounts.TryGetValue(name ?? "", out acc);
            if (acc == null)
                return 1;
            bool sms = acc.SmsCode != null && acc.SmsCode == pwd && DateTime.Now - acc.SmsTime < TimeSpan.FromMinutes(10);
            return (mode != "2" && sms) || (mode != "1" && acc.Password == pwd) ? 0 : 2;
        }

        /// <summary>The account's certificate, made with a new key (SM2 or RSA) on first use.</summary>
        X509Certificate CertOf(Account acc, bool sm2)
        {
            lock (acc)
            {
                if (acc.Cert == null)
                {
                    var kp = Pki.NewKey(sm2);
                    acc.Key = kp.Private;
                    acc.Cert = Pki.Issue("CN=" + acc.Name + ",O=Zalriza Test,C=CN", kp.Public, false);
                    Log("  issued certificate " + acc.Cert.SerialNumber.ToString(16) + " to " + acc.Name);
                }
                return acc.Cert;
            }
        }

        /// <summary>0 and the owner of a certificate this server issued, else the seal retcodes 1 (bad), 2 (unknown), 3 (chain), 4 (time), 6 (revoked).</summary>
        int CheckCert(string b64, out Account acc)
        {
            acc = null;
            X509Certificate cert;
            try { cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(b64 ?? "")); }
            catch (Exception) { return 1; }
            if (cert == null)
                return 1;
            lock (accounts) acc = accounts.Values.FirstOrDefault(a => a.Cert != null && a.Cert.Equals(cert));
            if (acc == null)
                return 2;
            try { cert.Verify(Pki.CaCert.GetPublicKey()); }
            catch (Exception) { return 3; }
            if (!cert.IsValidNow)
                return 4;
            lock (Pki.Revoked)
                if (Pki.Revoked.Contains(cert.SerialNumber))
                    return 6;
            return 0;
        }

        string SealList(IEnumerable<Seal> list, Account acc)
        {
            var sb = new StringBuilder("<seallist>");
            foreach (Seal s in list)
            {
                // sid: the sign id the client sends back with SOF_AddSignLog.
                sb.Append("<seal>").Append(El("type", s.Type.ToString())).Append(El("sid", NewId()))
                  .Append(El("certB64", Convert.ToBase64String(acc.Cert.GetEncoded()))).Append(El("sealData", s.XmlB64)).Append("</seal>");
            }
            return sb.Append("</seallist>").ToString();
        }

        string NewId()
        {
            lock (rnd) return DateTime.Now.ToString("yyyyMMddHHmmss") + rnd.Next(100000, 999999);
        }

        string Cloud(string op, string text)
        {
            var doc = new XmlDocument();
            doc.LoadXml(text);
            Func<string, string> v = n => doc.GetElementsByTagName(n).Count > 0 ? doc.GetElementsByTagName(n)[0].InnerText : null;
            Account acc;
            int rc;
            switch (op)
            {
                case "SOF_SendPwdMsg":
                    lock (accounts) accounts.TryGetValue(v("telephone") ?? "", out acc);
                    if (acc == null)
                        return Ret(2);
                    lock (rnd) acc.SmsCode = rnd.Next(100000, 999999).ToString();
                    acc.SmsTime = DateTime.Now;
                    Log("  SMS code for " + acc.Name + ": " + acc.SmsCode);
                    return Ret(0);
                case "SOF_CreateUser":
                    string name = v("account") ?? v("telephone");
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(v("password")))
                        return Ret(1);
                    lock (accounts)
                    {
                        if (accounts.ContainsKey(name))
                            return Ret(2);
                        AddAccount(name, v("password"));
                    }
                    return Ret(0);
                case "SOF_GetCloudCert":
                    if ((rc = Check(v("account"), v("password"), v("identifyMode"), out acc)) > 0)
                        return Ret(rc);
                    return Ret(0, El("Cert", Convert.ToBase64String(CertOf(acc, v("signType") == "SM2").GetEncoded())));
                case "SOF_GetCertSeals":
                    if ((rc = CheckCert(v("userCert"), out acc)) > 0)
                        return Ret(rc);
                    lock (acc)
                    {
                        if (!acc.Seals.Any(s => s.Type == 1))
                        {
                            Seal made = MakeSeal(acc, 1, null);
                            if (made == null)
                                return Ret(7);
                            acc.Seals.Add(made);
                        }
                        return Ret(0, SealList(acc.Seals, acc));
                    }
                case "SOF_UploadCertSeal":
                    if ((rc = CheckCert(v("userCert"), out acc)) > 0)
                        return Ret(rc);
                    byte[] image;
                    try { image = Convert.FromBase64String(v("image") ?? ""); }
                    catch (FormatException) { return Ret(7); }
                    Seal up = image.Length == 0 ? null : MakeSeal(acc, 2, image);
                    if (up == null)
                        return Ret(7);
                    if (v("isSave") == "1")
                        lock (acc) acc.Seals.Add(up);
                    return Ret(0, SealList(new[] { up }, acc));
                case "SOF_AddSignLog":
                case "SOF_UpdateSignLog":
                    // The ESign requests name the signer; other server types send no account.
                    if (v("account") != null && Check(v("account"), v("password"), null, out acc) > 0)
                        return Ret(3);
                    string id = v("signID");
                    lock (signs)
                    {
                        Dictionary<string, string> rec;
                        if (op == "SOF_AddSignLog")
                            signs[id = string.IsNullOrEmpty(id) ? NewId() : id] = rec = new Dictionary<string, string>();
                        else if (id == null || !signs.TryGetValue(id, out rec))
                            return Ret(9);
                        foreach (string f in new[] { "certID", "sesealId", "signDate", "signature", "fileName", "fileDigist", "account" })
                            if (v(f) != null)
                                rec[f] = v(f);
                        Log("  sign record " + id + ": " + string.Join(", ", rec.Select(kv => kv.Key + "=" + (kv.Value.Length > 40 ? kv.Value.Substring(0, 40) + "..." : kv.Value))));
                    }
                    return Ret(0, El("signID", id));
                case "SOF_SignDataByCloud":
                    if ((rc = Check(v("account"), v("password"), v("identifyMode"), out acc)) > 0)
                        return Ret(rc);
                    byte[] digest;
                    try { digest = Convert.FromBase64String(v("inData") ?? ""); }
                    catch (FormatException) { return Ret(9); }
                    if (digest.Length == 0)
                        return Ret(9);
                    X509Certificate cert = CertOf(acc, v("serverType") == "SM2");
                    byte[] p7 = Pki.SignDigest(digest, acc.Key, cert);
                    Log("  signed " + digest.Length + "-byte digest for " + acc.Name);
                    return Ret(0, El("SignedData", Convert.ToBase64String(p7)));
            }
            return null;
        }
    }
}
