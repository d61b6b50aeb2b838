using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PdfSignLib;
using Xunit;
using Zalriza.License;
using Zalriza.SESeal;

namespace Zalriza.Tests
{
    /// <summary>PdfSignImpl (and 005 JhPdfSignImpl) driven as a page drives it; PDFs made here with the iTextSharp port.</summary>
    public class PdfSignTests : IClassFixture<SignServerFixture>
    {
        /// <summary>
        /// One A4 page holding the text as a paragraph.
        /// </summary>
        static string MakePdf(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            var doc = new Document(PageSize.A4);
            using (var fs = new FileStream(path, FileMode.Create))
            {
                PdfWriter.GetInstance(doc, fs);
                doc.Open();
                doc.Add(new Paragraph(text));
                doc.Close();
            }
            return path;
        }

        // 印章（GM/T 0031 XML），图片为红色圆圈
        static string SealXml(string certB64)
        {
            var png = new MemoryStream();
            using (var bmp = new Bitmap(40, 40))
            {
                using (var gr = Graphics.FromImage(bmp)) gr.DrawEllipse(Pens.Red, 2, 2, 36, 36);
                bmp.Save(png, ImageFormat.Png);
            }
            return "<eseal><esealInfo><header><sesID>ES</sesID><version>1</version><makerid>ZY</makerid></header>"
                + "<esID>3201000000001</esID><property><type>1</type><name>测试公章</name><certList><cert>" + certB64
                + "</cert></certList><createDate>2026-01-01 00:00:00</createDate><validStart>2026-01-01 00:00:00</validStart>"
                + "<validEnd>2029-01-01 00:00:00</validEnd></property><picture><type>png</type><data>" + Convert.ToBase64String(png.ToArray())
                + "</data><width>40</width><height>40</height></picture><extDatas><PhysicalSealInfo><enterprise>测试公司</enterprise>"
                + "</PhysicalSealInfo></extDatas></esealInfo></eseal>";
        }

        static PdfSignImpl NewImpl()
        {
            var impl = new PdfSignImpl();
            // The remote server is the fixture's on 4337.
            impl.SetRemoteServerUrl("", "http://127.0.0.1:4337", "");
            return impl;
        }

        // 外部签名（两步）：BeginSign 取待签内容，页面用自己的 SM2 密钥签名属性，EndSign 得到签章后的文件
        static JObject TwoPhaseSign(PdfSignImpl impl, string pdf)
        {
            // A self-signed SM2 certificate valid from a day before to a day after now. Its key
            // signs the attributes below.
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, new SecureRandom()));
            AsymmetricCipherKeyPair key = g.GenerateKeyPair();
            var cg = new X509V3CertificateGenerator();
            cg.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(7));
            cg.SetIssuerDN(new X509Name("CN=Signer"));
            cg.SetSubjectDN(new X509Name("CN=Signer"));
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cg.SetNotAfter(DateTime.UtcNow.AddDays(1));
            cg.SetPublicKey(key.Public);
            byte[] cert = cg.Generate(new Asn1SignatureFactory("SM3WITHSM2", key.Private)).GetEncoded();

            // The same signDate string goes into the parameters and into GetSignAttrDer, so the
            // signed attributes carry the time BeginSign recorded, to the second.
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string param = "<p><signType>1</signType><signServerType>0</signServerType><isNetSign>false</isNetSign><sId>" + Guid.NewGuid()
                + "</sId><signDate>" + date + "</signDate><file><fileName>" + pdf + "</fileName><posPage>1</posPage><posType>1</posType>"
                + "<posX>200</posX><posY>300</posY></file><cert><authType>1</authType><certB64>" + Convert.ToBase64String(cert)
                + "</certB64></cert><seal><sealType>1</sealType><sealData>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(SealXml(Convert.ToBase64String(cert))))
                + "</sealData></seal></p>";
            Assert.Contains("\"Code\":0", impl.BeginSign(param));

            // The SM3 hash of BeginSign's content goes to EndSign together with the SM2 signature
            // over the attributes built from it.
            byte[] hash = DigestUtilities.CalculateDigest("SM3", impl.GetFileContentByte());
            byte[] attr = impl.GetSignAttrDer(cert, hash, DateTime.Parse(date));
            ISigner signer = SignerUtilities.GetSigner("SM3withSM2");
            signer.Init(true, key.Private);
            signer.BlockUpdate(attr, 0, attr.Length);
            JObject end = JObject.Parse(impl.EndSign(Convert.ToBase64String(hash), Convert.ToBase64String(signer.GenerateSignature()), null));
            Assert.Equal(0, (int)end["Code"]);
            // The signed file replaces the original, so later checks read the signature.
            File.WriteAllBytes(pdf, Convert.FromBase64String((string)end["FileContentB64"]));
            return end;
        }

        // 模拟 USB Key（stubs/ZySESeal）上制作印章，PIN 已输入过
        static PdfSignImpl KeyImpl()
        {
            const string Dev = "ZySESeal-UKey", Dll = "libZySESeal.so", Con = "ZySESealCon";
            // The PIN is preset. The seal is made and downloaded to the key before the impl is set
            // to the same driver.
            Ukey.lastUserPinCode = "123456";
            string cert = (string)JObject.Parse(SESealOper.GetUKeySignCert(Dev, Dll, Con))["Data"];
            string unsigned = (string)JObject.Parse(SESealOper.SESeal_EncodeUnSignSESeal(SealXml(cert)))["Data"];
            string seal = (string)JObject.Parse(SESealOper.SESeal_MakeSESeal(Dev, Dll, Con, unsigned))["Data"];
            Assert.Contains("\"Code\":0", SESealOper.SESeal_DownloadSESealASN(Dev, Dll, seal));
            PdfSignImpl impl = NewImpl();
            Assert.Equal(0, impl.SetSystemConfig("<c><signServerType>0</signServerType><skfDllFile>" + Dll + "</skfDllFile></c>"));
            return impl;
        }

        static string KeySignParams(string pdf, string pos)
        {
            return "<p><signServerType>0</signServerType><isNetSign>false</isNetSign><skfDllFile>libZySESeal.so</skfDllFile><file><fileName>"
                + pdf + "</fileName><posPage>1</posPage><posType>1</posType>" + pos + "</file><cert><authType>1</authType></cert>"
                + "<seal><sealType>1</sealType></seal></p>";
        }

        [Fact]
        public void UsbKeySignAtCoordinatesAndAtKeywordThenInspectAndDelete()
        {
            PdfSignImpl impl = KeyImpl();
            string pdf = MakePdf("Party A: seal here");

            JObject one = JObject.Parse(impl.UsbKeySign(KeySignParams(pdf, "<signType>1</signType><posX>200</posX><posY>300</posY>")));
            JObject two = JObject.Parse(impl.UsbKeySign(KeySignParams(pdf, "<signType>4</signType><keyword>seal</keyword><posX>0</posX><posY>0</posY>")));
            Assert.Equal(0, (int)one["Code"]);
            Assert.Equal(0, (int)two["Code"]);

            string info = impl.SignatureInfo(pdf);
            // Split gives one more part than there are matches, so this counts exactly two
            // verified signatures.
            Assert.Equal(2, info.Split(new[] { "<verifyStatus>True</verifyStatus>" }, StringSplitOptions.None).Length - 1);
            // The last signature is the keyword one. IsSignature gives 0 for its object and
            // non-zero for object 1.
            long xref = impl.GetLastSignatureXrefId(pdf, "");
            Assert.Equal(0, impl.IsSignature(pdf, "", (int)xref));
            Assert.NotEqual(0, impl.IsSignature(pdf, "", 1));
            // GetAllSignId lists the ids comma-separated, the first signature's id first.
            Assert.StartsWith((string)one["Data"] + ",", impl.GetAllSignId(pdf, ""));

            Assert.Equal(0, impl.DeleteSignature(pdf, "", (int)xref));
            // Deleting the last signature leaves only the first one's id, and the first still
            // verifies.
            Assert.Equal((string)one["Data"], impl.GetAllSignId(pdf, ""));
            Assert.Contains("<verifyStatus>True</verifyStatus>", impl.SignatureInfo(pdf));
        }

        [Fact]
        public void UsbKeySignMutilFilesAtKeywordSignsEachFileOfTheFolder()
        {
            PdfSignImpl impl = KeyImpl();
            string src = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, dst = src + "-out";
            File.Move(MakePdf("Party A: seal here"), Path.Combine(src, "a.pdf"));

            // Folder mode signs each file of sourceFilePath into destFilePath under the same name.
            JObject r = JObject.Parse(impl.UsbKeySignMutilFiles(KeySignParams("", "<signType>4</signType><keyword>seal</keyword><iMutilFile>1</iMutilFile>"
                + "<sourceFilePath>" + src + "</sourceFilePath><destFilePath>" + dst + "</destFilePath>")));
            Assert.Equal(0, (int)r["Code"]);
            Assert.Contains("<verifyStatus>True</verifyStatus>", impl.SignatureInfo(Path.Combine(dst, "a.pdf")));
            // Data has a leading comma before each file's id, so one file gives "," + its id.
            Assert.Equal("," + impl.GetAllSignId(Path.Combine(dst, "a.pdf"), ""), (string)r["Data"]);  // 返回的签署ID即文件中的
        }

        [Fact]
        public void JhPdfSignImplUsbKeySignAtCoordinatesPacksTheKeysSeal()
        {
            var jh = JhKeyImpl();
            string pdf = MakePdf("Contract");

            Assert.Contains("\"Code\":0", jh.UsbKeySign(KeySignParams(pdf, "<signType>1</signType><posX>150</posX><posY>500</posY>")));
            Assert.Contains("<verifyStatus>True</verifyStatus>", jh.SignatureInfo(pdf));
        }

        // 005 读 USB Key 的驱动在程序旁（Application.ExecutablePath），此处即 SDK 的测试宿主
        static JhPdfSignSharp.JhPdfSignImpl JhKeyImpl()
        {
            string drivers = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "drivers");
            Directory.CreateDirectory(drivers);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "libZySESeal.so"), Path.Combine(drivers, "libZySESeal.so"), true);
            // Only the seal KeyImpl makes on the key is needed; the impl it returns is not used.
            KeyImpl();
            var jh = new JhPdfSignSharp.JhPdfSignImpl();
            jh.SetRemoteServer("127.0.0.1", 4337);
            return jh;
        }

        [Fact]
        public void JhPdfSignImplSignsEachFolderFileAtItsKeyword()
        {
            var jh = JhKeyImpl();
            string src = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), dst = src + "-signed";
            Directory.CreateDirectory(src);
            File.Move(MakePdf("Party A: seal here"), Path.Combine(src, "a.pdf"));

            Assert.Contains("\"Code\":0", jh.UsbKeySignMutilFiles(KeySignParams(src, "<iMutilFile>1</iMutilFile><sourceFilePath>" + src + "</sourceFilePath><destFilePath>" + dst
                + "</destFilePath><signType>4</signType><keyword>seal</keyword><posX>0</posX><posY>0</posY>")));
            Assert.Contains("<verifyStatus>True</verifyStatus>", jh.SignatureInfo(Path.Combine(dst, "a.pdf")));
        }

        [Fact]
        public void JhPdfSignImplBeginSignAtAKeywordLeavesTheContentToSign()
        {
            var jh = JhKeyImpl();
            string cert = (string)JObject.Parse(SESealOper.GetUKeySignCert("ZySESeal-UKey", "libZySESeal.so", "ZySESealCon"))["Data"];
            string pdf = MakePdf("Party A: seal here");

            string p = "<p><signType>4</signType><sId>" + Guid.NewGuid() + "</sId><signDate>2026-12-14 10:00:00</signDate><file><fileName>" + pdf
                + "</fileName><keyword>seal</keyword><posX>0</posX><posY>0</posY></file><cert><authType>1</authType><certB64>" + cert + "</certB64></cert><seal><sealType>1</sealType><sealData>"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(SealXml(cert))) + "</sealData></seal></p>";
            Assert.Contains("\"Code\":0", jh.BeginSign(p));
            Assert.NotNull(jh.GetFileContentByte());
            // The same parameters go to PdfSignImpl, which must also leave content to sign.
            PdfSignImpl impl = KeyImpl();
            Assert.Contains("\"Code\":0", impl.BeginSign(p));
            Assert.NotNull(impl.GetFileContentByte());
        }

        [Fact]
        public void JhPdfSignImplAddQRCodeFailureLeavesTheFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            File.WriteAllText(path, "not a pdf");

            // A file that is no PDF gives -1 from both implementations and stays as it was.
            Assert.Contains("\"Code\":-1", new JhPdfSignSharp.JhPdfSignImpl().AddQRCode(path, "", "https://example.invalid/v?id=1", 1, 50, 600, 0));
            Assert.Equal("not a pdf", File.ReadAllText(path));
            Assert.Contains("\"Code\":-1", NewImpl().AddQRCode(path, "", "https://example.invalid/v?id=1", 1, 50, 600, 0));
            Assert.Equal("not a pdf", File.ReadAllText(path));
        }

        [Fact]
        public void JhCloudServerSealCheckRefusalIsJson()
        {
            // An unknown seal must come back as JSON with Code -1, from each check and from both
            // CloudServer classes.
            var cs = new JhPdfSignSharp.server.CloudServer(new PdfSignLib.pdfsign.param.ParamSign { SId = Guid.NewGuid().ToString() }, "13900000001", "pass1");

            Assert.Equal(-1, (int)JObject.Parse(cs.VerifySESeal("13900000001", "NOSUCHSEAL"))["Code"]);
            Assert.Equal(-1, (int)JObject.Parse(cs.VerifySESeal("NOSUCHSEAL"))["Code"]);
            Assert.Equal(-1, (int)JObject.Parse(cs.VerifySESealImg("NOSUCHSEAL", "00"))["Code"]);
            Assert.Equal(-1, (int)JObject.Parse(new PdfSignLib.server.CloudServer(new PdfSignLib.pdfsign.param.ParamSign(), "13900000001", "pass1").VerifySESeal("NOSUCHSEAL"))["Code"]);
        }

        [Fact]
        public void JhCloudServerUploadsTheSignLog()
        {
            // Port 4339 keeps this server apart from the fixture's. SERVER_URL is static, so it is
            // restored in finally.
            var server = SignServer.Server.Start(4339, new string[0], new StringWriter());
            string url = PdfSignLib.server.config.ServerURLConfig.SERVER_URL, id = Guid.NewGuid().ToString();
            PdfSignLib.server.config.ServerURLConfig.SERVER_URL = "http://127.0.0.1:4339";
            try { Assert.Equal(0, new JhPdfSignSharp.server.CloudServer(new PdfSignLib.pdfsign.param.ParamSign { SId = id }, "13900000001", "pass1").UploadSignLogToServer()); }
            finally { PdfSignLib.server.config.ServerURLConfig.SERVER_URL = url; server.Stop(); }
            Assert.Contains(server.SignLogs, l => (string)l["SignId"] == id);
        }

        [Fact]
        public void TwoPhaseSignatureVerifiesAndIsListed()
        {
            PdfSignImpl impl = NewImpl();
            string pdf = MakePdf("Contract");
            // The timestamp server lives only while the signature is made. Every signer must then
            // carry a timestamp token among its unsigned attributes.
            var tsa = SignServer.Server.Start(4339, new string[0], new StringWriter());
            impl.SetTimestamp("http://127.0.0.1:4339/tsa");
            JObject end;
            try { end = TwoPhaseSign(impl, pdf); }
            finally { tsa.Stop(); }

            Assert.Contains("<verifyStatus>True</verifyStatus>", impl.SignatureInfo(pdf));
            Assert.Equal((string)end["SignId"], impl.GetAllSignId(pdf, ""));
            var p7 = new Org.BouncyCastle.Cms.CmsSignedData(Convert.FromBase64String((string)end["SignData"]));
            foreach (Org.BouncyCastle.Cms.SignerInformation si in p7.GetSignerInfos().GetSigners())
                Assert.NotNull(si.UnsignedAttributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
        }

        [Fact]
        public void AlteredSignedBytesAreReportedNotIntact()
        {
            PdfSignImpl impl = NewImpl();
            string pdf = MakePdf("Contract");
            TwoPhaseSign(impl, pdf);
            byte[] b = File.ReadAllBytes(pdf);
            // The bytes at "/Producer" are 0 '/', 1 'P', 2 'r'. Flipping 0x20 turns 'r' into 'R'.
            int at = Encoding.ASCII.GetString(b).IndexOf("/Producer");
            b[at + 2] ^= 0x20;      // 签名覆盖的字节中改一个
            File.WriteAllBytes(pdf, b);

            Assert.Contains("<verifyStatus>False</verifyStatus>", impl.SignatureInfo(pdf));
        }

        [Fact]
        public void KeywordFoundAtItsPosition()
        {
            string pdf = MakePdf("Party A: seal here");
            string[] hit = NewImpl().SearchKeyword(pdf, "seal").Split(',');

            // hit[0] is the page and hit[2] the y coordinate.
            Assert.Equal("1", hit[0]);
            Assert.InRange(float.Parse(hit[2]), 770, 800);  // 第一行，页面顶部附近
        }

        [Fact]
        public void WordDocumentConvertedToPdfWithItsText()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "contract.txt"), "Party A agrees to the terms");
            // LibreOffice turns the text file into contract.docx in the same folder, so soffice
            // must be on the PATH.
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("soffice",
                "--headless --convert-to docx --outdir \"" + dir + "\" \"" + Path.Combine(dir, "contract.txt") + "\"") { UseShellExecute = false }))
                p.WaitForExit();
            string pdf = Path.Combine(dir, "out.pdf");
            PdfSignImpl impl = NewImpl();

            Assert.Equal(0, impl.ConvertWordToPdf(Path.Combine(dir, "contract.docx"), pdf));
            Assert.NotEqual("", impl.SearchKeyword(pdf, "agrees"));
        }

        [Fact]
        public void QRCodeAddedWithoutBreakingSignature()
        {
            PdfSignImpl impl = NewImpl();
            string pdf = MakePdf("Contract");
            TwoPhaseSign(impl, pdf);

            Assert.Contains("\"Code\":0", impl.AddQRCode(pdf, "", "https://example.invalid/v?id=1", 1, 50, 600, 0));
            var reader = new PdfReader(pdf);
            string content = Encoding.ASCII.GetString(reader.GetPageContent(1));
            // More than 100 rectangle operators (re) in the page content are taken as the QR code
            // having been drawn.
            Assert.True(content.Split(new[] { " re" }, StringSplitOptions.None).Length > 100);
            Assert.Contains("<verifyStatus>True</verifyStatus>", impl.SignatureInfo(pdf));
        }

        [Fact]
        public void TemplateAndJsonMakeAPdfWithTheValues()
        {
            string tpl = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The row with type 1 and param items repeats once per element of "items". The other
            // cells take the JSON value named by param.
            File.WriteAllText(tpl, "<t><info><page_size>4</page_size><font size=\"10\" style=\"0\"/></info><tables><table column=\"2\" widths=\"1,2\" border=\"1\">"
                + "<tr><td><type>0</type><text>Name</text></td><td><type>1</type><param>name</param></td></tr>"
                + "<tr type=\"1\" param=\"items\"><td><type>1</type><param>a</param></td><td><type>1</type><param>b</param></td></tr></table></tables><images><image><name>seal.png</name></image></images></t>");
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            PdfSignImpl impl = NewImpl();

            Assert.Equal(0, impl.Convert2PDFJson(tpl, "{\"name\":\"Zhang\",\"items\":[{\"a\":\"Item1\",\"b\":\"Price2\"}]}", pdf));
            Assert.NotEqual("", impl.SearchKeyword(pdf, "Zhang"));
            Assert.NotEqual("", impl.SearchKeyword(pdf, "Price2"));
        }
    }
}
