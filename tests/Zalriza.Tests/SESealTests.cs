using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalriza.License;
using Zalriza.SESeal;
using Zalriza.SESeal.asn1;

namespace Zalriza.Tests
{
    /// <summary>Seal jobs of SESealOper on the emulated USB key (stubs/ZySESeal); the sign server serves the CA's CRL.</summary>
    public class SESealTests : IClassFixture<SignServerFixture>
    {
        /// <summary>
        /// The emulated key library is loaded from the drivers folder beside the test binaries, so
        /// it must be copied there with the build.
        /// </summary>
        static readonly string Dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "libZySESeal.so");
        const string Con = "ZySESealCon";

        /// <summary>
        /// Fails the test with the whole JSON reply as the message unless Code is 0, then returns
        /// the object so callers can read Data.
        /// </summary>
        static JObject Ok(string json)
        {
            JObject o = JObject.Parse(json);
            Assert.True((int)o["Code"] == 0, json);
            return o;
        }

        static string Dev()
        {
            byte[] devs = new byte[256];
            // The device names come back NUL-separated in a zero-filled buffer. If no device is
            // listed, the name is the empty string.
            Assert.Equal(0, CardApi.ListHWByDll(new StringBuilder(Dll), devs));
            // Every test that goes through Dev starts with the test PIN, even after a test that
            // set a wrong one.
            Ukey.lastUserPinCode = "123456";
            return Encoding.UTF8.GetString(devs).Split('\0')[0];
        }

        // The seal info XML from the template, packed, then signed with the key: the seal's DER (Base64).
        static string MakeSeal(string dev, out string sealInfoXml)
        {
            string cert;
            using (var key = new Ukey(dev, Dll)) cert = Convert.ToBase64String(key.ReadCertificate(Con).RawData);
            var ms = new MemoryStream();
            using (var bmp = new Bitmap(80, 80)) bmp.Save(ms, ImageFormat.Png);
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Every placeholder in the "ZY" template must index below 25, or string.Format throws
            // FormatException.
            var args = new object[25];
            for (int i = 0; i < args.Length; i++) args[i] = "";
            args[0] = "3201000000001"; args[1] = "1"; args[2] = "测试公章"; args[4] = "<cert>" + cert + "</cert>";
            // Validity ends a year after now, so the seal is not expired while the tests run.
            args[5] = args[6] = now; args[7] = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss");
            // The picture's size fields are 40, independent of the 80-pixel bitmap. The read-back
            // test checks Height 40.
            args[9] = "png"; args[10] = Convert.ToBase64String(ms.ToArray()); args[11] = args[12] = "40";
            args[17] = "测试公司";
            sealInfoXml = string.Format(SESealOper.GetSealInfoDataFormat("ZY"), args);
            // Two steps: the encoded seal info in Data is the input that the key then signs into
            // the seal.
            string info = (string)Ok(SESealOper.SESeal_EncodeSESealInfo(dev, Dll, Con, sealInfoXml))["Data"];
            return (string)Ok(SESealOper.SESeal_MakeSESeal(dev, Dll, Con, info))["Data"];
        }

        [Fact]
        public void SealMadeFromTheTemplateReadsBack()
        {
            SESSeal seal = SESSeal.GetInstance(Convert.FromBase64String(MakeSeal(Dev(), out _)));

            Assert.Equal("3201000000001", seal.esealInfo.EsID);
            Assert.Equal("测试公章", seal.esealInfo.property.Name);
            Assert.Equal(40, seal.esealInfo.picture.Height);
        }

        [Fact]
        public void SealVerifiesAndFailsAfterOneByteChanges()
        {
            byte[] seal = Convert.FromBase64String(MakeSeal(Dev(), out _));
            Ok(SESealOper.SESeal_VerifySESeal(Convert.ToBase64String(seal)));

            // Flips the lowest bit of one byte, e.g. byte 1000 of a 3000-byte seal. Any non-zero
            // code is accepted, not one specific error.
            seal[seal.Length / 3] ^= 1;
            Assert.NotEqual(0, (int)JObject.Parse(SESealOper.SESeal_VerifySESeal(Convert.ToBase64String(seal)))["Code"]);
        }

        [Fact]
        public void DataSignedWithTheSealVerifiesAndFailsAfterOneByteChanges()
        {
            string dev = Dev();
            string seal = MakeSeal(dev, out string sealInfoXml);
            // The seal is stored on the key before signing, because SESealSign_Signature signs
            // with the seal stored on the key.
            Ok(SESealOper.SESeal_DownloadSealInfoAndSESeal(dev, Dll, Con, Convert.ToBase64String(Encoding.UTF8.GetBytes(sealInfoXml)), seal));
            Assert.Contains("<esID>3201000000001</esID>", (string)Ok(SESealOper.SESeal_GetUsbKeySESealXML(dev, Dll))["Data"]);

            byte[] data = Encoding.UTF8.GetBytes("合同第1页");
            byte[] sig = Convert.FromBase64String((string)Ok(SESealOper.SESealSign_Signature(dev, Dll, Con, data, data.Length))["Data"]);
            Ok(SESealOper.SESealSign_Verify(data, data.Length, sig, sig.Length));
            // The signature carries the seal, so the seal's esID shows up in its XML.
            Assert.Contains("<esID>3201000000001</esID>", SESSignature.GetInstance(sig).ToXMLString());

            data[0] ^= 1;
            Assert.Equal(-1, (int)JObject.Parse(SESealOper.SESealSign_Verify(data, data.Length, sig, sig.Length))["Code"]);
        }

        [Fact]
        public void CertificateIsNotValidWhenItsCrlCannotBeRead()
        {
            var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String((string)Ok(SESealOper.GetUKeySignCert(Dev(), Dll, Con))["Data"]));
            Ok(SESealOper.CheckCertValid(Convert.ToBase64String(cert.RawData)));
            // Overwriting the CA's CRL file with nothing makes it unreadable. The expected -1
            // shows the empty file is not fetched again.
            string crl = Zalriza.Common.SM2CertOper.GetCACrlFile(cert);
            File.WriteAllText(crl, "");
            // The empty CRL file is deleted afterwards so it does not stay behind for later tests.
            try { Assert.Equal(-1, (int)JObject.Parse(SESealOper.CheckCertValid(Convert.ToBase64String(cert.RawData)))["Code"]); }
            finally { File.Delete(crl); }
        }

        [Fact]
        public void NoSealIsMadeWhenTheKeyRefusesToSign()
        {
            string dev = Dev();
            // A wrong PIN makes the key refuse to sign. Afterwards the key is logged in again with
            // the test PIN, since Dev only resets lastUserPinCode.
            Ukey.lastUserPinCode = "000000";
            try { Assert.Contains("签名失败", Assert.ThrowsAny<Exception>(() => MakeSeal(dev, out _)).Message); }
            finally { SESealOper.CertLoginByPassword(dev, Dll, Con, "123456"); }
        }

        [Fact]
        public void NoSealIsMadeWhenTheSoftCertificateRefusesToSign()
        {
            string dev = Dev();
            // Element 0 of the seal's top-level SEQUENCE is the seal info that the soft
            // certificate is asked to sign.
            byte[] sealInfo = Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(Convert.FromBase64String(MakeSeal(dev, out _)))[0].GetEncoded();
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair key;
            do key = SignServer.Pki.NewKey(true); // SoftCert takes the 33-byte form of the private value
            while (((Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)key.Private).D.BitLength < 256);
            var info = new StaticCertInfo { Cert = Convert.FromBase64String((string)Ok(SESealOper.GetUKeySignCert(dev, Dll, Con))["Data"]),
                PriKey = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(key.Private).GetEncoded(), CertPassword = "123456" };
            SoftCert.lastUserPinCode = "000000";
            // The refusal is read from the reply text, not from its Code.
            Assert.Contains("签名失败", SESealOper.SESeal_MakeSESealBySoftCert(info, Convert.ToBase64String(sealInfo)));
        }

        [Fact]
        public void DataSignedWithASealAlteredAfterItWasMadeDoesNotVerify()
        {
            string dev = Dev();
            // ISO-8859-1 maps each byte to one character and back, so the Replace edits DER bytes
            // in place. Both names are 4 characters of 3 UTF-8 bytes, 12 bytes each, so every DER
            // length stays valid.
            Encoding l1 = Encoding.GetEncoding("iso-8859-1");
            string seal = l1.GetString(Convert.FromBase64String(MakeSeal(dev, out string sealInfoXml)))
                .Replace(l1.GetString(Encoding.UTF8.GetBytes("测试公章")), l1.GetString(Encoding.UTF8.GetBytes("测试公印")));
            // Storing the altered seal still returns Code 0; the alteration shows up only when the
            // signature is verified.
            Ok(SESealOper.SESeal_DownloadSealInfoAndSESeal(dev, Dll, Con, Convert.ToBase64String(Encoding.UTF8.GetBytes(sealInfoXml)), Convert.ToBase64String(l1.GetBytes(seal))));

            byte[] data = Encoding.UTF8.GetBytes("合同第1页");
            byte[] sig = Convert.FromBase64String((string)Ok(SESealOper.SESealSign_Signature(dev, Dll, Con, data, data.Length))["Data"]);
            Assert.NotEqual(0, (int)JObject.Parse(SESealOper.SESealSign_Verify(data, data.Length, sig, sig.Length))["Code"]);
        }

        [Fact]
        public void SealXmlReadFromTheKeyEndsWithTheXml()
        {
            string dev = Dev();
            string seal = MakeSeal(dev, out string sealInfoXml);
            Ok(SESealOper.SESeal_DownloadSealInfoAndSESeal(dev, Dll, Con, Convert.ToBase64String(Encoding.UTF8.GetBytes(sealInfoXml)), seal));
            // Ordinal, because a culture-aware comparison can ignore trailing '\0' characters and
            // pass anyway.
            Assert.EndsWith("</signInfo>", (string)Ok(SESealOper.SESeal_GetUsbKeySESealXML(dev, Dll))["Data"], StringComparison.Ordinal);
        }

        // The template's seal with its extDatas replaced, made on the key and decoded as PdfSignImpl decodes a soft certificate's seal.
        static string SealXmlWithExtDatas(string extDatas)
        {
            string dev = Dev();
            MakeSeal(dev, out string xml);
            // Without RegexOptions.Singleline '.' stops at a newline, so an extDatas block
            // spanning lines would be left unchanged. The greedy match runs to the last closing
            // tag on the line.
            xml = System.Text.RegularExpressions.Regex.Replace(xml, "<extDatas>.*</extDatas>", "<extDatas>" + extDatas + "</extDatas>");
            string info = (string)Ok(SESealOper.SESeal_EncodeSESealInfo(dev, Dll, Con, xml))["Data"];
            return SESSeal.GetInstance(Convert.FromBase64String((string)Ok(SESealOper.SESeal_MakeSESeal(dev, Dll, Con, info))["Data"])).ToXMLString();
        }

        [Fact]
        public void SealWithEmptyExtDatasDecodesToXml()
        {
            Assert.Contains("<esID>3201000000001</esID>", SealXmlWithExtDatas(""));
        }

        [Fact]
        public void PhysicalSealInfoGivenAsBase64IsRead()
        {
            // The PhysicalSealInfo XML is UTF-16LE before Base64, and it must come back decoded in
            // the seal's XML.
            string phy = Convert.ToBase64String(Encoding.Unicode.GetBytes("<PhysicalSealInfo><enterprise>测试公司</enterprise></PhysicalSealInfo>"));
            Assert.Contains("<enterprise>测试公司</enterprise>", SealXmlWithExtDatas("<data>" + phy + "</data>"));
        }

        static byte[] Pdf()
        {
            var ms = new MemoryStream();
            var doc = new iTextSharp.text.Document();
            iTextSharp.text.pdf.PdfWriter.GetInstance(doc, ms);
            doc.Open();
            doc.Add(new iTextSharp.text.Paragraph("Contract"));
            doc.Close();
            // doc.Close also closes the MemoryStream, but ToArray still returns its bytes after
            // that.
            return ms.ToArray();
        }

        // The key's seal as XML, as PdfSignImpl hands a soft certificate's seal on.
        static string KeySealXml(string dev)
        {
            return SESSeal.GetInstance(Convert.FromBase64String(MakeSeal(dev, out _))).ToXMLString();
        }

        // PdfSignImpl's first signing step (PDFSignLibImpl) with the Signature XML it hands on; 1009 is a refused seal.
        static int Stamp(string sealXml, string certB64)
        {
            var lib = new PdfSignLib.PDFSignLibImpl();
            Assert.Equal(0, lib.SetReaderByte(Pdf()));
            // A positive result is an error from reading the Signature XML and is returned as is.
            // Otherwise CreateSignStamper's result is returned.
            int rs = lib.SetSignatureInfo("<Signature><signType>1</signType><algType>2</algType><sid>1</sid><posPage>1</posPage><posType>1</posType><posX>100</posX>"
                + "<posY>100</posY><certB64>" + certB64 + "</certB64><sealData>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(sealXml)) + "</sealData></Signature>");
            return rs > 0 ? rs : lib.CreateSignStamper();
        }

        [Fact]
        public void SealWithoutEsIDStamps()
        {
            string dev = Dev(), xml = KeySealXml(dev), cert;
            using (var key = new Ukey(dev, Dll)) cert = Convert.ToBase64String(key.ReadCertificate(Con).RawData);
            Assert.Equal(0, Stamp(xml.Replace("<esID>3201000000001</esID>", ""), cert));
        }

        [Fact]
        public void StampWithAnUnreadableCertificateGoesOn()
        {
            // "AAAA" is valid Base64 but not a certificate.
            Assert.Equal(0, Stamp(KeySealXml(Dev()), "AAAA"));
        }

        [Fact]
        public void SealWithAnUnreadableDateIsRefused()
        {
            // Uses the same unreadable certificate that stamps with 0 above, so the 1009 comes
            // from the date alone.
            Assert.Equal(1009, Stamp(System.Text.RegularExpressions.Regex.Replace(KeySealXml(Dev()), "<validEnd>[^<]*</validEnd>", "<validEnd>next year</validEnd>"), "AAAA"));
        }

        [Fact]
        public void MergeInfoWithFractionalCoordinatesLoads()
        {
            var sig = new Signature();
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml("<signature><rect><x>150.5</x><y>200.25</y></rect></signature>");
            Assert.Equal(0, sig.LoadMergeByXML(doc.DocumentElement));
        }

        [Fact]
        public void MergeHashIsSha1OfTheRange()
        {
            var sig = new Signature();
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml("<signature><rect><x>150</x><y>200</y></rect></signature>");
            Assert.Equal(0, sig.LoadMergeByXML(doc.DocumentElement));
            byte[] pdf = Pdf();
            var stp = iTextSharp.text.pdf.PdfStamper.CreateSignature(new iTextSharp.text.pdf.PdfReader(pdf), new MemoryStream(), '\0', null, true);
            // The expected hash covers the original PDF without its last 9 bytes: a 1000-byte file
            // hashes bytes 0 to 990.
            byte[] range = new byte[pdf.Length - 9];
            Array.Copy(pdf, range, range.Length);
            Assert.Equal(Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(range)), sig.GetHashFromMergeInfo(stp.SignatureAppearance, stp, 0));
        }
    }
}
