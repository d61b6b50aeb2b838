using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using PdfSignLib;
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
            // Another test run on this machine may hold the port for a while.
            for (int i = 0; Server == null; i++)
                try { Server = SignServer.Server.Start(4337, new[] { "13900000001=pass1" }, Log); }
                catch (System.Net.Sockets.SocketException) when (i < 60) { System.Threading.Thread.Sleep(2000); }
            ServerURLConfig.SERVER_URL = "http://127.0.0.1:4337";
        }

        public void Dispose()
        {
            // Frees port 4337 for any other instance waiting on it.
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

        static string MakePdf()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            var doc = new Document(PageSize.A4);
            using (var fs = new FileStream(path, FileMode.Create))
            {
                PdfWriter.GetInstance(doc, fs);
                doc.Open();
                doc.Add(new Paragraph("Contract"));
                doc.Close();
            }
            return path;
        }

        static PdfSignImpl Impl()
        {
            var impl = new PdfSignImpl();
            impl.SetRemoteServerUrl("", "http://127.0.0.1:4337", "");
            return impl;
        }

        static string CloudParams(string pdf, string pwd, string seal, int signType = 1)
        {
            return "<p><signType>" + signType + "</signType><isNetSign>false</isNetSign><file><fileName>" + pdf + "</fileName><posPage>1</posPage><keyword>Contract</keyword>"
                + "<posType>1</posType><posX>200</posX><posY>300</posY></file><cert><authType>1</authType><mobile>13900000001</mobile>"
                + "<userPwd>" + pwd + "</userPwd></cert><seal>" + seal + "</seal></p>";
        }

        [Fact]
        public void CloudSignWithSmsCodeWrongThenRight()
        {
            PdfSignImpl impl = Impl();
            string pdf = MakePdf();
            Assert.Equal(0, impl.SendSignPwd("13900000001"));
            // The server log is shared by all tests, so the last logged code is the current one.
            string code = Regex.Matches(fx.Log.ToString(), @"SMS code for 13900000001: (\d+)").Cast<Match>().Last().Groups[1].Value;
            // Picks a wrong code that never equals the real one.
            Assert.Equal("ERROR:5112", impl.CloudSign(CloudParams(pdf, code == "111111" ? "222222" : "111111", "<sealType>1</sealType>")));

            string sid = impl.CloudSign(CloudParams(pdf, code, "<sealType>1</sealType>"));
            Assert.True(Regex.IsMatch(sid ?? "", "^[0-9]+$"), sid);
            Assert.Equal(sid, impl.GetAllSignId(pdf, ""));
            Assert.Contains("<verifyStatus>True</verifyStatus>", impl.SignatureInfo(pdf));
            Assert.Contains("sign record " + sid + ": ", fx.Log.ToString());
        }

        [Fact]
        public void CloudApprovalCarriesTheTextImage()
        {
            PdfSignImpl impl = Impl();
            string pdf = MakePdf();
            string sid = impl.CloudApprove(CloudParams(pdf, "pass1", "<sealType>2</sealType><approveText>同意</approveText>"
                + "<approveFSize>20</approveFSize><approveWidth>120</approveWidth><approveHeight>40</approveHeight>", 4)); // 关键字定位
            Assert.True(Regex.IsMatch(sid ?? "", "^[0-9]+$"), sid);
            Assert.Contains("<verifyStatus>True</verifyStatus>", impl.SignatureInfo(pdf));
            Assert.Contains("(批注 13900000001)", fx.Log.ToString());
        }

        [Fact]
        public void CloudSignatureCarriesATimestampFromTheServer()
        {
            PdfSignImpl impl = Impl();
            impl.SetTimestamp("http://127.0.0.1:4337/tsa");
            string pdf = MakePdf();
            string sid = impl.CloudSign(CloudParams(pdf, "pass1", "<sealType>1</sealType>"));
            Assert.True(Regex.IsMatch(sid ?? "", "^[0-9]+$"), sid);

            AcroFields af = new PdfReader(pdf).AcroFields;
            // Contents is padded to its reserved size. ReadObject parses only the first object, so
            // the padding is ignored.
            byte[] p7 = af.GetSignatureDictionary(af.GetSignatureNames()[0]).GetAsString(PdfName.Contents).GetOriginalBytes();
            var sd = new CmsSignedData(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Org.BouncyCastle.Asn1.Asn1InputStream(p7).ReadObject()));
            SignerInformation si = sd.GetSignerInfos().GetSigners().Single();
            // The token sits in the signer's unsigned signature-timestamp attribute.
            var token = new TimeStampToken(new CmsSignedData(si.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken].AttrValues[0].GetEncoded()));
            X509Certificate tsa = token.GetCertificates().EnumerateMatches(token.SignerID).Single();
            token.Validate(tsa);
            tsa.Verify(fx.Server.Pki.CaCert.GetPublicKey());
            // The imprint is the digest of the signature value under the signer's digest
            // algorithm, so the timestamp covers this signature, not the document.
            Assert.Equal(DigestUtilities.CalculateDigest(si.DigestAlgOid, si.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
        }

        [Fact]
        public void SignServerTimeComesFromTheServer()
        {
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Impl().GetSignServerTime());
        }

        [Fact]
        public void AccountCheckTakesOnlyTheRightPassword()
        {
            Assert.True(CloudServer.VerifyLogin("13900000001", "pass1"));
            Assert.False(CloudServer.VerifyLogin("13900000001", "pass2"));
            // A password containing '&' must be rejected, not cut at the '&' and read as pass1.
            Assert.False(CloudServer.VerifyLogin("13900000001", "pass1&x=1"));
        }

        [Fact]
        public void SignLogCacheIsSyncedToTheServer()
        {
            if (!ZySignDBCache.IsExistsSqliteDB())
                ZySignDBCache.CreateSqliteDB();
            string id = Guid.NewGuid().ToString();
            Assert.Equal(1, ZySignDBCache.InsertSignLog(new FileSignLog { SignId = id, FileName = "a.pdf", CertSn = "01AB", SealCode = "S001" }));
            Impl().SyncSignLogCache();
            // Field names are matched without case because the server's casing may differ.
            Assert.Contains(fx.Server.SignLogs, l => (string)l.GetValue("SignId", StringComparison.OrdinalIgnoreCase) == id);
            // After a successful sync the cached log is marked IsActive 2.
            Assert.Equal("2", ZySignDBCache.QuerySignLog().Rows.Cast<DataRow>().Single(r => (string)r["SignId"] == id)["IsActive"].ToString());
        }

        [Fact]
        public void SignLogCacheOfASignedFileIsSyncedWithItsValuesIntact()
        {
            PdfSignImpl impl = Impl();
            string pdf = MakePdf();
            string sid = impl.CloudSign(CloudParams(pdf, "pass1", "<sealType>1</sealType>"));
            if (!ZySignDBCache.IsExistsSqliteDB())
                ZySignDBCache.CreateSqliteDB();
            // '+', '/', '=' and '&' change meaning in form encoding; the value must reach the
            // server unchanged.
            Assert.Equal(1, ZySignDBCache.InsertSignLog(new FileSignLog { SignId = sid, FileName = "a.pdf", CertSn = "01AB", SealCode = "S001", SignatureBytes = "a+b/c=&d" }));
            impl.SyncSignLogCache(pdf, "");
            Assert.Contains(fx.Server.SignLogs, l => (string)l.GetValue("SignId", StringComparison.OrdinalIgnoreCase) == sid
                && (string)l.GetValue("SignatureBytes", StringComparison.OrdinalIgnoreCase) == "a+b/c=&d");
        }

        [Fact]
        public void SignLogIsUploadedToTheSignLogAddress()
        {
            ParamSign p = Param("pass1", 1);
            // A fresh SId lets the check find this test's log among the logs of other tests.
            p.SId = Guid.NewGuid().ToString();
            Assert.Equal(0, new CloudServer(p, "13900000001", "pass1").UploadSignLogToServer());
            Assert.Contains(fx.Server.SignLogs, l => (string)l["SignId"] == p.SId);
        }

        [Fact]
        public void AccountIsCreatedOnTheServerTheUrlNames()
        {
            PdfSignImpl impl = Impl();
            impl.SetRemoteServer("127.0.0.1", 4338);    // 主机和端口另有所指, 地址指向签章服务器
            impl.SetRemoteServerUrl("", "http://127.0.0.1:4337", "");
            // Account 13900000009 is not among the fixture's accounts, so the successful login
            // below proves it was created.
            Assert.Equal(0, new CloudServer().CreateESignAccount("<inDatas><account>13900000009</account><password>p9</password></inDatas>"));
            Assert.True(CloudServer.VerifyLogin("13900000009", "p9"));
        }

        [Fact]
        public void RevokedCertificateIsOnTheCrlAndGetsNoSeal()
        {
            var cs = new CloudServer(Param("pass1", 1), "", "");
            Assert.Equal(0, cs.GetCertFromServer());
            X509Certificate cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(cs.SignInfo.CertB64));
            // The revocation list belongs to the shared fixture and is restored in finally so
            // other tests are not affected.
            fx.Server.Pki.Revoked.Add(cert.SerialNumber);
            try
            {
                string file = Path.GetTempFileName();
                // DownloadCACrlFile writes the CRL into the temporary file.
                Assert.True(SM2CertOper.DownloadCACrlFile(cert.IssuerDN.ToString(), file));
                X509Crl crl = new X509CrlParser().ReadCrl(File.ReadAllBytes(file));
                // Verify throws unless the CRL is signed by the server's CA.
                crl.Verify(fx.Server.Pki.CaCert.GetPublicKey());
                Assert.Contains("revoked", CertificateVerification.VerifyCertificate(cert, new[] { crl }, DateTime.Now));
                // 5128 is the result when the certificate is revoked.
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
            // The reply is -1 when the address names a path the server does not serve; an unknown
            // serial gives 2 instead.
            Assert.Contains("\"Code\":-1", SESealOper.GetAuthUserInfo("http://127.0.0.1:4337/none", seal, sn));
            Assert.Contains("\"Code\":0", SESealOper.VerifySESealUser("http://127.0.0.1:4337/api/SESeal", "13900000001", sn));
            // '+', '/' and '=' in SignatureBytes must reach the server unchanged.
            var log = new FileSignLog { SignId = "sid-" + sn, CertSn = sn, SealCode = seal, SignatureBytes = "a+b/c=" };
            Assert.Contains("\"Code\":0", SESealOper.SendFileSignLog("http://127.0.0.1:4337/api/SESeal", log));
            Assert.Contains(fx.Server.SignLogs, l => (string)l["SignId"] == log.SignId && (string)l["SignatureBytes"] == "a+b/c=");
        }
    }
}
