using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using JhManager;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using PdfSignLib.pdfsign.param;
using PdfSignLib.server;
using PdfSignLib.server.config;
using Xunit;
using Zalriza.Common;
using Zalriza.SESeal;

namespace Zalriza.Tests
{
    /// <summary>The sign server stand-in on 127.0.0.1:4337, the port the code's settings name.</summary>
    public class SignServerFixture : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly SignServer.Server Server;

        public SignServerFixture()
        {
            Server = SignServer.Server.Start(4337, new[] { "13900000001=pass1" }, Log);
            ServerURLConfig.SERVER_URL = "http://127.0.0.1:4337";
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class SignServerTests : IClassFixture<SignServerFixture>
    {
        readonly SignServerFixture fx;

        public SignServerTests(SignServerFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>Sign parameters of a cloud signing by the test account with the password (or SMS code).</summary>
        static ParamSign Param(string pwd, int sealType)
        {
            var p = new ParamSign();
            Assert.Equal(0, p.LoadByXML("<p><signType>1</signType><isNetSign>false</isNetSign><file><fileName>a.pdf</fileName>"
                + "<posPage>1</posPage><posType>0</posType><posX>100</posX><posY>200</posY></file><cert><authType>1</authType>"
                + "<mobile>13900000001</mobile><userPwd>" + pwd + "</userPwd></cert><seal><sealType>" + sealType + "</sealType></seal></p>"));
            return p;
        }

        /// <summary>Asks for an SMS code and reads it from the server's log.</summary>
        string SmsCode()
        {
            Assert.Equal(0, new CloudServer().SendSignPwd("13900000001"));
            return Regex.Matches(fx.Log.ToString(), @"SMS code for 13900000001: (\d+)").Cast<Match>().Last().Groups[1].Value;
        }

        [Fact]
        public void SmsCodeWrongThenRight()
        {
            string code = SmsCode();
            Assert.Equal(5112, new CloudServer(Param(code == "111111" ? "222222" : "111111", 1), "", "").GetCertFromServer());
            Assert.Equal(0, new CloudServer(Param(code, 1), "", "").GetCertFromServer());
        }

        [Fact]
        public void CloudSignSignsTheHashWithTheAccountsCertificate()
        {
            var cs = new CloudServer(Param("pass1", 1), "", "");
            Assert.Equal(0, cs.GetCertFromServer());
            Assert.Equal(0, cs.GetSealFromServer());
            Assert.Equal(0, cs.AddSignToServer());
            byte[] content = Encoding.UTF8.GetBytes("the signed byte range");
            cs.SignInfo.HashB64 = Convert.ToBase64String(SHA1.Create().ComputeHash(content));
            Assert.Equal(0, cs.SignFromServer());
            Assert.Equal(0, cs.UpdateSignToServer());

            var p7 = new CmsSignedData(new CmsProcessableByteArray(content), Convert.FromBase64String(cs.SignInfo.SignResult));
            SignerInformation si = p7.GetSignerInfos().GetSigners().Single();
            X509Certificate cert = p7.GetCertificates().EnumerateMatches(si.SignerID).Single();
            Assert.Equal(cs.SignInfo.CertB64, Convert.ToBase64String(cert.GetEncoded()));
            Assert.True(si.Verify(cert));
            var ca = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestCA", "ca.crt.pem")));
            cert.Verify(ca.GetPublicKey());
        }

        [Fact]
        public void ApprovalSealCarriesTheUploadedImage()
        {
            byte[] image = { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };
            var cs = new CloudServer(Param(SmsCode(), 2), "", "");
            Assert.Equal(0, cs.GetCertFromServer());
            Assert.Equal(0, cs.UploadSealToServer(Convert.ToBase64String(image)));
            Assert.Equal(image, cs.SignInfo.SESSeal.GetSealInfo().GetPictureInfo().GetPicData());
            Assert.Equal(0, cs.AddSignToServer());
        }

        [Fact]
        public void RevokedCertificateIsOnTheCrlAndGetsNoSeal()
        {
            var cs = new CloudServer(Param("pass1", 1), "", "");
            Assert.Equal(0, cs.GetCertFromServer());
            X509Certificate cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(cs.SignInfo.CertB64));
            fx.Server.Pki.Revoked.Add(cert.SerialNumber);
            try
            {
                string file = Path.GetTempFileName();
                Assert.True(SM2CertOper.DownloadCACrlFile(cert.IssuerDN.ToString(), file));
                X509Crl crl = new X509CrlParser().ReadCrl(File.ReadAllBytes(file));
                crl.Verify(fx.Server.Pki.CaCert.GetPublicKey());
                Assert.Contains("revoked", CertificateVerification.VerifyCertificate(cert, new[] { crl }, DateTime.Now));
                Assert.Equal(5128, cs.GetSealFromServer());
            }
            finally { fx.Server.Pki.Revoked.Remove(cert.SerialNumber); }
        }

        [Fact]
        public void SESealUserAndLogCalls()
        {
            var cs = new CloudServer(Param("pass1", 1), "", "");
            Assert.Equal(0, cs.GetCertFromServer());
            Assert.Equal(0, cs.GetSealFromServer());
            string sn = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(cs.SignInfo.CertB64)).SerialNumber;
            string seal = cs.SignInfo.SESSeal.GetSealInfo().GetESID();
            Assert.Contains("\"Code\":0", SESealOper.GetAuthUserInfo("", seal, sn));
            Assert.Contains("\"Code\":2", SESealOper.GetAuthUserInfo("", seal, "01"));
            Assert.Contains("\"Code\":0", SESealOper.VerifySESealUser("http://127.0.0.1:4337/api/SESeal", "13900000001", sn));
            var log = new FileSignLog { SignId = "sid-" + sn, CertSn = sn, SealCode = seal, SignatureBytes = "a+b/c=" };
            Assert.Contains("\"Code\":0", SESealOper.SendFileSignLog("http://127.0.0.1:4337/api/SESeal", log));
            Assert.Contains(fx.Server.SignLogs, l => (string)l["SignId"] == log.SignId && (string)l["SignatureBytes"] == "a+b/c=");
        }

        static JhManCtrl Control()
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SESealSign.ini"),
                "[SYS]\r\nhtmlsignurl=http://127.0.0.1:4337/JhSESealAdmin/api/htmlsign\r\n");
            var c = new JhManCtrl();
            // CommonTests deletes the same ini file: never let the control fall back to its fixed address.
            Assert.StartsWith("http://127.0.0.1:4337/", (string)typeof(JhManCtrl).GetField("serverUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c));
            c.OnGetCkzb_Left += () => 0;
            c.OnGetCkzb_Top += () => 0;
            c.OnSeal += (czm, yznr, top, left, id) => { };
            return c;
        }

        [Fact]
        public void ContractSealIsKeptAndReadBack()
        {
            JhManCtrl a = Control();
            Assert.Equal(0, a.JhMan_Seal_Start("HT-1", "Y1", "pdf", "title", "text", "10", "20"));
            Assert.Equal(0, a.JhMan_Seal_Success("HT-1Y1", "MEU+x/y="));

            JhManCtrl b = Control();
            string asn = null;
            b.OnVerify += (yznr, s, id, top, left, dlg) => { asn = s; b.JhMan_OnVerifyFinished(); return true; };
            Assert.Equal(0, b.JhMan_Seal_Init("HT-1", "text"));
            Assert.Equal("MEU+x/y=", asn);
        }
    }
}
