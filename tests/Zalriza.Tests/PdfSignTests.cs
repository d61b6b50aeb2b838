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

namespace Zalriza.Tests
{
    /// <summary>PdfSignImpl driven as a page drives it; PDFs made here with the iTextSharp port.</summary>
    public class PdfSignTests
    {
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

        static PdfSignImpl NewImpl()
        {
            var impl = new PdfSignImpl();
            impl.SetRemoteServerUrl("", "http://127.0.0.1:4337", "");
            return impl;
        }

        // 外部签名（两步）：BeginSign 取待签内容，页面用自己的 SM2 密钥签名属性，EndSign 得到签章后的文件
        static string TwoPhaseSign(PdfSignImpl impl, string pdf)
        {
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

            var png = new MemoryStream();
            using (var bmp = new Bitmap(40, 40))
            {
                using (var gr = Graphics.FromImage(bmp)) gr.DrawEllipse(Pens.Red, 2, 2, 36, 36);
                bmp.Save(png, ImageFormat.Png);
            }
            string seal = "<eseal><esealInfo><header><sesID>ES</sesID><version>1</version><makerid>ZY</makerid></header>"
                + "<esID>3201000000001</esID><property><type>1</type><name>测试公章</name><certList><cert>" + Convert.ToBase64String(cert)
                + "</cert></certList><createDate>2026-01-01 00:00:00</createDate><validStart>2026-01-01 00:00:00</validStart>"
                + "<validEnd>2029-01-01 00:00:00</validEnd></property><picture><type>png</type><data>"
                + Convert.ToBase64String(png.ToArray()) + "</data><width>40</width><height>40</height></picture>"
                + "<extDatas><PhysicalSealInfo><enterprise>测试公司</enterprise></PhysicalSealInfo></extDatas></esealInfo></eseal>";
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string param = "<p><signType>1</signType><signServerType>0</signServerType><isNetSign>false</isNetSign><sId>" + Guid.NewGuid()
                + "</sId><signDate>" + date + "</signDate><file><fileName>" + pdf + "</fileName><posPage>1</posPage><posType>1</posType>"
                + "<posX>200</posX><posY>300</posY></file><cert><authType>1</authType><certB64>" + Convert.ToBase64String(cert)
                + "</certB64></cert><seal><sealType>1</sealType><sealData>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(seal))
                + "</sealData></seal></p>";
            Assert.Contains("\"Code\":0", impl.BeginSign(param));

            byte[] hash = DigestUtilities.CalculateDigest("SM3", impl.GetFileContentByte());
            byte[] attr = impl.GetSignAttrDer(cert, hash, DateTime.Parse(date));
            ISigner signer = SignerUtilities.GetSigner("SM3withSM2");
            signer.Init(true, key.Private);
            signer.BlockUpdate(attr, 0, attr.Length);
            JObject end = JObject.Parse(impl.EndSign(Convert.ToBase64String(hash), Convert.ToBase64String(signer.GenerateSignature()), null));
            Assert.Equal(0, (int)end["Code"]);
            File.WriteAllBytes(pdf, Convert.FromBase64String((string)end["FileContentB64"]));
            return (string)end["SignId"];
        }

        [Fact]
        public void TwoPhaseSignatureVerifiesAndIsListed()
        {
            PdfSignImpl impl = NewImpl();
            string pdf = MakePdf("Contract");
            string sid = TwoPhaseSign(impl, pdf);

            Assert.Contains("<verifyStatus>True</verifyStatus>", impl.SignatureInfo(pdf));
            Assert.Equal(sid, impl.GetAllSignId(pdf, ""));
        }

        [Fact]
        public void AlteredSignedBytesAreReportedNotIntact()
        {
            PdfSignImpl impl = NewImpl();
            string pdf = MakePdf("Contract");
            TwoPhaseSign(impl, pdf);
            byte[] b = File.ReadAllBytes(pdf);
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

            Assert.Equal("1", hit[0]);
            Assert.InRange(float.Parse(hit[2]), 770, 800);  // 第一行，页面顶部附近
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
            Assert.True(content.Split(new[] { " re" }, StringSplitOptions.None).Length > 100);
            Assert.Contains("<verifyStatus>True</verifyStatus>", impl.SignatureInfo(pdf));
        }

        [Fact]
        public void TemplateAndJsonMakeAPdfWithTheValues()
        {
            string tpl = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(tpl, "<t><info><page_size>4</page_size><font size=\"10\" style=\"0\"/></info><tables><table column=\"2\" widths=\"1,2\" border=\"1\">"
                + "<tr><td><type>0</type><text>Name</text></td><td><type>1</type><param>name</param></td></tr>"
                + "<tr type=\"1\" param=\"items\"><td><type>1</type><param>a</param></td><td><type>1</type><param>b</param></td></tr></table></tables></t>");
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            PdfSignImpl impl = NewImpl();

            Assert.Equal(0, impl.Convert2PDFJson(tpl, "{\"name\":\"Zhang\",\"items\":[{\"a\":\"Item1\",\"b\":\"Price2\"}]}", pdf));
            Assert.NotEqual("", impl.SearchKeyword(pdf, "Zhang"));
            Assert.NotEqual("", impl.SearchKeyword(pdf, "Price2"));
        }
    }
}
