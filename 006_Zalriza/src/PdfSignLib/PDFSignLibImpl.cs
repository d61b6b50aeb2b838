using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.util;
using System.Xml;
using Zalriza.Common;
using Zalriza.SESeal;
using Zalriza.SESeal.SESeal;
using ZXing;
using ZXing.QrCode;

namespace PdfSignLib
{
    /// <summary>
    /// PDF签章库：打开文件 → 设置签章信息 → 创建签章域（预留 /Contents）→ 取待签字节 →
    /// 生成 PKCS#7（SM2/SM3 或 RSA/SHA-1）→ [时间戳] → 写入签名值 → 取签章后的文件。
    /// 另有按文件路径的签章查询、删除、关键字定位、二维码等。
    /// </summary>
    public class PDFSignLibImpl : PDFSignLibInterface
    {
        /// <summary>
        /// Keep this in step with the placeholder at PreClose and with the size check in
        /// AddSignData. 16384 bytes are written as 32768 hex digits plus the two angle brackets,
        /// which gives 32770.
        /// </summary>
        private const int CONTENTS_SIZE = 16384;    // 预留签名值字节数
        private const float QRCODE_SIZE = 80;       // 二维码边长（点）

        /// <summary>
        /// This password is shared by every path-based method below. An empty string is stored as
        /// null, meaning no password.
        /// </summary>
        private byte[] password;
        private PdfReader reader;
        private Signature signature;
        private PdfStamper stamper;
        private PdfSignatureAppearance sap;
        private MemoryStream outStream;
        private byte[] fileByte;                    // 待签字节（ByteRange 覆盖的内容）
        /// <summary>
        /// This is set only by AddSignData after a successful Close.
        /// </summary>
        private byte[] outputByte;

        public void SetPdfPassword(string password)
        {
            this.password = string.IsNullOrEmpty(password) ? null : Encoding.UTF8.GetBytes(password);
        }

        /// <summary>
        /// Returns 1001 when the file is missing. Otherwise it returns the codes of SetReaderByte.
        /// </summary>
        public int SetReader(string filePath, string password)
        {
            SetPdfPassword(password);
            if (!File.Exists(filePath))
                return 1001;
            return SetReaderByte(File.ReadAllBytes(filePath));
        }

        public int SetReaderByte(byte[] fileByte)
        {
            // Dispose runs first, so any earlier reader, stamper or output of this instance is
            // dropped before the new document is opened.
            Dispose();
            try
            {
                // A wrong password gives 1003 and any other parse failure gives 1002.
                reader = new PdfReader(fileByte, password);
            }
            catch (BadPasswordException)
            {
                return 1003;
            }
            catch (Exception exp)
            {
                MyLog.WritLog("SetReaderByte:" + exp.Message);
                return 1002;
            }
            return 0;
        }

        public int SetSignatureInfo(string signatureXml)
        {
            signature = new Signature();
            // A positive result from LoadByXML means failure. Clearing signature makes
            // CreateSignStamper return 1010 until valid XML is loaded.
            if (signature.LoadByXML(signatureXml) > 0)
            {
                signature = null;
                return 1009;
            }
            return 0;
        }

        /// <summary>
        /// Preconditions are that SetReader and SetSignatureInfo have both succeeded. Returns 1002
        /// with no reader, 1010 with no signature, 1020 + rs when the Signature fails, and 1020 on
        /// an exception.
        /// </summary>
        public int CreateSignStamper()
        {
            if (reader == null)
                return 1002;
            if (signature == null)
                return 1010;
            try
            {
                outStream = new MemoryStream();
                // 增量保存，已有签章不受影响
                stamper = PdfStamper.CreateSignature(reader, outStream, '\0', null, true);
                sap = stamper.SignatureAppearance;
                if (!string.IsNullOrEmpty(signature.SignDate))
                    sap.SignDate = DateTime.Parse(signature.SignDate);
                // 签章域名取签章号（Signature 在其后加 "_SM2"）
                sap.SetVisibleSignature(new iTextSharp.text.Rectangle(0, 0), 1, signature.Sid);
                int rs = signature.CreateSignStamper(sap, stamper);
                // Codes from signature.CreateSignStamper are offset, so for example rs 3 is
                // returned as 1023.
                if (rs > 0)
                    return 1020 + rs;

                NullValueDictionary<PdfName, int> exc = new NullValueDictionary<PdfName, int>();
                exc[PdfName.Contents] = CONTENTS_SIZE * 2 + 2;
                // After PreClose everything except /Contents is fixed. The signature appearance
                // must not be changed between here and AddSignData.
                sap.PreClose(exc);
                // The caller hashes these bytes. The hash is only valid for the AddSignData call
                // on this same instance, before any Dispose or SetReader.
                fileByte = ReadAll(sap.RangeStream);
            }
            catch (Exception exp)
            {
                MyLog.WritLog("CreateSignStamper:" + exp.Message);
                return 1020;
            }
            return 0;
        }

        public string GetFileContent()
        {
            return fileByte == null ? null : Convert.ToBase64String(fileByte);
        }

        public byte[] GetFileByte()
        {
            return fileByte;
        }

        /// <summary>
        /// 签名属性（DER 编码的 SET）：contentType、signingTime、messageDigest，签名设备对其签名。
        /// </summary>
        public bool GetAuthenicatedAttribute(byte[] cert, byte[] hash, DateTime signDate, out byte[] derAttrs)
        {
            derAttrs = null;
            try
            {
                // Ticks are truncated to whole seconds, for example 10:00:05.750 becomes 10:00:05.
                // The device signs this DER SET and PdfGenSig rebuilds it, so both calls must
                // receive the same signDate and hash or the signature will not verify.
                DateTime time = signDate.AddTicks(-(signDate.Ticks % TimeSpan.TicksPerSecond));
                derAttrs = new DerSet(
                    new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                    new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(time.ToUniversalTime()))),
                    new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(hash)))
                ).GetEncoded(Asn1Encodable.Der);
            }
            catch (Exception exp)
            {
                MyLog.WritLog("GetAuthenicatedAttribute:" + exp.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 由证书、对签名属性的签名值和原文摘要生成 PKCS#7 SignedData（不含原文）。
        /// SM2 证书用 SM3/sm2sign_with_sm3，RSA 证书用 SHA-1/rsaEncryption。
        /// </summary>
        public int PdfGenSig(byte[] cert, byte[] signValue, byte[] hash, DateTime signDate, out byte[] pkcs7)
        {
            pkcs7 = null;
            byte[] attrs;
            if (!GetAuthenicatedAttribute(cert, hash, signDate, out attrs))
                return 1030;
            try
            {
                X509CertificateStructure c = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(cert));
                // Any key algorithm other than rsaEncryption takes the SM2/SM3 branch.
                bool sm2 = !c.SubjectPublicKeyInfo.Algorithm.Algorithm.Equals(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption);
                AlgorithmIdentifier digAlg = sm2 ? new AlgorithmIdentifier(GMObjectIdentifiers.sm3)
                    : new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance);
                AlgorithmIdentifier sigAlg = sm2 ? new AlgorithmIdentifier(GMObjectIdentifiers.sm2sign_with_sm3)
                    : new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);
                // signValue must be the device's signature over exactly the DER SET built by
                // GetAuthenicatedAttribute.
                SignerInfo si = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(c.Issuer, c.SerialNumber)),
                    digAlg, Asn1Set.GetInstance(attrs), sigAlg, new DerOctetString(signValue), null);
                // The encapsulated content is empty, so the signature is detached and a verifier
                // supplies the ByteRange bytes itself.
                SignedData sd = new SignedData(new DerSet(digAlg), new ContentInfo(CmsObjectIdentifiers.Data, null),
                    new DerSet(c), null, new DerSet(si));
                pkcs7 = new ContentInfo(CmsObjectIdentifiers.SignedData, sd).GetEncoded(Asn1Encodable.Der);
            }
            catch (Exception exp)
            {
                MyLog.WritLog("PdfGenSig:" + exp.Message);
                return 1030;
            }
            return 0;
        }

        /// <summary>
        /// RFC 3161：对签名值的摘要申请时间戳，令牌作为非签名属性加入，返回新的 PKCS#7（Base64），失败返回 null。
        /// </summary>
        public string AddTimestamp(string signResultB64, string tsaUrl)
        {
            try
            {
                CmsSignedData sd = new CmsSignedData(Convert.FromBase64String(signResultB64));
                List<SignerInformation> signers = new List<SignerInformation>();
                foreach (SignerInformation si in sd.GetSignerInfos().GetSigners())
                {
                    // The imprint is the digest of the signature value, made with the signer's own
                    // digest algorithm, either SM3 or SHA-1.
                    byte[] imprint = DigestUtilities.CalculateDigest(si.DigestAlgOid, si.GetSignature());
                    TimeStampRequestGenerator gen = new TimeStampRequestGenerator();
                    gen.SetCertReq(true);
                    // The tick count serves as the nonce. Validate then rejects a response whose
                    // nonce or imprint does not match the request.
                    TimeStampRequest req = gen.Generate(si.DigestAlgOid, imprint, Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.Now.Ticks));

                    // One HTTP round trip is made per signer.
                    HttpWebRequest http = (HttpWebRequest)WebRequest.Create(tsaUrl);
                    http.Method = "POST";
                    http.ContentType = "application/timestamp-query";
                    byte[] body = req.GetEncoded();
                    using (Stream s = http.GetRequestStream())
                        s.Write(body, 0, body.Length);
                    TimeStampResponse resp;
                    using (WebResponse wr = http.GetResponse())
                        resp = new TimeStampResponse(ReadAll(wr.GetResponseStream()));
                    resp.Validate(req);
                    // A missing token for any one signer discards the whole result.
                    if (resp.TimeStampToken == null)
                        return null;

                    Org.BouncyCastle.Asn1.Cms.Attribute tst = new Org.BouncyCastle.Asn1.Cms.Attribute(
                        Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                        new DerSet(Asn1Object.FromByteArray(resp.TimeStampToken.GetEncoded())));
                    // This replaces any existing unsigned attributes with just the timestamp
                    // token.
                    signers.Add(SignerInformation.ReplaceUnsignedAttributes(si,
                        new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector(tst))));
                }
                sd = CmsSignedData.ReplaceSigners(sd, new SignerInformationStore(signers));
                return Convert.ToBase64String(sd.GetEncoded(Asn1Encodable.Der));
            }
            catch (Exception exp)
            {
                MyLog.WritLog("AddTimestamp:" + exp.Message);
                return null;
            }
        }

        public int AddSignData(string signResultB64, string hashB64)
        {
            if (sap == null)
                return 1010;
            try
            {
                byte[] p7 = Convert.FromBase64String(signResultB64);
                // A timestamped PKCS#7 is larger and must still fit in the 16384 reserved bytes.
                if (p7.Length > CONTENTS_SIZE)
                    return 1030;
                byte[] contents = new byte[CONTENTS_SIZE];
                // The trailing zero padding makes the hex string fill the placeholder exactly.
                // VerifySignature reads only the first ASN.1 object, so the zeros are ignored.
                Array.Copy(p7, contents, p7.Length);
                PdfDictionary dic = new PdfDictionary();
                dic.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
                // Close writes the signature value into the reserved gap. outStream then holds the
                // complete incrementally saved file.
                sap.Close(dic);
                outputByte = outStream.ToArray();
            }
            catch (Exception exp)
            {
                MyLog.WritLog("AddSignData:" + exp.Message);
                return 1030;
            }
            return 0;
        }

        public string GetSignDate()
        {
            // The date is in local time of the appearance, formatted with seconds only.
            return sap == null ? null : sap.SignDate.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public byte[] GetOutputByte()
        {
            return outputByte;
        }

        public string GetOutputB64()
        {
            return outputByte == null ? null : Convert.ToBase64String(outputByte);
        }

        /// <summary>
        /// The reader is closed, but the stamper is only released and not closed. Call SetReader
        /// before reusing the instance.
        /// </summary>
        public void Dispose()
        {
            if (reader != null)
                reader.Close();
            reader = null;
            stamper = null;
            sap = null;
            outStream = null;
            fileByte = null;
            outputByte = null;
        }

        /// <summary>
        /// 关键字位置：每处 "页码,x,y"（关键字文字的中点与底线），以 '|' 分隔。
        /// </summary>
        public string SearchKeyword(string filePath, string keyword)
        {
            List<string> found = new List<string>();
            try
            {
                // An empty string is returned both for no match and for a failure. Matches are
                // listed in page order.
                PdfReader r = new PdfReader(filePath, password);
                PdfReaderContentParser parser = new PdfReaderContentParser(r);
                for (int page = 1; page <= r.NumberOfPages; page++)
                {
                    KeyWordPositionListener listener = new KeyWordPositionListener();
                    listener.setKeyword(keyword);
                    listener.setPageNumber(page);
                    listener.setCurPageSize(r.GetPageSize(page));
                    parser.ProcessContent(page, listener);
                    foreach (MatchItem item in KeyWordPositionListener.findKeywordItems(listener, keyword))
                        found.Add(item.getPageNum() + "," + (item.getX() + item.getRectWidth() / 2) + "," + item.getY());
                }
                r.Close();
            }
            catch (Exception exp)
            {
                MyLog.WritLog("SearchKeyword:" + exp.Message);
            }
            return string.Join("|", found.ToArray());
        }

        /// <summary>
        /// 文字生成印章样式的图片（透明底红字，居中），返回 PNG 的 Base64。fontType 为字形（0 常规，1 粗体）。
        /// </summary>
        public string GenerateImage(string text, int fontType, float fontSize, string fontName, float width, float height)
        {
            try
            {
                // Width and height are truncated to int. A zero or negative size throws and the
                // method returns null.
                using (Bitmap bmp = new Bitmap((int)width, (int)height))
                using (Graphics g = Graphics.FromImage(bmp))
                using (Font font = new Font(string.IsNullOrEmpty(fontName) ? FontFamily.GenericSansSerif.Name : fontName,
                    fontSize, (FontStyle)fontType, GraphicsUnit.Pixel))
                using (MemoryStream ms = new MemoryStream())
                {
                    g.Clear(Color.Transparent);
                    StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(text, font, Brushes.Red, new RectangleF(0, 0, width, height), sf);
                    bmp.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception exp)
            {
                MyLog.WritLog("GenerateImage:" + exp.Message);
                return null;
            }
        }

        /// <summary>
        /// 文件中全部签章：各签章信息（Signature XML），verifyStatus 为签名值对 ByteRange 内容的验证结果，并带 xrefId。
        /// </summary>
        public string GetAllSignature(string filePath)
        {
            // On an error, the signatures gathered so far are still closed with </signatures>, so
            // the result is always well-formed.
            StringBuilder buf = new StringBuilder("<signatures>");
            try
            {
                byte[] file = File.ReadAllBytes(filePath);
                PdfReader r = new PdfReader(file, password);
                foreach (KeyValuePair<int, PdfDictionary> sig in GetSignatures(r))
                {
                    XmlDocument doc = GetSignXml(sig.Value);
                    XmlElement status = XmlUtil.GetElement(doc.DocumentElement, "verifyStatus");
                    if (status == null)
                        status = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("verifyStatus"));
                    // Any verifyStatus already present in the stored XML is overwritten with the
                    // freshly computed result.
                    status.InnerText = VerifySignature(file, sig.Value).ToString();
                    doc.DocumentElement.AppendChild(doc.CreateElement("xrefId")).InnerText = sig.Key.ToString();
                    buf.Append(doc.DocumentElement.OuterXml);
                }
                r.Close();
            }
            catch (Exception exp)
            {
                MyLog.WritLog("GetAllSignature:" + exp.Message);
            }
            return buf.Append("</signatures>").ToString();
        }

        /// <summary>
        /// 交给 LibreOffice（无界面）转换；未安装或转换失败返回 1。
        /// </summary>
        public int ConvertWordToPdf(string srcFilePath, string dstFilePath)
        {
            try
            {
                // Each call gets its own temporary directory, so concurrent conversions cannot
                // pick up each other's output.
                string outDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(outDir);
                ProcessStartInfo psi = new ProcessStartInfo("soffice",
                    "--headless --convert-to pdf --outdir \"" + outDir + "\" \"" + srcFilePath + "\"");
                psi.UseShellExecute = false;
                using (Process p = Process.Start(psi))
                    p.WaitForExit(120000);
                // LibreOffice names its output after the source base name, so a.docx becomes
                // a.pdf.
                string pdf = Path.Combine(outDir, Path.GetFileNameWithoutExtension(srcFilePath) + ".pdf");
                if (!File.Exists(pdf))
                    return 1;
                File.Copy(pdf, dstFilePath, true);
                Directory.Delete(outDir, true);
            }
            catch (Exception exp)
            {
                MyLog.WritLog("ConvertWordToPdf:" + exp.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// 在 page 页 (posX,posY)（左下角）增量加入二维码，返回新文件的 Base64，失败返回 null。
        /// </summary>
        public string AddQRCode(string filePath, string text, int page, float posX, float posY, int xrefId)
        {
            try
            {
                Dictionary<EncodeHintType, object> hints = new Dictionary<EncodeHintType, object>();
                hints[EncodeHintType.CHARACTER_SET] = "UTF-8";
                hints[EncodeHintType.MARGIN] = 0;
                // A zero size with MARGIN 0 gives one matrix cell per module. A 25-module code
                // gives cells of 80 / 25 = 3.2 points.
                ZXing.Common.BitMatrix matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0, hints);
                float cell = QRCODE_SIZE / matrix.Width;

                PdfReader r = new PdfReader(filePath, password);
                MemoryStream ms = new MemoryStream();
                PdfStamper stp = new PdfStamper(r, ms, '\0', true);
                PdfContentByte cb = stp.GetOverContent(page);
                cb.SetRgbColorFill(0, 0, 0);
                for (int y = 0; y < matrix.Height; y++)
                    for (int x = 0; x < matrix.Width; x++)
                        if (matrix[x, y])
                            cb.Rectangle(posX + x * cell, posY + (matrix.Height - 1 - y) * cell, cell, cell);
                // A single fill paints all the queued module rectangles at once.
                cb.Fill();
                stp.Close();
                r.Close();
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception exp)
            {
                MyLog.WritLog("AddQRCode:" + exp.Message);
                return null;
            }
        }

        public int IsSignature(string filePath, int xrefId)
        {
            try
            {
                PdfReader r = new PdfReader(filePath, password);
                bool found = GetSignatures(r).ContainsKey(xrefId);
                r.Close();
                // Returns 0 when the signature is present, 1 when it is absent, and 1002 on an
                // error.
                return found ? 0 : 1;
            }
            catch (Exception exp)
            {
                MyLog.WritLog("IsSignature:" + exp.Message);
                return 1002;
            }
        }

        /// <summary>
        /// 签章信息：&lt;signInfo&gt;&lt;signId/&gt;&lt;certsn/&gt;&lt;signDate/&gt;&lt;signServerDate/&gt;&lt;pageno/&gt;&lt;/signInfo&gt;
        /// </summary>
        public string GetSignatureInfo(string filePath, int xrefId)
        {
            try
            {
                PdfReader r = new PdfReader(filePath, password);
                PdfDictionary sig;
                GetSignatures(r).TryGetValue(xrefId, out sig);
                r.Close();
                if (sig == null)
                    return null;
                XmlElement e = GetSignXml(sig).DocumentElement;
                XmlDocument doc = new XmlDocument();
                XmlElement info = (XmlElement)doc.AppendChild(doc.CreateElement("signInfo"));
                // Each pair maps an output element name to its element name in the stored
                // Signature XML.
                string[,] map = { { "signId", "sid" }, { "certsn", "certSN" }, { "signDate", "signDate" },
                    { "signServerDate", "signServerDate" }, { "pageno", "posPage" } };
                for (int i = 0; i < map.GetLength(0); i++)
                    info.AppendChild(doc.CreateElement(map[i, 0])).InnerText = XmlUtil.GetElementText(e, map[i, 1]);
                return doc.OuterXml;
            }
            catch (Exception exp)
            {
                MyLog.WritLog("GetSignatureInfo:" + exp.Message);
                return null;
            }
        }

        /// <summary>
        /// 删除签章（只能由签章证书本人删除）：增量去掉签章域后写回文件。
        /// </summary>
        public int DeleteSignature(string filePath, int xrefId, string certB64)
        {
            try
            {
                PdfReader r = new PdfReader(filePath, password);
                string name = null;
                // Fields whose /V is not an indirect reference have xref 0. If several names
                // match, the last one wins.
                foreach (string n in r.AcroFields.GetSignatureNames())
                    if (GetXref(r.AcroFields, n) == xrefId)
                        name = n;
                if (name == null)
                    return 1;
                string signCert = XmlUtil.GetElementText(GetSignXml(r.AcroFields.GetSignatureDictionary(name)).DocumentElement, "certB64");
                // The Base64 strings are compared exactly, so the same certificate with different
                // line breaks is rejected with 1021.
                if (signCert != certB64)
                    return 1021;
                MemoryStream ms = new MemoryStream();
                PdfStamper stp = new PdfStamper(r, ms, '\0', true);
                stp.AcroFields.RemoveField(name);
                stp.Writer.SigFlags = 3;            // 使表单字典随增量一并写出（其余签章仍在）
                stp.Close();
                r.Close();
                // The original file is replaced only after the stamper has closed without error.
                File.WriteAllBytes(filePath, ms.ToArray());
            }
            catch (Exception exp)
            {
                MyLog.WritLog("DeleteSignature:" + exp.Message);
                return 1020;
            }
            return 0;
        }

        public long GetLastSignatureXrefId(string filePath)
        {
            long xref = 0;
            try
            {
                PdfReader r = new PdfReader(filePath, password);
                // Takes the key added last by GetSignatures. Returns 0 when there are no
                // signatures or on an error.
                foreach (int key in GetSignatures(r).Keys)
                    xref = key;
                r.Close();
            }
            catch (Exception exp)
            {
                MyLog.WritLog("GetLastSignatureXrefId:" + exp.Message);
            }
            return xref;
        }

        public string GetAllSignId(string filePath)
        {
            List<string> ids = new List<string>();
            try
            {
                PdfReader r = new PdfReader(filePath, password);
                foreach (PdfDictionary sig in GetSignatures(r).Values)
                {
                    string sid = XmlUtil.GetElementText(GetSignXml(sig).DocumentElement, "sid");
                    if (!string.IsNullOrEmpty(sid))
                        ids.Add(sid);
                }
                r.Close();
            }
            catch (Exception exp)
            {
                MyLog.WritLog("GetAllSignId:" + exp.Message);
            }
            return string.Join(",", ids.ToArray());
        }

        /// <summary>
        /// 签章字典（/V）按签署先后，键为其对象号。
        /// </summary>
        private static Dictionary<int, PdfDictionary> GetSignatures(PdfReader r)
        {
            Dictionary<int, PdfDictionary> sigs = new Dictionary<int, PdfDictionary>();
            AcroFields af = r.AcroFields;
            foreach (string name in af.GetSignatureNames())
                sigs[GetXref(af, name)] = af.GetSignatureDictionary(name);
            return sigs;
        }

        private static int GetXref(AcroFields af, string name)
        {
            PdfIndirectReference v = af.GetFieldItem(name).GetValue(0).Get(PdfName.V) as PdfIndirectReference;
            // Returns 0 when /V is absent or is a direct object.
            return v == null ? 0 : v.Number;
        }

        /// <summary>
        /// 签章时写入 /ContactInfo 的签章信息（Base64 的 Signature XML）。
        /// </summary>
        private static XmlDocument GetSignXml(PdfDictionary sig)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                PdfString contact = sig.GetAsString(PdfName.Contactinfo);
                // /ContactInfo holds Base64 of UTF-8 XML. Any failure falls back to an empty
                // <Signature/>, so callers always get a root element.
                doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(contact.ToUnicodeString())));
            }
            catch (Exception)
            {
                doc.LoadXml("<Signature/>");
            }
            return doc;
        }

        /// <summary>
        /// 用签名者证书验证 /Contents 中的 PKCS#7 是否是 /ByteRange 所覆盖内容的签名。
        /// </summary>
        private static bool VerifySignature(byte[] file, PdfDictionary sig)
        {
            try
            {
                PdfArray range = sig.GetAsArray(PdfName.Byterange);
                MemoryStream content = new MemoryStream();
                // /ByteRange holds offset and length pairs, usually two pieces that surround
                // /Contents, such as [0 a b c].
                for (int i = 0; i + 1 < range.Size; i += 2)
                    content.Write(file, range.GetAsNumber(i).IntValue, range.GetAsNumber(i + 1).IntValue);
                Asn1Object p7 = new Asn1InputStream(sig.GetAsString(PdfName.Contents).GetOriginalBytes()).ReadObject();
                CmsSignedData sd = new CmsSignedData(new CmsProcessableByteArray(content.ToArray()), ContentInfo.GetInstance(p7));
                int verified = 0;
                foreach (SignerInformation si in sd.GetSignerInfos().GetSigners())
                    foreach (Org.BouncyCastle.X509.X509Certificate cert in sd.GetCertificates().EnumerateMatches(si.SignerID))
                        if (!si.Verify(cert))
                            return false;
                        else
                            verified++;
                // Any failing signer returns false at once. A signature with no certificate
                // matching a signer also counts as unverified.
                return verified > 0;
            }
            catch (Exception exp)
            {
                MyLog.WritLog("VerifySignature:" + exp.Message);
                return false;
            }
        }

        private static byte[] ReadAll(Stream s)
        {
            // 签章库的 RangeStream 读完时返回 -1
            MemoryStream ms = new MemoryStream();
            byte[] buf = new byte[8192];
            int n;
            // The condition "> 0" stops the loop on both 0 and -1.
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                ms.Write(buf, 0, n);
            return ms.ToArray();
        }
    }
}
