using iTextSharp.text.pdf.security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using PdfSignLib.server;
using PdfSignLib.server.config;
using PdfSignLib.server.util;
using PdfSignLib.pdfsign.config;
using PdfSignLib.pdfsign.error;
using PdfSignLib.pdfsign.param;
using PdfSignLib.pdfsign.template;
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Zalriza.Common;
using Zalriza.Common.WinOper;
using Zalriza.License;
using Zalriza.SESeal;
using Zalriza.SESeal.asn1;
using Zalriza.Ga3ESeal;

namespace PdfSignLib
{
    [ComSourceInterfaces(typeof(PdfSignEvent))]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("76991D58-9934-47FE-9BE1-1FD46E1A8A6B")]
    public class PdfSignImpl : PdfSignInterface
    {
        /// <summary>
        /// Prefix for failures from the string-returning methods CloudSign, CloudApprove and
        /// DoUsbKeySign, followed by a code, for example "ERROR:5146". On success those methods
        /// return a Sid or base64 output instead, so callers tell the two apart by this prefix.
        /// </summary>
        private const String ERROR_FLAG = "ERROR:";             //返回签章函数错误标志
        
        /// <summary>
        /// Filled only by SetAppAccount. When a request has IsNetSign set, both this field and
        /// esignPwd must be non-blank, or the signing methods stop before opening the PDF. Both
        /// values are also handed to every CloudServer built here.
        /// </summary>
        private String esignAccount = null;                     //云服务帐号
        private String esignPwd = null;                         //云服务密码
        /// <summary>
        /// Stored by SetSignProject, which rejects null or empty values with 5100.
        /// </summary>
        private String projectFlag = null;

        /// <summary>
        /// Set through SetTimestamp. When StringUtil.IsNull reports it non-empty, each signing path
        /// sends the finished SignResult through signImpl.AddTimestamp and replaces SignResult with
        /// the reply. An empty reply aborts the signing with code 5149, or 5174 in KeywordSign.
        /// </summary>
        private String timestampURI = null;                     //时间戳地址
        private String signInfoURI = null;                      //签章后，发布签章记录URI

        /// <summary>
        /// Last-error pair written by the private helpers (DoSign, DoSignFile, DoSignByte,
        /// CloudKeywordSign, KeywordSign) just before they return null. Nothing here resets them on
        /// success, so they hold the most recent failure and not necessarily one from the current
        /// call.
        /// </summary>
        private int errorNum = 0;
        private String errorMsg = "";

        /// <summary>
        /// Progress text overwritten at each signing step, for example "开始签署文件..." before the
        /// signature is made. GetProgressTipInfo returns whatever was written last.
        /// </summary>
        private string infoTip = "";
        public string GetProgressTipInfo()
        {
            return infoTip;
        }

        /// <summary>
        /// One PDF engine instance shared by every method on this object. It holds the open
        /// document and stamper between SetReader, CreateSignStamper, AddSignData and
        /// GetOutputByte, so a signing sequence must finish before another call reopens a file on
        /// it. SetPdfPassword also leaves its password on this instance for later calls.
        /// </summary>
        private PDFSignLibInterface signImpl = new PDFSignLibImpl();

        /// <summary>
        /// Set by BeginSign and read by EndSign. It carries the ParamSign and SignInfo from the
        /// first phase of a two-phase signing to the second. EndSign refuses to run while this is
        /// null.
        /// </summary>
        private PdfSignLib.server.CloudServer m_cloudServer = null;

        /// <summary>
        /// Opens the PDF at fileName with an empty password, then runs the full server-side signing
        /// in DoSign. It returns the signed bytes, or null with errorNum and errorMsg set from the
        /// positive code that SetReader returned.
        /// </summary>
        private byte[] DoSignFile(CloudServer server,String fileName) {
            int rs;
            if ((rs = signImpl.SetReader(fileName, "")) > 0)  {
                errorNum = rs;
                errorMsg = "DoSignFile中,SetReader失败";
                return null;
            }

            return DoSign(server);
        }

        /// <summary>
        /// Same as DoSignFile, but loads the document from bytes already in memory.
        /// CloudKeywordSign uses this for the second and later keyword hits, so each new signature
        /// is stacked on the output of the one before.
        /// </summary>
        private byte[] DoSignByte(CloudServer server, byte[] fileByte)
        {
            int rs;
            if ((rs = signImpl.SetReaderByte(fileByte)) > 0)
            {
                errorNum = rs;
                errorMsg = "DoSignByte中,SetReaderByte失败";
                return null;
            }

            return DoSign(server);
        }

        /// <summary>
        /// Server-side signing of the currently open document. It sets the stamp XML, builds the
        /// stamper and, for non-SM3 configurations, computes a SHA-1 digest. It then asks
        /// CloudServer.SignFromServer for the signature, optionally timestamps it, embeds it, and
        /// reports the embedded sign date back with UpdateSignToServer. Any step returning a
        /// positive code stops the sequence, records the code in errorNum, and makes the method
        /// return null.
        /// </summary>
        private byte[] DoSign(CloudServer server)
        {
            int rs;
            if ((rs = signImpl.SetSignatureInfo(server.SignInfo.ToSignXMLString())) > 0)
            {
                errorNum = rs;
                errorMsg = "DoSign中,SetSignatureInfo失败";
                return null;
            }

            if ((rs = signImpl.CreateSignStamper()) > 0)
            {
                errorNum = rs;
                errorMsg = "DoSign中,CreateSignStamper失败";
                return null;
            }

            // GetFileContent returns the prepared bytes as base64 text, so they are decoded before
            // hashing. In the SM3_SM2 configuration the content is not hashed here, and HashB64
            // keeps whatever the SignInfo already held.
            String hashContent = signImpl.GetFileContent();

            // Only non-SM3_SM2 configurations hash the content here. The result goes into
            // SignInfo.HashB64, where SignFromServer and AddSignData both read it.
            if (SystemConfig.SYSTEM_SIGN_ALGORITHM != SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
            {
                byte[] sourceByte = System.Convert.FromBase64String(hashContent);
                HashAlgorithm sha1 = new SHA1CryptoServiceProvider();     // 机密服务提供程序(CSP)
                // TransformBlock over the whole buffer, followed by a zero-length
                // TransformFinalBlock, yields the same digest as a single ComputeHash call.
                // sha1.Hash is only valid after the final block.
                sha1.TransformBlock(sourceByte, 0, sourceByte.Length, sourceByte, 0);
                sha1.TransformFinalBlock(sourceByte, 0, 0);
                String fileHash = System.Convert.ToBase64String(sha1.Hash);
                server.SignInfo.HashB64 = fileHash;
            }

            // The server signs using the hash and the stamp data already placed in SignInfo. This
            // is why HashB64 has to be set before this call.
            if ((rs = server.SignFromServer()) > 0)
            {
                errorNum = rs;
                errorMsg = "DoSign中,SignFromServer失败";
                return null;
            }

            if (!StringUtil.IsNull(timestampURI))
            {
                // The timestamp wraps the existing signature. SignResult is replaced only after a
                // non-empty reply, so a failed timestamp leaves the previous value in place even
                // though the method still returns null.
                string newSignResult = signImpl.AddTimestamp(server.SignInfo.SignResult, timestampURI);
                if (StringUtil.IsNull(newSignResult))
                {
                    errorNum = 5149;
                    errorMsg = "DoSign中,AddTimestamp失败";
                    return null;
                }
                server.SignInfo.SignResult = newSignResult;
            }

            // Embeds the signature into the stamper's reserved signature space, paired with the
            // same hash that was signed.
            if ((rs = signImpl.AddSignData(server.SignInfo.SignResult, server.SignInfo.HashB64)) > 0) {
                errorNum = rs;
                errorMsg = "DoSign中,AddSignData失败";
                return null;
            }

            // The sign date is read back from signImpl after embedding, so the record sent by
            // UpdateSignToServer carries the date that ended up in the file.
            server.SignInfo.SignDate = signImpl.GetSignDate();
            if ((rs = server.UpdateSignToServer()) > 0) {
                errorNum = rs;
                errorMsg = "DoSign中,UpdateSignToServer失败";
                return null;
            }
            
            return signImpl.GetOutputByte();
        }
        
        /// <summary>
        /// Signs once at each occurrence of param.File.Keyword that SearchKeyword finds. Each
        /// occurrence uses that hit's page and coordinates shifted by the caller's PosX and PosY.
        /// It returns the bytes after the last signature, or null as soon as the search finds
        /// nothing or any single signing fails.
        /// </summary>
        private byte[] CloudKeywordSign(ParamSign param, CloudServer server)
        {
            String keywordIndex = SearchKeyword(param.File.FileName, param.File.Keyword);
            if (String.IsNullOrEmpty(keywordIndex)) {
                errorNum = 5145;
                errorMsg = "未找到关键字";
                return null;
            }

            // SearchKeyword returns hits separated by '|', each written as "page,x,y". For
            // example, "2,100.5,200|3,50,60" with PosX 10 and PosY -5 produces a stamp on page 2
            // at (110.5, 195) and then one on page 3 at (60, 55).
            String[] keyIndex = keywordIndex.Split('|');
            byte[] outByte = null;
            for (int i = 0; i < keyIndex.Length; i++) {
                String[] keyIndexItem = keyIndex[i].Split(',');
                // Entries with more than three comma-separated fields are skipped instead of
                // signed. Only entries with page, x and y supply all three positions read below.
                if (keyIndexItem == null || keyIndexItem.Length == 0 || keyIndexItem.Length > 3)
                    continue;

                // SignType 1 is set for each keyword hit before the position fields are
                // overwritten, so the SignInfo XML built inside DoSign describes this hit.
                server.SignInfo.SignType = 1;
                server.SignInfo.PosPage = keyIndexItem[0];
                server.SignInfo.PosX = (Convert.ToSingle(keyIndexItem[1]) + param.File.PosX);               
                server.SignInfo.PosY = (Convert.ToSingle(keyIndexItem[2]) + param.File.PosY);
                // The first hit reads the file from disk. Every later hit re-signs the byte array
                // returned by the previous hit, so the final output holds all the stamps.
                if (i == 0)
                {
                    outByte = DoSignFile(server, param.File.FileName);
                }
                else
                {
                    outByte = DoSignByte(server, outByte);
                }

                if (outByte == null) {
                    return null;
                }
            }
            return outByte;
        }

        /// <summary>
        /// Parses a DER SEQUENCE of exactly two INTEGERs, such as an (r, s) signature pair. It
        /// returns null when the count differs. It re-encodes the two values and compares the
        /// result with the input in constant time, so any encoding that DerEncode would not produce
        /// byte for byte, such as a long-form length or a padded integer, is rejected with null.
        /// </summary>
        private BigInteger[] DerDecode(
            byte[] encoding)
        {
            Asn1Sequence s = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(encoding));
            if (s.Count != 2)
                return null;
            else
            {
                BigInteger r = DerInteger.GetInstance(s[0]).Value;
                BigInteger s2 = DerInteger.GetInstance(s[1]).Value;

                byte[] check = DerEncode(r, s2);
                if (!Arrays.ConstantTimeAreEqual(check, encoding))
                    return null;

                return new BigInteger[] { r, s2 };
            }
           
        }

        /// <summary>
        /// Builds the DER SEQUENCE { INTEGER r, INTEGER s } that CMS-style SM2 signatures carry.
        /// The signing paths call it with the R and S halves cut out of a device's fixed-layout
        /// signature buffer.
        /// </summary>
        private byte[] DerEncode(
            BigInteger r,
            BigInteger s)
        {
            return new DerSequence(new Asn1Encodable[] { new DerInteger(r), new DerInteger(s) }).GetEncoded("DER");
        }

        /// <summary>
        /// Hashes sourceData with the digest named by alg, for example "SM3". When that digest is
        /// SM3, it first feeds a Z value derived from the certificate's EC public key and a fixed
        /// user ID. A parse failure, a non-EC key, or an unknown algorithm name is logged and gives
        /// null.
        /// </summary>
        public byte[] ComputeDigestHash(string alg, byte[] pubCert, byte[] sourceData)
        {
            try
            {
                X509CertificateParser x509Parser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate x509Cert = x509Parser.ReadCertificate(pubCert);
                // The cast throws InvalidCastException for a non-EC key, for example an RSA
                // certificate. The catch below turns that into a null result.
                var pubKey = (ECPublicKeyParameters)x509Cert.GetPublicKey();

                IDigest digest = Org.BouncyCastle.Security.DigestUtilities.GetDigest(alg);
                byte[] hash = new byte[digest.GetDigestSize()];
                // Only SM3 gets the Z prefix. Other digests hash sourceData alone, so the same
                // input gives different results depending on alg.
                if (digest is SM3Digest)
                {
                    byte[] z = SM3Digest.CreateZ(digest, pubKey, Org.BouncyCastle.Utilities.Strings.ToByteArray("1234567812345678"));
                    digest.BlockUpdate(z, 0, z.Length);
                }

                digest.BlockUpdate(sourceData, 0, sourceData.Length);
                digest.DoFinal(hash, 0);

                return hash;
            }
            catch (Exception ex)
            {
                MyLog.WritLog("ComputeDigestHash中，失败:" + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Asks a fresh PDFSignLibImpl for the DER authenticated attributes covering the
        /// certificate, the content hash and the signing time. These bytes are what the key then
        /// signs. Returns null when the helper reports failure.
        /// </summary>
        public byte[] GetSignAttrDer(byte[] rawData, byte[] hash, DateTime now)
        {
            PDFSignLibImpl sm2CAdESSignHelper = new PDFSignLibImpl();
            // This 200-byte array is never read: an out argument must be assigned by the callee,
            // so the helper's own array replaces it.
            byte[] newauthenicattr = new byte[200];
            if (sm2CAdESSignHelper.GetAuthenicatedAttribute(rawData, hash, now, out newauthenicattr))
            {
                return newauthenicattr;
            }

            return null;
        }

        /// <summary>
        /// USB-key signing of the document already opened on signImpl. It hashes the prepared
        /// content with SM3, has the key SM2-sign the authenticated attributes, wraps the result
        /// with PdfGenSig, optionally timestamps it, and embeds it. Returns the signed PDF as
        /// base64, or ERROR_FLAG followed by a code.
        /// </summary>
        private String DoUsbKeySign(CloudServer server)
        {
            int rs;
            if ((rs = signImpl.SetSignatureInfo(server.SignInfo.ToSignXMLString())) > 0)
            {
                return ERROR_FLAG + rs.ToString();
            }

            if ((rs = signImpl.CreateSignStamper()) > 0)
            {
                return ERROR_FLAG + rs.ToString();
            }
            
            // 签名phash=H(X’），将H(X')传给设备进行安全签名，以避免敏感数据在设备和计算机之间传输
            DateTime now = DateTime.Now;
            // The local time is stored as text here and parsed back with DateTime.Parse when the
            // signature container is built. The signed attributes and the container therefore
            // share the same second.
            server.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
            try
            {
                // The hash covers the exact bytes prepared by CreateSignStamper, so it has to be
                // computed after the stamper exists and before AddSignData changes the document.
                byte[] fileBuffer = System.Convert.FromBase64String(signImpl.GetFileContent());
                byte[] hash = DigestAlgorithms.Digest("SM3", fileBuffer);
                server.SignInfo.HashB64 = System.Convert.ToBase64String(hash);

                // The using block disposes the device handle on every exit from this block,
                // including the early return after a failed signature.
                using (Ukey dev = new Ukey(false))
                {
                    dev.setDllFile(PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE);
                    dev.Open();

                    String containerName = dev.ReadKeyContainerName();
                    // The attributes are built from the certificate held in
                    // Ukey._curX509Certificate2 after Open. They embed the SM3 hash and the same
                    // 'now' that went into SignDate.
                    byte[] newauthenicattr = GetSignAttrDer(Ukey._curX509Certificate2.RawData, hash, now);

                    // SignatureLength goes in as the buffer capacity of 200 and comes back as the
                    // number of bytes the device actually wrote. Only that many bytes are copied
                    // into derBuffer.
                    uint SignatureLength = 200;
                    byte[] SignatureValue = new byte[200];

                    int signRet = dev.SM2Signature(containerName.Trim('\0'), newauthenicattr, newauthenicattr.Length, SignatureValue, ref SignatureLength);
                    if (signRet != 0) return ERROR_FLAG + signRet.ToString();
                    byte[] derBuffer = new byte[SignatureLength];
                    int i = 0;
                    while (i < SignatureLength) { derBuffer[i] = SignatureValue[i]; i++; }

                    String R = "";
                    String S = "";
                    // R is taken from bytes 32–63 and S from bytes 96–127 of the device buffer, as
                    // 64 hex characters each. With a 128-byte result, byte 32 becomes the first
                    // two hex digits of R. The length checks drop any missing bytes, so a shorter
                    // buffer gives shorter hex strings.
                    for (int j = 0; j < 32; j++)
                    {
                        if (derBuffer.Length > 32 + j) R += derBuffer[32 + j].ToString("X2");
                        if (derBuffer.Length > 96 + j) S += derBuffer[96 + j].ToString("X2");
                    }

                    // The hex strings are read as unsigned base-16 values, so leading zero bytes
                    // vanish and DerEncode emits minimal INTEGERs.
                    byte[] derEncode = DerEncode(new BigInteger(R, 16), new BigInteger(S ,16));

                    server.SignInfo.SignedAttrB64 = System.Convert.ToBase64String(derEncode);
                }
            }
            catch (Ukey.ReadError kex)
            {
                MyLog.WritLog("DoUsbKeySign中，Ukey签署失败:" + kex.Message);
                return ERROR_FLAG + "读取证书异常";
            }


            // The signature container is built only when hash, certificate and signed value are
            // all present. Otherwise SignResult keeps whatever it held before, and that value is
            // what gets timestamped and embedded.
            if (server.SignInfo.HashB64 != null &&
                server.SignInfo.CertB64 != null && server.SignInfo.SignedAttrB64 != null) {

                byte[] base64_Cert = System.Convert.FromBase64String(server.SignInfo.CertB64);
                byte[] signed_attr = System.Convert.FromBase64String(server.SignInfo.SignedAttrB64);
                byte[] base64_Hash = System.Convert.FromBase64String(server.SignInfo.HashB64);
                DateTime signDate = DateTime.Parse(server.SignInfo.SignDate);

                // Like newauthenicattr, this 4000-byte array is replaced through the out
                // parameter, so its size does not limit the container that PdfGenSig returns.
                byte[] pkcs7_value = new byte[4000];
                signImpl.PdfGenSig(base64_Cert, signed_attr, base64_Hash, signDate, out pkcs7_value);

                server.SignInfo.SignResult = System.Convert.ToBase64String(pkcs7_value);
            }

            if (!StringUtil.IsNull(timestampURI))
            {
                string newSignResult = signImpl.AddTimestamp(server.SignInfo.SignResult, timestampURI);
                if (StringUtil.IsNull(newSignResult))
                {
                    return ERROR_FLAG + "5149";
                }
                server.SignInfo.SignResult = newSignResult;
            }

            if ((rs = signImpl.AddSignData(server.SignInfo.SignResult, server.SignInfo.HashB64)) > 0)
            {
                return ERROR_FLAG + rs.ToString();
            }

            // The date written into the file is read back after embedding. The string returned by
            // GetOutputB64 is the only output; nothing is written to disk here.
            server.SignInfo.SignDate = signImpl.GetSignDate();

            return signImpl.GetOutputB64();
        }

        /// <summary>
        /// Delegates straight to DoUsbKeySign. The PDF must already be open on signImpl, because
        /// nothing on this path opens a file.
        /// </summary>
        private String DoUsbKeySignFile(CloudServer server, String fileName)
        {
            return DoUsbKeySign(server);
        }

        /// <summary>
        /// 设置服务器参数
        /// </summary>
        /// <param name="configParams"></param>
        /// <returns></returns>
        public int SetSystemConfig(string configParams)
        {
            // An empty or null configuration returns -1 before any parsing. Afterwards, -2 means
            // the host and port were rejected and -3 means the XML or a number in it could not be
            // read.
            if (string.IsNullOrEmpty(configParams))
            {
                return -1;
            }
            XmlDocument xmlDoc1 = new XmlDocument();
            try
            {
                // The full configuration text is logged before parsing, so malformed input can
                // still be seen in the log.
                MyLog.writeZyLogFile("PdfSignImpl SetSystemConfig：" + configParams);

                xmlDoc1.LoadXml(configParams);
                XmlElement rootDoc = xmlDoc1.DocumentElement;

                //签章服务器类型：0->本地签章;1->电子签章服务器;2->云签章服务器;3->三所GA3服务;
                string signServerType = XmlUtil.GetElementText(rootDoc, "signServerType");
                // A missing element leaves SYSTEM_SERVER_TYPE unchanged, and a number outside 0–3
                // matches no case and also leaves it unchanged. A non-numeric value makes
                // Convert.ToInt32 throw, which the outer catch turns into -3.
                if (!string.IsNullOrEmpty(signServerType))
                {
                    switch (System.Convert.ToInt32(signServerType))
                    {
                        // This numbering differs from the one the signing methods use. Here 1
                        // selects ESign_Server and 2 selects ZYSign_Server, while SoftCertSign and
                        // UsbKeySign use 2 and 4 for those and 1 for Local_SoftCert_Server.
                        case 0:
                            PdfSignLib.pdfsign.config.SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.Local_Server;
                            break;
                        case 1:
                            PdfSignLib.pdfsign.config.SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ESign_Server;
                            break;
                        case 2:
                            PdfSignLib.pdfsign.config.SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ZYSign_Server;
                            break;
                        case 3:
                            PdfSignLib.pdfsign.config.SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.GA3ESeal_Server;
                            break;
                    }
                }

                //SKF的dll文件，可为null
                signServerType = XmlUtil.GetElementText(rootDoc, "skfDllFile");
                if (!string.IsNullOrEmpty(signServerType))
                {
                    PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE = signServerType;
                }

                //网络签章服务器地址
                string timeServerUrl = XmlUtil.GetElementText(rootDoc, "timeServerUrl");
                string timeServerPort = XmlUtil.GetElementText(rootDoc, "timeServerPort");
                // Host and port are applied only when both are present. A port that is not a
                // number throws and becomes -3. A zero or negative port makes SetRemoteServer
                // return 5100, which becomes -2 here.
                if (!string.IsNullOrEmpty(timeServerUrl) && !string.IsNullOrEmpty(timeServerPort))
                {
                    int rs = SetRemoteServer(timeServerUrl, System.Convert.ToInt32(timeServerPort));
                    if (rs != 0)
                    {
                        MyLog.WritLog("执行SetSystemConfig失败:设置服务器地址失败");
                        return -2;
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog.WritLog("执行SetSystemConfig失败:" + ex.Message + "," + configParams);
                return -3;
            }

            return 0;
        }

        /// <summary>
        /// 校验签章服务的授权
        /// </summary>
        /// <param name="configParams">传入空字符串则不设置</param>
        /// <returns></returns>
        public string CheckSignAuth(string configParams)
        {
            // An empty argument gets the same "parameter error" JSON as a missing sealSignModel
            // element.
            if (string.IsNullOrEmpty(configParams))
            {
                return "{\"Code\":-1, \"Reason\":\"参数错误\"}";
            }

            // Default answer when no license entry keyed "pdf" is found on the key. It is only
            // overwritten inside the loop below.
            string jsonRetValue = "{\"Code\":-3, \"Reason\":\"授权检测失败.\"}";
            XmlDocument xmlDoc1 = new XmlDocument();
            try
            {
                xmlDoc1.LoadXml(configParams);
                XmlElement rootDoc = xmlDoc1.DocumentElement;

                //sealSignModel:签章方式(1：关键字；2：坐标; 3:印章; 4:多文件)
                string signModel = XmlUtil.GetElementText(rootDoc, "sealSignModel");
                // Any non-empty sealSignModel triggers the check; its value matters only for model
                // "3". For example, model "1" with a "pdf" entry of any level gives Code 0, while
                // model "3" needs the one level string compared below.
                if (!string.IsNullOrEmpty(signModel))
                {
                    try
                    {
                        // Opening the key here uses the SKF library path already placed in
                        // SystemConfig, so SetSystemConfig or a signing call has to set it first
                        // when a specific library is needed.
                        using (Ukey dev = new Ukey(false))
                        {
                            dev.setDllFile(PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE);
                            dev.Open();
                            RegisterInformationV2 regInfo = dev.ReadFromXml();
                            // Every entry is checked and the last "pdf" entry decides the result.
                            // The level test only downgrades Code 0 to -2 when the seal model is
                            // "3".
                            foreach (KeyValuePair<String, String> kv in regInfo.LevelOfProductDic)
                            {
                                if (kv.Key == "pdf")
                                {
                                    jsonRetValue = "{\"Code\":0, \"Reason\":\"授权检测成功.\"}";

                                    if (signModel == "3" && kv.Value != "旗舰版")
                                        jsonRetValue = "{\"Code\":-2, \"Reason\":\"非授权不能签署.\"}";
                                }
                            }
                        }
                    }
                    catch (Ukey.ReadError rex)
                    {
                        MyLog.WritLog("CheckSignAuth方法异常:" + rex.ToString() + "\r\n");
                        // Key read failures come back as Code -1 with the whole exception text,
                        // which includes the stack trace.
                        return "{\"Code\":-1, \"Reason\":\"程序异常:" + rex.ToString()+ "\"}";
                    }
                    catch (Exception ex)
                    {
                        MyLog.WritLog("CheckSignAuth方法异常:" + ex.Message + "\r\n");
                        return "{\"Code\":-1, \"Reason\":\"程序异常:" + ex.Message.Replace("\r\n"," ") + "\"}";
                    }
                }
                else
                {
                    return "{\"Code\":-1, \"Reason\":\"参数错误\"}";
                }
            }
            catch (Exception ex)
            {
                // Reached when the configuration is not valid XML. The answer uses code 5101, and
                // line breaks in the message are flattened so the JSON stays on one line.
                MyLog.WritLog("执行SetReader失败:" + ex.Message);
                return "{\"Code\":5101, \"Reason\":\"异常错误:" + ex.Message.Replace("\r\n"," ") + "\"}";
            }

            return jsonRetValue;
        }

        /// <summary>
        /// 获取服务器时间
        /// </summary>
        /// <returns></returns>
        public string GetSignServerTime()
        {
            // A fresh CloudServer asks the signing server for its time. The reply is formatted
            // "yyyy-MM-dd HH:mm:ss"; on failure the method returns a fixed failure sentence, not
            // JSON.
            PdfSignLib.server.CloudServer cloudServer = new PdfSignLib.server.CloudServer();
            DateTime? serverTime = cloudServer.GetServerSignTime();
            if (serverTime != null)
                return Convert.ToDateTime(serverTime).ToString("yyyy-MM-dd HH:mm:ss");
            return "网络签章，获取服务器时间失败";
        }

        /// <summary>
        /// Signs once per keyword hit on a document the caller has already opened on signImpl,
        /// using the device selected by SYSTEM_SERVER_TYPE: Ga3CardApi for GA3ESeal_Server,
        /// otherwise a Ukey. Every hit gets its own Sid and timestamps, and the bytes from one hit
        /// are reopened for the next. On any failure it sets errorNum and errorMsg and returns
        /// null; on success it returns the bytes after the last hit.
        /// </summary>
        private byte[] KeywordSign(ParamSign param, CloudServer cloudServer, String fileName = null)
        {
            // fileName lets the batch signer search the file currently being processed instead of
            // param.File.FileName.
            String keywordIndex = SearchKeyword(fileName ?? param.File.FileName, param.File.Keyword);
            if (String.IsNullOrEmpty(keywordIndex)) {
                this.errorNum = 5145;
                this.errorMsg = "关键字为空";                
                return null;
            }

            String[] keyIndex = keywordIndex.Split('|');
            int rs = 0;
            byte[] outByte = null;
            // Hits are processed in the order SearchKeyword returns them. The page and position
            // are recomputed for each hit, exactly as in CloudKeywordSign.
            for (int i = 0; i < keyIndex.Length; i++) {
                String[] keyIndexItem = keyIndex[i].Split(',');
                if (keyIndexItem == null || keyIndexItem.Length == 0 || keyIndexItem.Length > 3)
                    continue;

                cloudServer.SignInfo.SignType = 1;
                cloudServer.SignInfo.PosPage = keyIndexItem[0];
                cloudServer.SignInfo.PosX = (Convert.ToSingle(keyIndexItem[1]) + param.File.PosX);
                cloudServer.SignInfo.PosY =(Convert.ToSingle(keyIndexItem[2]) + param.File.PosY);

                // The first hit uses the document the caller opened. Later hits reload the
                // previous hit's output, which the end of the loop produced before disposing
                // signImpl.
                if (i != 0)
                {
                    if ((rs = signImpl.SetReaderByte(outByte)) > 0)
                    {
                        this.errorNum = rs;                       
                        return null;
                    }
                }

                // A new Sid is made for every hit, so several stamps from one keyword search carry
                // distinct signature IDs.
                cloudServer.SignInfo.Sid = System.Guid.NewGuid().ToString();
                DateTime dateTimeNow = DateTime.Now;

                // With ESign_Server, the server's time becomes dateTimeNow and is what goes into
                // the signed attributes, while SignDate records the local clock. If the server
                // gives no time, the hit fails with 5146.
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    DateTime? serverTime = cloudServer.GetServerSignTime();
                    if (serverTime != null)
                    {
                        dateTimeNow = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                        cloudServer.SignInfo.SignDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        errorNum = 5146;
                        errorMsg = "获取服务器时间失败";
                        return null;
                    }
                }
                else
                {
                    // For other server types, signing uses the local clock. The server time is
                    // only recorded in SignServerDate when it can be fetched, and a missing server
                    // time does not stop the signing.
                    DateTime? serverTime = CloudServer.GetServerTime();
                    if (serverTime != null)
                    {
                        cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                        DateTime tmpTime = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = tmpTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        //获取服务器时间出错
                        cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }

                // The stamp XML must reflect this hit's page, position, Sid and dates before
                // CreateSignStamper reserves the signature field.
                if ((rs = signImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
                {
                    errorNum = rs;
                    errorMsg = "设置签章信息失败:SetSignatureInfo";
                    return null;
                }
                if ((rs = signImpl.CreateSignStamper()) > 0)
                {
                    errorNum = rs;
                    errorMsg = "创建签章戳失败:CreateSignStamper";
                    return null;
                }

                this.infoTip = "开始签署文件...";
                // On this path the device signs the whole prepared PDF content and returns a
                // finished signature structure. This is why the PdfGenSig wrapping used on the
                // Ukey path is skipped here.
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
                {
                    // SignDate is overwritten with the time used for signing, so with ESign_Server
                    // it becomes the server time instead of the local time set above.
                    cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");

                    //签章用的pdf文件
                    byte[] plainData = System.Convert.FromBase64String(signImpl.GetFileContent());

                    //获取待签名数据的摘要
                    this.infoTip = "三所电子印章签署:ESealDigest...";
                    // ESealOper.ESealDigest returns JSON. Only Code 0 lets signing continue, and
                    // its HashB64 is what AddSignData later embeds next to the device signature.
                    string jsonDigest = ESealOper.ESealDigest(plainData, "");
                    JObject jsonDigestObj = (JObject)JsonConvert.DeserializeObject(jsonDigest);
                    if (jsonDigestObj != null && (int.Parse(jsonDigestObj["Code"].ToString()) == 0))
                    {
                        //获取待签名数据的摘要SM3-HASH
                        cloudServer.SignInfo.HashB64 = jsonDigestObj["HashB64"].ToString();

                        uint ret = 0;
                        bool sig_ret = false;
                        try
                        {
                            //**步骤1：使用本方法/函数之前需要初始化，配置参数；
                            this.infoTip = "三所电子印章签署:EPS_Initialize...";
                            // Any nonzero return jumps to write_error. Because sig_ret is still
                            // false, that label reports the failure through EPS_GetLastErrString
                            // and returns null with code 5151.
                            ret = Ga3CardApi.EPS_Initialize(0);
                            if (ret != 0) goto write_error;

                            //**步骤2：获取已经接入的设备列表，一般只返回一个设备，如果有多个设备的，可以让用户选择；
                            IntPtr mszNameList = IntPtr.Zero; // maximum 64 devices plugin. allocate 64KB
                            mszNameList = Marshal.AllocHGlobal(64 * 1024); // 分配空间

                            uint pNum = 0;
                            unsafe
                            {
                                this.infoTip = "三所电子印章签署:EPS_GetDeviceList...";
                                char** pNameList = null;
                                // The device list comes back through pNameList and the count
                                // through pNum. Only devices of the UKEY type are listed.
                                ret = Ga3CardApi.EPS_GetDeviceList(&pNameList, ref pNum, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                                Marshal.FreeHGlobal(mszNameList);
                                if (ret != Ga3CardApi.EPS_OK)//报错打印         
                                {
                                    goto write_error;
                                }

                                // More than one device stops the signing, with the code commented
                                // on the next line. Zero devices is reported separately, as 5171,
                                // after EPS_Finalize.
                                if (pNum > 1)
                                {
                                    ret = 0xE0170027; //"发现不止一个设备";
                                    goto write_error;
                                }
                                if (pNum == 0)
                                {
                                    Ga3CardApi.EPS_Finalize(0);
                                    errorNum = 5171;
                                    errorMsg = "没有UKey插入";
                                    return null;
                                }
                                // The first entry of the returned list is the only device used
                                // from here on.
                                char* pDeviceName = *pNameList;

                                //**步骤3：获取当前设备信息，设备类型，设备的信息；
                                this.infoTip = "三所电子印章签署:EPS_GetDeviceInfo...";
                                Ga3CardApi.EPS_DEVICE_INFO device_info = new Ga3CardApi.EPS_DEVICE_INFO();
                                // device_info supplies two flags used later: bPinBoardSupport,
                                // which decides whether the PIN is typed on the device or in a
                                // dialog, and bViewSupport, which decides whether a hash is shown
                                // for comparison.
                                ret = Ga3CardApi.EPS_GetDeviceInfo(pDeviceName, ref device_info, 0);
                                if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                //**步骤4：验证指定的印章服务器和设备当前接入的印章服务器是否匹配；
                                int nSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
                                IntPtr pInfo = IntPtr.Zero;
                                pInfo = Marshal.AllocHGlobal(nSize); // 分配空间
                                int nValue = 0;

                                this.infoTip = "三所电子印章签署:EPS_SealVerify...";
                                // The seal verification result buffer is allocated, passed, and
                                // freed right after the call. Only the return code is used.
                                ret = Ga3CardApi.EPS_SealVerify(ESealOper.VERIFY_URL, pDeviceName, pInfo, ref nValue, IntPtr.Zero, IntPtr.Zero, 0);
                                Marshal.FreeHGlobal(pInfo);
                                if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                // pin 验证
                                uint retry_num = 6;
                                // A PIN cached from an earlier successful check in this process is
                                // tried once, without prompting. If it fails with the return value
                                // answered by the remaining-attempts message, the cache is cleared
                                // and the call fails with 5147, so the next attempt prompts again.
                                // Any other failure goes to write_error.
                                if (ESealOper.lastUserPinCode != null && ESealOper.lastUserPinCode != "")
                                {
                                    this.infoTip = "三所电子印章签署:EPS_VerifyPIN...";
                                    ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, ESealOper.lastUserPinCode, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);
                                    if (ret != Ga3CardApi.EPS_OK)
                                    {
                                        if (3759603780 == ret)
                                        {
                                            MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n");
                                            ESealOper.lastUserPinCode = null;
                                            errorNum = 5147;
                                            errorMsg = "PIN码输入错误";
                                            return null;
                                        }
                                        goto write_error;
                                    }
                                }
                                else
                                {
                                    while (0 != retry_num)
                                    {
                                        // A device with a PIN pad gets a null PIN, and the user
                                        // types it on the device after closing the message box.
                                        if (device_info.bPinBoardSupport == 1)
                                        {
                                            this.infoTip = "请在设备上输入PIN码...";
                                            MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                                            ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, null, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);
                                        }
                                        else
                                        {
                                            using (InputPinCodeForm dlg = new InputPinCodeForm())
                                            {
                                                dlg.TopMost = true;
                                                dlg.m_passType = "请输入4至16位数字PIN码:";
                                                // Closing the dialog any way other than OK cancels
                                                // the whole signing with 5148.
                                                if (dlg.ShowDialog() != DialogResult.OK)
                                                {
                                                    //用户取消操作
                                                    errorNum = 5148;
                                                    errorMsg = "用户取消输入密码操作";
                                                    return null;
                                                }

                                                //输入PIN验证...
                                                string pincode = dlg.LastUserPinCode;
                                                this.infoTip = "三所电子印章签署:EPS_VerifyPIN circle...";
                                                // The PIN must be 4 to 16 ASCII digits. "0123"
                                                // passes, while "123" or "12a4" shows a format
                                                // message and loops back without calling the device,
                                                // so retry_num is unchanged.
                                                if (!Regex.IsMatch(pincode, @"^[0-9]{4,16}$"))
                                                {
                                                    MessageBox.Show("PIN码格式错误");
                                                    continue;
                                                }

                                                ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, pincode, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);

                                                // Only a verified PIN is cached in
                                                // ESealOper.lastUserPinCode. Later signings skip the
                                                // prompt until a failure clears it.
                                                if (ret == Ga3CardApi.EPS_OK) //全局保存上次验证成功密码
                                                    ESealOper.lastUserPinCode = pincode;
                                            }
                                        }

                                        if (ret == Ga3CardApi.EPS_OK)
                                        {
                                            break;
                                        }

                                        this.infoTip = "三所电子印章签署:input PIN error...";
                                        // For the return value answered by the remaining-attempts
                                        // message, the user picks OK to retry or Cancel to stop
                                        // with 5149. Any other failure goes to write_error.
                                        if (3759603780 == ret)
                                        {
                                            DialogResult ontryAgain = MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                                            if (ontryAgain == DialogResult.Cancel)
                                            {
                                                errorNum = 5149;
                                                errorMsg = "PIN码输入错误";
                                                return null;
                                            }
                                        }
                                        else
                                            goto write_error;
                                    }
                                }

                                byte[] ctrl_byte = new byte[1];
                                //**步骤5：读取设备控制信息中是否有签章时验证Key的Hash值，如果有，则计算用户key的hash值，显示到提示框，并让用户根据提示框，检查两者是否一致；
                                this.infoTip = "三所电子印章签署:EPS_ReadExtFile...";
                                // Reads one control byte from the device's extended file. An
                                // EPS_ReadExtFile failure stops the signing through write_error.
                                ret = Ga3CardApi.EPS_ReadExtFile(pDeviceName, 2, 10000, ctrl_byte, (uint)ctrl_byte.Length, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);

                                if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                uint viewkeyflag = 0;
                                // A control byte of 1 selects SIGNATURE_VIEWKEY_ENABLE_MEN for
                                // EPS_Sign, and it also skips the on-screen hash comparison below
                                // because viewkeyflag is then nonzero.
                                if (ctrl_byte[0] == 1)
                                {
                                    viewkeyflag = (uint)Ga3CardApi.EPS_SIGNATURE_VIEWKEY.SIGNATURE_VIEWKEY_ENABLE_MEN;
                                }

                                string viewHashKeyInfo = "HASH：";
                                // Only a device that reports bViewSupport, when no viewkey flag is
                                // set, gets a displayed digest for the user to compare with the
                                // device screen. A failure here only changes infoTip and does not
                                // stop signing.
                                if (1 == device_info.bViewSupport && viewkeyflag == 0)
                                {
                                    byte[] signviewhash = new byte[32];
                                    uint uiHashLen = (uint)signviewhash.Length;
                                    Ga3CardApi.EPS_CERT_INFO cert = new Ga3CardApi.EPS_CERT_INFO();
                                    this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle...";
                                    ret = Ga3CardApi.EPS_GetCertInfo(pDeviceName, ref cert, 0);
                                    if (ret == Ga3CardApi.EPS_OK)
                                    {
                                        nSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_CERT_INFO));
                                        IntPtr pCert = IntPtr.Zero;
                                        pCert = Marshal.AllocHGlobal(nSize); // 分配空间
                                        Marshal.StructureToPtr(cert, pCert, false); // 拷贝结构体内容到该空间
                                        this.infoTip = "三所电子印章签署:EPS_Digest circle...";
                                        ret = Ga3CardApi.EPS_Digest(plainData, (uint)plainData.Length, signviewhash, &uiHashLen, pCert, "", 0);
                                        Marshal.FreeHGlobal(pCert);
                                        if (ret == Ga3CardApi.EPS_OK)
                                        {
                                            // Only bytes 16–31 of the 32-byte digest are shown, as
                                            // 32 hex characters after the "HASH：" prefix, so the
                                            // text matches what the device displays.
                                            for (uint k = 16; k < 32; k++)
                                                viewHashKeyInfo += signviewhash[k].ToString("X2");

                                            this.infoTip = "请比对字符串\"" + viewHashKeyInfo + "\",与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮";
                                            MessageBox.Show(viewHashKeyInfo + "\r\n请点击确定后，比对以上字符串与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮");
                                        }
                                    }
                                    else
                                    {
                                        this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle error...";
                                    }
                                }

                                Ga3CardApi.EPS_SIGNATURE_INFO pSig = new Ga3CardApi.EPS_SIGNATURE_INFO();
                                // EPS_Sign gets ESealOper.TIMESTAMP_URL and the viewkey flag, and
                                // it fills pSig. A nonzero return goes to write_error, so
                                // SignResult is never set from a failed call.
                                ret = Ga3CardApi.EPS_Sign(ESealOper.TIMESTAMP_URL, pDeviceName, plainData, (uint)plainData.Length, "", ref pSig, IntPtr.Zero, IntPtr.Zero, viewkeyflag);
                                if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                this.infoTip = "三所电子印章签署:签署结束...";
                                
                                // The signature structure is turned into bytes and stored as
                                // base64 in SignResult, the value that AddTimestamp and
                                // AddSignData consume below.
                                byte[] sig = Ga3CardApi.Struct2Bytes(pSig);
                                string pBase64Sig = System.Convert.ToBase64String(sig);
                                cloudServer.SignInfo.SignResult = pBase64Sig;
                                // sig_ret becomes true only here. That is what lets execution fall
                                // through the write_error label without reporting an error.
                                sig_ret = true;

                                Ga3CardApi.EPS_Finalize(0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Ga3CardApi.EPS_Finalize(0);
                            MyLog.WritLog("三所电子印章,签章失败:" + ex.Message);
                            errorNum = 5150;
                            errorMsg = "三所电子印章,签章失败:"+ex.Message;
                            return null;
                        }

                        // Shared exit for every goto in the device sequence above. With sig_ret
                        // false, it logs ret with its text from EPS_GetLastErrString and returns
                        // null with 5151.
                        write_error:
                        if (!sig_ret)
                        {
                            string retError = Ga3CardApi.EPS_GetLastErrString(ret);
                            this.infoTip = "三所电子印章签署:EPS_GetLastErrString...";
                            this.infoTip = "三所电子印章签署:failed " + retError;
                            MyLog.WritLog("三所电子印章,签章失败, 错误代码:" + ret + ",错误信息:" + retError);
                            errorNum = 5151;
                            errorMsg = "三所电子印章,签章失败, 错误代码:" + ret + ",错误信息:" + retError;
                            return null;
                        }

                        this.infoTip = "三所电子印章签署:finish";
                    }
                    else
                    {
                        errorNum = 5152;
                        errorMsg = "三所电子印章签署:ESealDigest失败.";
                        return null;
                    }
                }
                else
                {
                    // Ukey path. The SM3 hash of the prepared content is signed indirectly: the
                    // key signs the DER authenticated attributes that embed the hash, not the PDF
                    // bytes.
                    try
                    {
                        byte[] fileBuffer = System.Convert.FromBase64String(signImpl.GetFileContent());
                        byte[] hash = DigestAlgorithms.Digest("SM3", fileBuffer);
                        cloudServer.SignInfo.HashB64 = System.Convert.ToBase64String(hash);
                        
                        using (Ukey dev = new Ukey(false))
                        {
                            dev.setDllFile(PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE);
                            dev.Open();

                            if (dev.IsOpenDev)
                            {
                                // The PIN cached in Ukey.lastUserPinCode is checked before any
                                // signing. Any nonzero result fails with 5170.
                                if (dev.VerifyUserPin(Ukey.lastUserPinCode) != 0)
                                {
                                    errorNum = 5170;
                                    errorMsg = "验证用户PIN码失败";
                                    return null;
                                }

                                String containerName = dev.ReadKeyContainerName();
                                byte[] newauthenicattr = GetSignAttrDer(Ukey._curX509Certificate2.RawData, hash, dateTimeNow);

                                uint SignatureLength = 200;
                                byte[] SignatureValue = new byte[200];
                                // The container name is trimmed of NUL characters before being
                                // passed to the device. A nonzero return fails with 5173 and the
                                // device code.
                                int signRet = dev.SM2Signature(containerName.Trim('\0'), newauthenicattr, newauthenicattr.Length, SignatureValue, ref SignatureLength);
                                if (signRet != 0)
                                {
                                    errorNum = 5173;
                                    errorMsg = "KeywordSign中，UKey签署异常:" + signRet.ToString();
                                    return null;
                                }

                                byte[] derBuffer = new byte[SignatureLength];
                                int idx = 0;
                                while (idx < SignatureLength) { derBuffer[idx] = SignatureValue[idx]; idx++; }

                                String R = "";
                                String S = "";
                                // R and S are cut from the same offsets as in DoUsbKeySign, bytes
                                // 32–63 and 96–127 of the device buffer.
                                for (int j = 0; j < 32; j++)
                                {
                                    if (derBuffer.Length > 32 + j) R += derBuffer[32 + j].ToString("X2");
                                    if (derBuffer.Length > 96 + j) S += derBuffer[96 + j].ToString("X2");
                                }

                                byte[] derEncode = DerEncode(new BigInteger(R, 16), new BigInteger(S, 16));

                                cloudServer.SignInfo.SignedAttrB64 = System.Convert.ToBase64String(derEncode);
                            }
                            else
                            {
                                // Reached when Open did not leave the device open; reported as
                                // 5171, the same code used for a missing Ga3CardApi device.
                                errorNum = 5171;
                                errorMsg = "读取证书异常";
                                return null;
                            }
                        }
                    }
                    catch (Ukey.ReadError kex)
                    {
                        MyLog.WritLog("KeywordSign中，UKey签署异常:" + kex.Message);

                        errorNum = 5172;
                        errorMsg = "KeywordSign中，UKey签署异常:" + kex.Message;
                        return null;
                    }
                    catch (Exception ex)
                    {
                        MyLog.WritLog("KeywordSign中，UKey签署异常:" + ex.Message);

                        errorNum = 5173;
                        errorMsg = "KeywordSign中，UKey签署异常:" + ex.Message;
                        return null;
                    }

                    // PdfGenSig builds the signature container from the certificate, the device's
                    // DER signature and the hash. If any of the three is null, SignResult keeps
                    // its earlier value.
                    if (cloudServer.SignInfo.HashB64 != null &&
                        cloudServer.SignInfo.CertB64 != null && cloudServer.SignInfo.SignedAttrB64 != null)
                    {
                        byte[] base64_Cert = System.Convert.FromBase64String(cloudServer.SignInfo.CertB64);
                        byte[] signed_attr = System.Convert.FromBase64String(cloudServer.SignInfo.SignedAttrB64);
                        byte[] base64_Hash = System.Convert.FromBase64String(cloudServer.SignInfo.HashB64);
                        DateTime signDate = dateTimeNow;

                        // As in DoUsbKeySign, the out parameter replaces this 6000-byte array, so
                        // its size sets no limit.
                        byte[] pkcs7_value = new byte[6000];
                        signImpl.PdfGenSig(base64_Cert, signed_attr, base64_Hash, signDate, out pkcs7_value);

                        cloudServer.SignInfo.SignResult = System.Convert.ToBase64String(pkcs7_value);
                    }
                }

                if (!StringUtil.IsNull(timestampURI))
                {
                    string newSignResult = signImpl.AddTimestamp(cloudServer.SignInfo.SignResult, timestampURI);
                    if (StringUtil.IsNull(newSignResult))
                    {
                        MyLog.WritLog("执行AddTimestamp异常:" + rs.ToString());
                        errorNum = 5174;
                        errorMsg = "执行AddTimestamp异常:" + rs.ToString();
                        return null;
                    }
                    cloudServer.SignInfo.SignResult = newSignResult;
                }

                if ((rs = signImpl.AddSignData(cloudServer.SignInfo.SignResult, cloudServer.SignInfo.HashB64)) > 0)
                {
                    MyLog.WritLog("执行AddSignData异常:" + rs.ToString());
                    errorNum = rs;
                    errorMsg = "执行AddSignData异常:" + rs.ToString();
                    return null;
                }

                
                // The output is read before signImpl is disposed. The next hit reopens these bytes
                // with SetReaderByte, so no later step depends on the disposed state.
                outByte = signImpl.GetOutputByte();
                signImpl.Dispose();

                // A null output fails with 5175 instead of being passed on to the next hit.
                if (outByte == null) {
                    errorNum = 5175;
                    errorMsg = "获取签署后输出文件字节失败";
                    return null;
                }
               
            }

            return outByte;
        }

        /// <summary>
        /// 加载本地授权证书
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public StaticCertInfo LoadCertInfo(string file)
        {
            // Reads the whole license file into memory and deserializes a StaticCertInfo through
            // BinaryFormatter, with StaticCertInfoBinder as its binder. Returns null when
            // IsValidate fails. Exceptions from reading the file or deserializing it reach the
            // caller, so a missing file throws instead of returning null.
            StaticCertInfo certInfo = null;
            using (MemoryStream fileStream = new MemoryStream(File.ReadAllBytes(file)))
            {
                BinaryFormatter oFormatter = new BinaryFormatter();
                oFormatter.Binder = new StaticCertInfoBinder();
                StaticCertInfo loadmyst = (StaticCertInfo)oFormatter.Deserialize(fileStream);
                if (!loadmyst.IsValidate())
                {
                    return null;
                }
                certInfo = loadmyst;
            }
            return certInfo;
        }

        /// <summary>
        /// Reports the seal in a license file as JSON: Code 0 with the seal as XML in xmlSESeal, or
        /// Code -1 with a reason. The file must exist and pass LoadCertInfo, and its certificate
        /// must be valid at the network time, or at the local time when the network time is
        /// unavailable.
        /// </summary>
        public string GetSESealInfoByAuthLic(string authLicFile)
        {
            string xmlSESeal = "";
            //判断授权文件是否存在
            if (!File.Exists(authLicFile))
                return "{\"Code\":-1, \"Reason\":\"授权文件不存在:" + authLicFile + "\"}";

            //加载本地授权证书
            StaticCertInfo sInfo = LoadCertInfo(authLicFile);
            if (sInfo == null)
            {
                return "{\"Code\":-1, \"Reason\":\"读取证书授权失败:" + authLicFile + "\"}";
            }

            // The network time is preferred so that a changed local clock does not affect the
            // certificate check. When it cannot be fetched, the local time is used and the
            // fallback is logged.
            DateTime? now = WebTimeOper.getWebTime();
            if (!now.HasValue)
            {
                now = DateTime.Now;
                MyLog.WritLog("GetSESealInfoByAuthLic,网络连接失败，使用本地时间进行电子印章验证.\r\n");
            }

            try
            {
                using (SoftCert dev = new SoftCert(sInfo))
                {
                    if (dev.IsOpen)
                    {
                        X509Certificate2 X509Cert2 = dev.ReadCertificate();
                        if (SM2CertOper.VerifyCertValid(X509Cert2, now.Value))
                        {
                            String SESealInfoB64 = dev.ReadSESealInfo();
                            // An empty seal string gives "seal does not exist" with Code -1.
                            // Otherwise the base64 is decoded, parsed with SESSeal.GetInstance,
                            // and returned as XML.
                            if (SESealInfoB64 != "")
                            {
                                byte[] sesealByte = System.Convert.FromBase64String(SESealInfoB64);
                                SESSeal seal = SESSeal.GetInstance(sesealByte);

                                string sealId = seal.esealInfo.EsID;
                                string xmlSeal = seal.ToXMLString();

                                xmlSESeal = "{\"Code\":" + 0 + ", \"Reason\":\"成功\", \"xmlSESeal\":\"" + xmlSeal + "\"}";
                            }
                            else
                                xmlSESeal = "{\"Code\":" + -1 + ", \"Reason\":\"电子印章不存在\"}";
                        }
                        else
                        {
                            MyLog.WritLog("签章证书超过有效期。\r\n");
                            xmlSESeal = "{\"Code\":-1, \"Reason\":\"签章证书超过有效期:\"}";
                        }
                    }
                    else
                        return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                }
            }
            catch (SoftCert.ReadError ex)
            {
                MyLog.WritLog("GetSESealInfoByAuthLic中，读取证书异常:" + ex.Message);
                return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
            }
            catch (Exception ex)
            {
                MyLog.WritLog("GetSESealInfoByAuthLic中，读取证书异常:" + ex.Message);
                return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
            }

            return xmlSESeal;
        }

        /// <summary>
        /// Signs a PDF with a software certificate and seal from a license file, then writes the
        /// result back over param.File.FileName. The request XML sets the server type, the signing
        /// mode and the file. A keyword request (SignType 4) goes through KeywordSign; any other
        /// request places one stamp. It returns JSON with Code 0 and the Sid in Data, or Code -1
        /// with a reason.
        /// </summary>
        public string SoftCertSign(string signParams)
        {
            this.infoTip = "准备签署文件.";
            ParamSign param = new ParamSign();
            int rs;
            if ((rs = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载签署参数错误:" + rs.ToString() + "\"}";
            }

            //签章服务器类型：0->本地签章;1->本地软证书服务;2->电子签章服务器;3->三所GA3服务;4->云签章服务器
            switch (param.SignServerType)
            {
                case 0:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.Local_Server;
                    break;
                case 1:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.Local_SoftCert_Server;
                    break;
                case 2:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ESign_Server;
                    break;
                case 3:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.GA3ESeal_Server;
                    break;
                case 4:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ZYSign_Server;
                    break;
            }

            //如果是一级印章服务器,需要设置登录账号和密码
            if (param.IsNetSign)
            {
                SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ESign_Server;

                if (this.esignAccount == null || this.esignPwd == null ||
                    this.esignAccount.Trim() == "" || this.esignPwd.Trim() == "")
                {
                    return "{\"Code\":-1, \"Reason\":\"网络签章，请设置用户名和密码.\"}";
                }

                if (!CloudServer.VerifyLogin(this.esignAccount, this.esignPwd))
                    return "{\"Code\":-1, \"Reason\":\"验证用户名" + this.esignAccount + "和密码失败.\"}";
            }

            // The document is opened with its own password from the request. On this path the
            // opened document stays on signImpl for the rest of the method, including KeywordSign.
            if ((rs = signImpl.SetReader(param.File.FileName, param.File.FilePaswd)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + rs.ToString() + ", " + param.File.FileName + "\"}";
            }

            int algType = 2; //算法类型
            this.infoTip = "正在读取电子印章...";
            string pkgHash = "";

            //加载本地授权证书
            StaticCertInfo sInfo = LoadCertInfo(param.Cert.CertLicFile);
            if (sInfo == null)
            {
                return "{\"Code\":-1, \"Reason\":\"读取证书授权失败:" + param.Cert.CertLicFile + "\"}";
            }


            try
            {
                using (SoftCert dev = new SoftCert(sInfo))
                {
                    if (dev.IsOpen)
                    {
                        // The certificate and seal read from the license fill param.Cert and
                        // param.Seal. The CloudServer built below takes its SignInfo from these
                        // values.
                        param.Cert.CertB64 = dev.ReadCertificateBase64();
                        X509Certificate2 X509Cert2 = dev.ReadCertificate();
                        param.Cert.CertId = X509Cert2.SerialNumber;

                        algType = dev.GetCertAlgType();

                        String SESealInfoB64 = dev.ReadSESealInfo();

                        byte[] sesealByte = System.Convert.FromBase64String(SESealInfoB64);
                        SESSeal seal = SESSeal.GetInstance(sesealByte);
                        param.Seal.SealId = seal.esealInfo.EsID;
                        pkgHash = SecurityOper.GetMD5(System.Text.Encoding.UTF8.GetBytes(seal.esealInfo.picture.Data));

                        // The seal is stored as base64 of its UTF-8 XML form, not as the DER bytes
                        // read from the license.
                        param.Seal.SealData = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(seal.ToXMLString()));
                    }
                    else
                        return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                }
            }
            catch (SoftCert.ReadError ex)
            {
                MyLog.WritLog("SoftCertSign中，读取证书异常:" + ex.Message);
                return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
            }
            catch (Exception ex)
            {
                MyLog.WritLog("SoftCertSign中，读取证书异常:" + ex.Message);
                return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
            }

            // A fresh GUID identifies this signature. It is returned in Data on success and used
            // as SignId in the log.
            param.SId = System.Guid.NewGuid().ToString();
            CloudServer cloudServer = new CloudServer(param, algType, this.esignAccount, this.esignPwd);

            // For net signing, the server checks the seal by account and SealId. Any reply whose
            // Code is present and not "0" stops the signing with that reply's Reason.
            if (param.IsNetSign)
            {
                string jsonStr = cloudServer.VerifySESeal(this.esignAccount, param.Seal.SealId);
                JObject jObject = (JObject)JsonConvert.DeserializeObject(jsonStr);
                if (jObject != null && jObject["Code"] != null && jObject["Code"].ToString() != "0")
                {
                    return "{\"Code\":-1, \"Reason\":\"验证电子公章状态失败:" + jObject["Reason"].ToString() + "\"}";
                }
            }

            byte[] outByte = null;
            if (param.SignType == 4)
            {
                outByte = KeywordSign(param, cloudServer);
            }
            else
            {
                // Same time rules as KeywordSign: ESign_Server signs with the server time and
                // fails without it, while other types sign with the local time and record the
                // server time only when it can be fetched.
                DateTime dateTimeNow = DateTime.Now;
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    DateTime? serverTime = cloudServer.GetServerSignTime();
                    if (serverTime != null)
                    {
                        dateTimeNow = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                        cloudServer.SignInfo.SignDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        return "{\"Code\":-1, \"Reason\":\"网络签章，获取服务器时间失败.\"}";
                    }
                }
                else
                {
                    DateTime? serverTime = CloudServer.GetServerTime();
                    if (serverTime != null)
                    {
                        cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                        DateTime tmpTime = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = tmpTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        //获取服务器时间出错
                        cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }

                if ((rs = signImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
                {
                    return "{\"Code\":-1, \"Reason\":\"执行SetSignatureInfo异常:" + rs.ToString() + "\"}";
                }
                if ((rs = signImpl.CreateSignStamper()) > 0)
                {
                    return "{\"Code\":-1, \"Reason\":\"执行CreateSignStamper异常:" + rs.ToString() + "\"}";
                }

                this.infoTip = "开始签署文件...";
                //无论三所还是龙脉的UKey/加密锁，只支持SM3算法
                try
                {
                    // The hash is taken over GetFileByte, the raw prepared bytes, instead of
                    // decoding GetFileContent as other paths do. A null result stops the signing.
                    byte[] fileByte = signImpl.GetFileByte();
                    if(fileByte==null)
                    {
                        MyLog.WritLog("SoftCertSign中，获取文件流失败:");
                        return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
                    }
                    byte[] hash = DigestAlgorithms.Digest("SM3", fileByte);
                    cloudServer.SignInfo.HashB64 = System.Convert.ToBase64String(hash);
                    // The license is opened a second time for signing. The first SoftCert was
                    // disposed at the end of the reading block.
                    using (SoftCert dev = new SoftCert(sInfo))
                    {
                        if (dev.IsOpen)
                        {
                            if (dev.VerifyUserPin(SoftCert.lastUserPinCode) != 0)
                                return "{\"Code\":-1, \"Reason\":\"验证用户PIN码失败\"}";

                            byte[] newauthenicattr = GetSignAttrDer(SoftCert._curX509Certificate2.RawData, hash, dateTimeNow);

                            uint SignatureLength = 200;
                            byte[] SignatureValue = new byte[200];
                            // On this device class success is 1, while Ukey.SM2Signature reports
                            // success as 0.
                            int signRet = dev.SM2Signature(newauthenicattr, newauthenicattr.Length, SignatureValue, ref SignatureLength);
                            if (signRet != 1)
                                return "{\"Code\":-1, \"Reason\":\"电子签章签署失败\"}";

                            byte[] derBuffer = new byte[SignatureLength];
                            int i = 0;
                            while (i < SignatureLength) { derBuffer[i] = SignatureValue[i]; i++; }

                            String R = "";
                            String S = "";
                            // The SoftCert buffer keeps R in bytes 0–31 and S in bytes 64–95, a
                            // different layout from the Ukey buffer. For a 96-byte result, byte 0
                            // starts R and byte 64 starts S.
                            for (int j = 0; j < 32; j++)
                            {
                                if (derBuffer.Length > j) R += derBuffer[j].ToString("X2");
                                if (derBuffer.Length > 64 + j) S += derBuffer[64 + j].ToString("X2");
                            }
                            byte[] derEncode = DerEncode(new BigInteger(R, 16), new BigInteger(S, 16));

                            cloudServer.SignInfo.SignedAttrB64 = System.Convert.ToBase64String(derEncode);

                            byte[] base64_Cert = System.Convert.FromBase64String(param.Cert.CertB64);
                            // The TBSSign is built from the SESSeal, the signing time, the hash,
                            // the certificate and a fixed algorithm OID, then DER-encoded. A null
                            // encoding fails with the seal-packaging message.
                            TBSSign tbsSign = new TBSSign(1, cloudServer.SignInfo.SESSeal, dateTimeNow, hash, "all", base64_Cert, "1.2.156.10197.1.501");
                            byte[] tbssign_value = tbsSign.GetDerEncoded();
                            if (tbssign_value != null)
                            {
                                byte[] HSMsigData = new byte[512]; // 签名值pucSignData，长度iSignDataLen
                                uint HSMsigDataLen = 512;
                                // The second device signature covers the encoded TBSSign. Any
                                // result other than 1 fails the whole request, even though the PDF
                                // signature above has already been produced.
                                rs = dev.UKeySignature(tbssign_value, tbssign_value.Length, HSMsigData, ref HSMsigDataLen);

                                if (rs == 1)
                                {        
                                    SESSignature sesSign = new SESSignature(tbsSign, HSMsigData);
                                }
                                else
                                    return "{\"Code\":-1, \"Reason\":\"电子签章签署失败\"}";
                            }
                            else
                            {
                                return "{\"Code\":-1, \"Reason\":\"电子签章打包\"}";
                            }
                        }
                        else
                            return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                    }
                }
                catch (SoftCert.ReadError rex)
                {
                    MyLog.WritLog("SoftCertSign中，签署异常:" + rex.Message);
                    return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
                }
                catch (Exception ex)
                {
                    MyLog.WritLog("SoftCertSign中，签署异常:" + ex.Message);
                    return "{\"Code\":-1, \"Reason\":\"签署异常\"}";
                }

                // The container is built from SignInfo's certificate, signature and hash. If any
                // of them is null, SignResult is left as CloudServer created it.
                if (cloudServer.SignInfo.HashB64 != null &&
                    cloudServer.SignInfo.CertB64 != null && cloudServer.SignInfo.SignedAttrB64 != null)
                {
                    byte[] base64_Cert = System.Convert.FromBase64String(cloudServer.SignInfo.CertB64);
                    byte[] signed_attr = System.Convert.FromBase64String(cloudServer.SignInfo.SignedAttrB64);
                    byte[] base64_Hash = System.Convert.FromBase64String(cloudServer.SignInfo.HashB64);
                    DateTime signDate = dateTimeNow;

                    byte[] pkcs7_value = new byte[6000];
                    signImpl.PdfGenSig(base64_Cert, signed_attr, base64_Hash, signDate, out pkcs7_value);

                    cloudServer.SignInfo.SignResult = System.Convert.ToBase64String(pkcs7_value);
                }

                if (!StringUtil.IsNull(timestampURI))
                {
                    string newSignResult = signImpl.AddTimestamp(cloudServer.SignInfo.SignResult, timestampURI);
                    if (StringUtil.IsNull(newSignResult))
                    {
                        MyLog.WritLog("执行AddTimestamp异常:" + rs.ToString());
                        return "{\"Code\":-1, \"Reason\":\"执行AddTimestamp异常:5149\"}";
                    }
                    cloudServer.SignInfo.SignResult = newSignResult;
                }

                if ((rs = signImpl.AddSignData(cloudServer.SignInfo.SignResult, cloudServer.SignInfo.HashB64)) > 0)
                {
                    MyLog.WritLog("执行AddSignData异常:" + rs.ToString());
                    return "{\"Code\":-1, \"Reason\":\"执行AddSignData异常:" + rs.ToString() + "\"}";
                }

                // The signed PDF is returned as bytes. The file on disk is not touched until the
                // write below.
                outByte = signImpl.GetOutputByte();
            }

            this.infoTip = "签署文件完成...";
            if (outByte == null) {
                return "{\"Code\":-1, \"Reason\":\"签署pdf文件失败:\"}";
            }

            try
            {
                // FileMode.Create truncates an existing file, so the original PDF at
                // param.File.FileName is replaced by the signed output.
                if (!File.Exists(param.File.FileName)) File.Create(param.File.FileName);
                int writeCount = outByte.Length;
                int offset = 0;
                using (FileStream fss = new FileStream(param.File.FileName, FileMode.Create))
                {
                    // Writes in 1 MiB chunks. For example, 2.5 MiB of output is written as 1 MiB,
                    // 1 MiB and 0.5 MiB while writeCount goes 2.5M, 1.5M, 0.5M, then -0.5M, which
                    // ends the loop. A zero-length output writes nothing and leaves an empty file.
                    while (writeCount > 0)
                    {
                        int writeSize = 1024 * 1024;
                        byte[] tempByte = new byte[1024 * 1024];

                        if ((offset + writeSize) > outByte.Length)
                        {
                            writeSize = outByte.Length - offset;
                            System.Array.Copy(outByte, offset, tempByte, 0, writeSize);
                        }
                        else
                            System.Array.Copy(outByte, offset, tempByte, 0, writeSize);

                        fss.Write(tempByte, 0, writeSize);
                        writeCount = writeCount - 1024 * 1024;
                        offset = offset + 1024 * 1024;
                    }
                }

                // The log is sent only after the file is fully written. A failure while building
                // or sending it is reported as a write failure, although the signed file already
                // exists.
                ExecSendSignLog(cloudServer);
            }
            catch (Exception ex)
            {
                MyLog.WritLog("SoftCertSign中，签署后写入文件失败:" + ex.Message);
                return "{\"Code\":-1, \"Reason\":\"签署后写入文件失败:" + ex.Message + "\"}";
            }

            return "{\"Code\":0, \"Reason\":\"签署成功\", \"Data\":\"" + cloudServer.SignInfo.Sid + "\"}";
        }


        /// <summary>
        /// Signs a PDF with a USB seal key and writes the result over param.File.FileName. With
        /// GA3ESeal_Server the certificate and seal come from ESealOper and the signature from the
        /// Ga3CardApi sequence; otherwise they come from a Ukey through the SKF library named in
        /// the request. The flow otherwise matches SoftCertSign: open, stamp, sign, optionally
        /// timestamp, embed, write, log, and return JSON carrying the Sid.
        /// </summary>
        public string UsbKeySign(string signParams)
        {

            MyLog.writeZyLogFile("UsbKeySign:begin");

            this.infoTip = "准备签署文件.";
            ParamSign param = new ParamSign();
            int rs;
            if ((rs = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载签署参数错误:" + rs.ToString() + "\"}";
            }

            //签章服务器类型：0->本地签章;1->本地软证书服务;2->电子签章服务器;3->三所GA3服务;4->云签章服务器
            switch (param.SignServerType)
            {
                case 0:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.Local_Server;
                    break;
                case 1:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.Local_SoftCert_Server;
                    break;
                case 2:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ESign_Server;
                    break;
                case 3:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.GA3ESeal_Server;
                    break;
                case 4:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ZYSign_Server;
                    break;
            }

            //SKF的dll文件，可为null
            PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE = param.SkfDllFile;

            // GA3ESeal_Server signing needs network time. It refuses to run when the time cannot
            // be fetched, or once the network time passes the fixed cutoff held in utilTime.
            if(SystemConfig.SYSTEM_SERVER_TYPE== SystemConfig.ServerType.GA3ESeal_Server)
            {
                DateTime? webTimeNow = WebTimeOper.getWebTime();
                DateTime utilTime = new DateTime(2026, 12, 8, 0, 0, 0);
                if (!webTimeNow.HasValue)
                    return "{\"Code\":-1, \"Reason\":\"网络连接失败，请确认当前网络连接正常.\"}";

                if (webTimeNow.Value.CompareTo(utilTime) > 0)
                    return "{\"Code\":-1, \"Reason\":\"签章软件有新版本, 请升级软件.\"}";
            }
            else if (param.IsNetSign)
            {
                //如果是一级印章服务器,需要设置登录账号和密码
                SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ESign_Server;

                if (this.esignAccount == null || this.esignPwd == null ||
                    this.esignAccount.Trim() == "" || this.esignPwd.Trim() == "")
                {
                    return "{\"Code\":-1, \"Reason\":\"网络签章，请设置用户名和密码.\"}";
                }

                if (!CloudServer.VerifyLogin(this.esignAccount, this.esignPwd))
                    return "{\"Code\":-1, \"Reason\":\"验证用户名" + this.esignAccount + "和密码失败.\"}";
            }

            if ((rs = signImpl.SetReader(param.File.FileName, param.File.FilePaswd)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + rs.ToString() + "\"}";
            }

            int algType = 2; //算法类型
            this.infoTip = "正在读取USBKey中的电子印章...";
            string pkgHash = "";

            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
            {
                //三所的计算后返回证书和电子印章信息
                string e_SES = ESealOper.GetUkeyESeal();
                JObject jObject = (JObject)JsonConvert.DeserializeObject(e_SES);
                if (jObject != null && int.Parse(jObject["Code"].ToString()) == 0)
                {
                    param.Cert.CertId = jObject["CertSN"].ToString();
                    param.Cert.CertB64 = jObject["CertB64"].ToString();
                    string xmlSESeal = jObject["xmlSESeal"].ToString();
                    param.Seal.SealId = jObject["SealId"].ToString();
                    param.Seal.SealData = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlSESeal));
                }
                else
                    return e_SES;
            }
            else
            {
                try
                {
                    //读取USBKEY
                    using (Ukey dev = new Ukey(false))
                    {
                        dev.setDllFile(PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE);
                        dev.Open();
                        if (dev.IsOpenDev)
                        {
                            // The serial number comes from Ukey._curX509Certificate2, the
                            // certificate that the preceding read left on the Ukey class.
                            param.Cert.CertB64 = dev.ReadCertificateBase64();
                            param.Cert.CertId = Ukey._curX509Certificate2.SerialNumber;

                            algType = dev.GetCertAlgType();
                            String SESealInfoB64 = dev.ReadSESealInfo();
                            // An empty seal throws, which the general catch below reports as a
                            // certificate read error.
                            if (String.IsNullOrEmpty(SESealInfoB64)) throw new Exception("UsbKeySign：读取电子印章失败.");

                            // On this path SealData is the base64 of the seal text as read from
                            // the key, while SoftCertSign stores the seal's XML form.
                            param.Seal.SealId = dev.GetSESealID(SESealInfoB64);
                            param.Seal.SealData = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SESealInfoB64));
                        }
                        else
                            return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                    }
                }
                catch (Ukey.ReadError ex)
                {
                    MyLog.WritLog("UsbKeySign中，读取证书异常:" + ex.Message);
                    return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                }
                catch (Exception ex)
                {
                    MyLog.WritLog("UsbKeySign中，读取证书异常:" + ex.Message);
                    return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                }
            }


            param.SId = System.Guid.NewGuid().ToString();
            CloudServer cloudServer = new CloudServer(param, algType, this.esignAccount, this.esignPwd);

            if (param.IsNetSign)
            {
                string jsonStr = cloudServer.VerifySESeal(this.esignAccount, param.Seal.SealId);
                JObject jObject = (JObject)JsonConvert.DeserializeObject(jsonStr);
                if (jObject != null && jObject["Code"] != null && jObject["Code"].ToString() != "0")
                {
                    return "{\"Code\":-1, \"Reason\":\"验证电子公章状态失败:" + jObject["Reason"].ToString() + "\"}";
                }
            }

            byte[] outByte = null;
            // SignType 4 goes to KeywordSign, which signs the document already opened at the top.
            // Other types place one stamp at the request's position.
            if (param.SignType == 4)
            {
                outByte = KeywordSign(param, cloudServer);
            }
            else
            {
                DateTime dateTimeNow = DateTime.Now;
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    DateTime? serverTime = cloudServer.GetServerSignTime();
                    if (serverTime != null)
                    {
                        dateTimeNow = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                        cloudServer.SignInfo.SignDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        return "{\"Code\":-1, \"Reason\":\"网络签章，获取服务器时间失败.\"}";
                    }
                }
                else
                {
                    MyLog.writeZyLogFile("UsbKeySign:03");
                    DateTime? serverTime = CloudServer.GetServerTime();
                    if (serverTime != null)
                    {
                        cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                        DateTime tmpTime = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = tmpTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        //获取服务器时间出错
                        cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                        // The server-time URL is logged so a failed time request can be traced.
                        // Signing continues with the local time.
                        MyLog.WritLog("UsbKeySign中，获取服务器时间失败:" + PdfSignLib.server.config.ServerURLConfig.ZyURIServerTime);
                    }
                    MyLog.writeZyLogFile("UsbKeySign:04");
                }

                if ((rs = signImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
                {
                    return "{\"Code\":-1, \"Reason\":\"执行SetSignatureInfo异常:" + rs.ToString() + "\"}";
                }
                if ((rs = signImpl.CreateSignStamper()) > 0)
                {
                    return "{\"Code\":-1, \"Reason\":\"执行CreateSignStamper异常:" + rs.ToString() + "\"}";
                }

                this.infoTip = "开始签署文件...";

                // The Ga3CardApi sequence below repeats the one in KeywordSign step by step. The
                // difference is that failures here return JSON directly instead of setting
                // errorNum and errorMsg.
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
                {
                    cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");

                    //签章用的pdf文件
                    byte[] plainData = System.Convert.FromBase64String(signImpl.GetFileContent());
                    if (plainData == null)
                    {
                        MyLog.WritLog("UsbKeySign中，获取文件流失败:");
                        return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
                    }

                    //获取待签名数据的摘要
                    this.infoTip = "三所电子印章签署:ESealDigest...";
                    string jsonDigest = ESealOper.ESealDigest(plainData, "");
                    JObject jsonDigestObj = (JObject)JsonConvert.DeserializeObject(jsonDigest);
                    if (jsonDigestObj != null && (int.Parse(jsonDigestObj["Code"].ToString()) == 0))
                    {
                        //获取待签名数据的摘要SM3-HASH
                        cloudServer.SignInfo.HashB64 = jsonDigestObj["HashB64"].ToString();

                        uint ret = 0;
                        bool sig_ret = false;
                        try
                        {
                            //**步骤1：使用本方法/函数之前需要初始化，配置参数；
                            this.infoTip = "三所电子印章签署:EPS_Initialize...";
                            ret = Ga3CardApi.EPS_Initialize(0);
                            if (ret != 0) goto write_error;

                            //**步骤2：获取已经接入的设备列表，一般只返回一个设备，如果有多个设备的，可以让用户选择；
                            IntPtr mszNameList = IntPtr.Zero; // maximum 64 devices plugin. allocate 64KB
                            mszNameList = Marshal.AllocHGlobal(64 * 1024); // 分配空间

                            uint pNum = 0;
                            unsafe
                            {
                                this.infoTip = "三所电子印章签署:EPS_GetDeviceList...";
                                char** pNameList = null;
                                ret = Ga3CardApi.EPS_GetDeviceList(&pNameList, ref pNum, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                                Marshal.FreeHGlobal(mszNameList);
                                if (ret != Ga3CardApi.EPS_OK)//报错打印         
                                    goto write_error;

                                if (pNum > 1)
                                {
                                    ret = 0xE0170027; //"发现不止一个设备";
                                    goto write_error;
                                }
                                if (pNum == 0)
                                {
                                    Ga3CardApi.EPS_Finalize(0);
                                    return "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
                                }
                                char* pDeviceName = *pNameList;

                                //**步骤3：获取当前设备信息，设备类型，设备的信息；
                                this.infoTip = "三所电子印章签署:EPS_GetDeviceInfo...";
                                Ga3CardApi.EPS_DEVICE_INFO device_info = new Ga3CardApi.EPS_DEVICE_INFO();
                                ret = Ga3CardApi.EPS_GetDeviceInfo(pDeviceName, ref device_info, 0);
                                if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                //**步骤4：验证指定的印章服务器和设备当前接入的印章服务器是否匹配；
                                int nSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
                                IntPtr pInfo = IntPtr.Zero;
                                pInfo = Marshal.AllocHGlobal(nSize); // 分配空间
                                int nValue = 0;

                                this.infoTip = "三所电子印章签署:EPS_SealVerify...";
                                ret = Ga3CardApi.EPS_SealVerify(ESealOper.VERIFY_URL, pDeviceName, pInfo, ref nValue, IntPtr.Zero, IntPtr.Zero, 0);
                                Marshal.FreeHGlobal(pInfo);
                                if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                // pin 验证
                                uint retry_num = 6;
                                // A cached PIN that is rejected with the remaining-attempts return
                                // value clears the cache and returns JSON that includes the
                                // remaining count.
                                if (ESealOper.lastUserPinCode != null && ESealOper.lastUserPinCode != "")
                                {
                                    this.infoTip = "三所电子印章签署:EPS_VerifyPIN...";
                                    ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, ESealOper.lastUserPinCode, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);
                                    if (ret != Ga3CardApi.EPS_OK)
                                    {
                                        if (3759603780 == ret)
                                        {
                                            MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n");
                                            ESealOper.lastUserPinCode = null;
                                            jsonDigest = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retry_num + "\"}";
                                            return jsonDigest;
                                        }
                                        goto write_error;
                                    }
                                }
                                else
                                {
                                    while (0 != retry_num)
                                    {
                                        if (device_info.bPinBoardSupport == 1)
                                        {
                                            this.infoTip = "请在设备上输入PIN码...";
                                            MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                                            ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, null, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);
                                        }
                                        else
                                        {
                                            using (InputPinCodeForm dlg = new InputPinCodeForm())
                                            {
                                                dlg.TopMost = true;
                                                dlg.m_passType = "请输入4至16位数字PIN码:";
                                                // Cancelling the PIN dialog ends the request with a
                                                // "user cancelled" JSON reply.
                                                if (dlg.ShowDialog() != DialogResult.OK)
                                                {
                                                    //用户取消操作
                                                    jsonDigest = "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                                                    return jsonDigest;
                                                }

                                                //输入PIN验证...
                                                string pincode = dlg.LastUserPinCode;
                                                this.infoTip = "三所电子印章签署:EPS_VerifyPIN circle...";
                                                if (!Regex.IsMatch(pincode, @"^[0-9]{4,16}$"))
                                                {
                                                    MessageBox.Show("PIN码格式错误");
                                                    continue;
                                                }

                                                ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, pincode, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);

                                                if (ret == Ga3CardApi.EPS_OK) //全局保存上次验证成功密码
                                                    ESealOper.lastUserPinCode = pincode;
                                            }
                                        }

                                        if (ret == Ga3CardApi.EPS_OK)
                                        {
                                            break;
                                        }

                                        this.infoTip = "三所电子印章签署:input PIN error...";
                                        if (3759603780 == ret)
                                        {
                                            DialogResult ontryAgain = MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                                            if (ontryAgain == DialogResult.Cancel)
                                            {
                                                jsonDigest = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retry_num + "\"}";
                                                return jsonDigest;
                                            }
                                        }
                                        else
                                            goto write_error;
                                    }
                                }

                                byte[] ctrl_byte = new byte[1];
                                //**步骤5：读取设备控制信息中是否有签章时验证Key的Hash值，如果有，则计算用户key的hash值，显示到提示框，并让用户根据提示框，检查两者是否一致；
                                this.infoTip = "三所电子印章签署:EPS_ReadExtFile...";
                                ret = Ga3CardApi.EPS_ReadExtFile(pDeviceName, 2, 10000, ctrl_byte, (uint)ctrl_byte.Length, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);

                                if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                uint viewkeyflag = 0;
                                if (ctrl_byte[0] == 1)
                                {
                                    viewkeyflag = (uint)Ga3CardApi.EPS_SIGNATURE_VIEWKEY.SIGNATURE_VIEWKEY_ENABLE_MEN;
                                }

                                string viewHashKeyInfo = "HASH：";
                                if (1 == device_info.bViewSupport && viewkeyflag == 0)
                                {
                                    byte[] signviewhash = new byte[32];
                                    uint uiHashLen = (uint)signviewhash.Length;
                                    Ga3CardApi.EPS_CERT_INFO cert = new Ga3CardApi.EPS_CERT_INFO();
                                    this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle...";
                                    ret = Ga3CardApi.EPS_GetCertInfo(pDeviceName, ref cert, 0);
                                    if (ret == Ga3CardApi.EPS_OK)
                                    {
                                        nSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_CERT_INFO));
                                        IntPtr pCert = IntPtr.Zero;
                                        pCert = Marshal.AllocHGlobal(nSize); // 分配空间
                                        Marshal.StructureToPtr(cert, pCert, false); // 拷贝结构体内容到该空间
                                        this.infoTip = "三所电子印章签署:EPS_Digest circle...";
                                        ret = Ga3CardApi.EPS_Digest(plainData, (uint)plainData.Length, signviewhash, &uiHashLen, pCert, "", 0);
                                        Marshal.FreeHGlobal(pCert);
                                        if (ret == Ga3CardApi.EPS_OK)
                                        {
                                            for (uint k = 16; k < 32; k++)
                                                viewHashKeyInfo += signviewhash[k].ToString("X2");

                                            this.infoTip = "请比对字符串\"" + viewHashKeyInfo + "\",与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮";
                                            MessageBox.Show(viewHashKeyInfo + "\r\n请点击确定后，比对以上字符串与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮");
                                        }
                                    }
                                    else
                                    {
                                        this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle error...";
                                    }
                                }

                                Ga3CardApi.EPS_SIGNATURE_INFO pSig = new Ga3CardApi.EPS_SIGNATURE_INFO();
                                ret = Ga3CardApi.EPS_Sign(ESealOper.TIMESTAMP_URL, pDeviceName, plainData, (uint)plainData.Length, "", ref pSig, IntPtr.Zero, IntPtr.Zero, viewkeyflag);
                                if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                this.infoTip = "三所电子印章签署:签署结束...";

                                byte[] sig = Ga3CardApi.Struct2Bytes(pSig);
                                string pBase64Sig = System.Convert.ToBase64String(sig);
                                cloudServer.SignInfo.SignResult = pBase64Sig;
                                sig_ret = true;

                                Ga3CardApi.EPS_Finalize(0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Ga3CardApi.EPS_Finalize(0);
                            MyLog.WritLog("三所电子印章,签章失败:" + ex.Message);
                            jsonDigest = "{\"Code\":-1, \"Reason\":\"三所电子印章,签章失败:" + ex.Message.Replace("\r\n", " ") + "\"}";
                            return jsonDigest;
                        }

                    // Shared failure exit for this request's device sequence. It returns JSON with
                    // the numeric code and the device's error text.
                    write_error:
                        if (!sig_ret)
                        {
                            string retError = Ga3CardApi.EPS_GetLastErrString(ret);
                            this.infoTip = "三所电子印章签署:EPS_GetLastErrString...";
                            this.infoTip = "三所电子印章签署:failed " + retError;
                            MyLog.WritLog("三所电子印章,签章失败, 错误代码:" + ret + ",错误信息:" + retError);
                            jsonDigest = "{\"Code\":-1, \"Reason\":\"三所电子印章,签章失败, 错误代码:" + ret + ",错误信息:" + retError + "\"}";
                            return jsonDigest;
                        }

                        this.infoTip = "三所电子印章签署:finish";
                    }
                    else
                        return jsonDigest;
                }
                else
                {
                    MyLog.writeZyLogFile("UsbKeySign:05");

                    try
                    {
                        // 签名phash=H(X’），将H(X')传给设备进行安全签名，以避免敏感数据在设备和计算机之间传输
                        byte[] fileByte = signImpl.GetFileByte();
                        if (fileByte == null)
                        {
                            MyLog.WritLog("UsbKeySign中，获取文件流失败:");
                            return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
                        }
                        byte[] hash = DigestAlgorithms.Digest("SM3", fileByte);
                        cloudServer.SignInfo.HashB64 = System.Convert.ToBase64String(hash);
                        using (Ukey dev = new Ukey(false))
                        {
                            dev.setDllFile(PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE);
                            dev.Open();

                            if (dev.IsOpenDev)
                            {
                                if(dev.VerifyUserPin(Ukey.lastUserPinCode)!=0)
                                    return "{\"Code\":-1, \"Reason\":\"验证用户PIN码失败\"}";

                                // The container name comes from the static Ukey._curContainerName
                                // set while the key was opened, where the other Ukey paths call
                                // ReadKeyContainerName.
                                String containerName = Ukey._curContainerName.ToString();
                                byte[] newauthenicattr = GetSignAttrDer(Ukey._curX509Certificate2.RawData, hash, dateTimeNow);

                                uint SignatureLength = 200;
                                byte[] SignatureValue = new byte[200];
                                int signRet = dev.SM2Signature(containerName.Trim(new Char[] { '\0' }), newauthenicattr, newauthenicattr.Length, SignatureValue, ref SignatureLength);
                                if (signRet != 0)
                                    return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";

                                byte[] derBuffer = new byte[SignatureLength];
                                int i = 0;
                                while (i < SignatureLength) { derBuffer[i] = SignatureValue[i]; i++; }

                                String R = "";
                                String S = "";
                                // Same offsets as the other Ukey paths: R from bytes 32–63 and S
                                // from bytes 96–127 of the returned buffer.
                                for (int j = 0; j < 32; j++)
                                {
                                    if (derBuffer.Length > 32 + j) R += derBuffer[32 + j].ToString("X2");
                                    if (derBuffer.Length > 96 + j) S += derBuffer[96 + j].ToString("X2");
                                }

                                byte[] derEncode = DerEncode(new BigInteger(R, 16), new BigInteger(S, 16));

                                cloudServer.SignInfo.SignedAttrB64 = System.Convert.ToBase64String(derEncode);
                            }
                            else
                                return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                        }
                    }
                    catch (Ukey.ReadError rex)
                    {
                        MyLog.WritLog("UsbKeySign中，UKey签署异常:" + rex.Message);
                        return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
                    }
                    catch (Exception ex)
                    {
                        MyLog.WritLog("UsbKeySign中，UKey签署异常:" + ex.Message);
                        return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
                    }

                    // The container is built only when all three inputs are set. For the
                    // Ga3CardApi branch SignedAttrB64 is normally unset, so the EPS_Sign result
                    // stays in SignResult as it is.
                    if (cloudServer.SignInfo.HashB64 != null &&
                        cloudServer.SignInfo.CertB64 != null && cloudServer.SignInfo.SignedAttrB64 != null)
                    {
                        byte[] base64_Cert = System.Convert.FromBase64String(cloudServer.SignInfo.CertB64);
                        byte[] signed_attr = System.Convert.FromBase64String(cloudServer.SignInfo.SignedAttrB64);
                        byte[] base64_Hash = System.Convert.FromBase64String(cloudServer.SignInfo.HashB64);//将SM3-HASH转换为BASE64
                        DateTime signDate = dateTimeNow;

                        byte[] pkcs7_value = new byte[6000];
                        signImpl.PdfGenSig(base64_Cert, signed_attr, base64_Hash, signDate, out pkcs7_value);

                        cloudServer.SignInfo.SignResult = System.Convert.ToBase64String(pkcs7_value);
                    }
                }

                if (!StringUtil.IsNull(timestampURI))
                {
                    string newSignResult = signImpl.AddTimestamp(cloudServer.SignInfo.SignResult, timestampURI);
                    if (StringUtil.IsNull(newSignResult))
                    {
                        MyLog.WritLog("执行AddTimestamp异常:" + rs.ToString());
                        return "{\"Code\":-1, \"Reason\":\"执行AddTimestamp异常:5149\"}";
                    }
                    cloudServer.SignInfo.SignResult = newSignResult;
                }

                if ((rs = signImpl.AddSignData(cloudServer.SignInfo.SignResult, cloudServer.SignInfo.HashB64)) > 0)
                {
                    MyLog.WritLog("执行AddSignData异常:" + rs.ToString());
                    return "{\"Code\":-1, \"Reason\":\"执行AddSignData异常:" + rs.ToString() + "\"}";
                }

                outByte = signImpl.GetOutputByte();
            }

            this.infoTip = "签署文件完成...";
            if (outByte == null) {
                return "{\"Code\":-1, \"Reason\":\"签署pdf文件失败:\"}";
            }

            try
            {               
                // As in SoftCertSign, FileMode.Create truncates, so the input PDF is replaced by
                // its signed version. The chunk loop below writes 1 MiB at a time.
                if (!File.Exists(param.File.FileName)) File.Create(param.File.FileName);
                int writeCount = outByte.Length;
                int offset = 0;
                using (FileStream fss = new FileStream(param.File.FileName, FileMode.Create))
                {
                    while (writeCount > 0)
                    {
                        int writeSize = 1024 * 1024;
                        byte[] tempByte = new byte[1024 * 1024];

                        if ((offset + writeSize) > outByte.Length)
                        {
                            writeSize = outByte.Length - offset;
                            System.Array.Copy(outByte, offset, tempByte, 0, writeSize);
                        }
                        else
                            System.Array.Copy(outByte, offset, tempByte, 0, writeSize);

                        fss.Write(tempByte, 0, writeSize);
                        writeCount = writeCount - 1024 * 1024;
                        offset = offset + 1024 * 1024;
                    }
                }

                // The log is sent after the write, and any failure in sending it is reported as a
                // write failure.
                ExecSendSignLog(cloudServer);
            }
            catch (Exception ex)
            {
                MyLog.WritLog("UsbKeySign中，签署后写入文件失败:" + ex.Message);
                return "{\"Code\":-1, \"Reason\":\"签署后写入文件失败:" + ex.Message + "\"}";
            }

            return "{\"Code\":0, \"Reason\":\"签署成功\", \"Data\":\"" + cloudServer.SignInfo.Sid + "\"}";
        }


        /// <summary>
        /// Builds a FileSignLog for the file just signed from the CloudServer's request and
        /// SignInfo plus this machine's host details, then sends it. SaveSignLogToLocal is attached
        /// to sendSignEvent before sending, so whatever FileSignLog raises through that event is
        /// stored in the local cache.
        /// </summary>
        public void ExecSendSignLog(CloudServer cloudServer)
        {
            FileSignLog signLog = new FileSignLog();
            string outFileName = cloudServer.ParamSign.File.FileName;
            signLog.FilePath = outFileName;
            // The name is the text between the last '\' and the last '.'. For "C:\docs\a.pdf", '\'
            // is at 7 and '.' at 9, so Substring(8, 1) gives "a". A path with no '.' gives a
            // negative length, and Substring throws.
            signLog.FileName = outFileName.Substring(outFileName.LastIndexOf("\\") + 1, outFileName.LastIndexOf(".") - outFileName.LastIndexOf("\\") - 1);
            signLog.SignId = cloudServer.SignInfo.Sid;
            signLog.SealCode = cloudServer.ParamSign.Seal.SealId;

            MyLog.writeZyLogFile("UsbKeySign:17");

            HostInformation hostInfo = new HostInformation();
            hostInfo.LoadFromSystem();

            MyLog.writeZyLogFile("UsbKeySign:18");

            signLog.MainboardId = hostInfo.MainboardId;
            signLog.HostName = hostInfo.HostName;
            // Each host ID list is joined with commas, and a null list leaves its log field unset
            // instead of empty.
            if (hostInfo.LocalIPs != null)
            {
                signLog.ClientIP = string.Join(",", hostInfo.LocalIPs.ToArray());
            }
            if (hostInfo.CpuIds != null)
                signLog.CpuIds = string.Join(",", hostInfo.CpuIds.ToArray());
            if (hostInfo.DiskIds != null)
                signLog.DiskIds = string.Join(",", hostInfo.DiskIds.ToArray());
            signLog.CertSn = cloudServer.ParamSign.Cert.CertId;
            // Local and server sign times come from SignInfo as they were set during signing.
            // SignServerDate may be null when the server time could not be fetched.
            signLog.SignLocalTime = cloudServer.SignInfo.SignDate;
            signLog.SignServerTime = cloudServer.SignInfo.SignServerDate;
            signLog.OriginalFileHash = cloudServer.SignInfo.HashB64;
            signLog.SignatureBytes = cloudServer.SignInfo.SignResult;
            signLog.SignType = cloudServer.ParamSign.SignType;
            signLog.SignPages = cloudServer.ParamSign.File.PosPage;
            signLog.IsActive = 0;

            // SysFlag 1 marks logs from GA3ESeal_Server signing, and 2 marks all other server
            // types.
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
                signLog.SysFlag = 1;
            else
                signLog.SysFlag = 2;

            signLog.sendSignEvent += new FileSignLog.SendSignDelegate(SaveSignLogToLocal);
            signLog.SendSignLog();

        }

        /// <summary>
        /// Signs every PDF matched by "*.pdf" directly in SourceFilePath, without subfolders, using
        /// one seal key read once up front. Each signed copy goes to DestFilePath under its
        /// original name. The first failing file stops the batch with its JSON error, and files
        /// already written stay in place. On success, Data lists the Sids of the signed files.
        /// </summary>
        public string UsbKeySignMutilFiles(string signParams)
        {
            MyLog.WritLog("UsbKeySignMutilFiles:begin");

            this.infoTip = "准备签署文件.";
            ParamSign param = new ParamSign();
            int rs;
            if ((rs = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载签署参数错误:" + rs.ToString() + "\"}";
            }

            //签章服务器类型：0->本地签章;1->本地软证书服务;2->电子签章服务器;3->三所GA3服务;4->云签章服务器
            switch (param.SignServerType)
            {
                case 0:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.Local_Server;
                    break;
                case 1:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.Local_SoftCert_Server;
                    break;
                case 2:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ESign_Server;
                    break;
                case 3:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.GA3ESeal_Server;
                    break;
                case 4:
                    SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ZYSign_Server;
                    break;
            }

            //SKF的dll文件，可为null
            PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE = param.SkfDllFile;

            // Same GA3 gate as UsbKeySign: no network time means no signing, and a network time
            // past utilTime refuses the request.
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
            {
                DateTime? webTimeNow = WebTimeOper.getWebTime();
                DateTime utilTime = new DateTime(2022, 12, 8, 0, 0, 0);
                if (!webTimeNow.HasValue)
                    return "{\"Code\":-1, \"Reason\":\"网络连接失败，请确认当前网络连接正常.\"}";

                if (webTimeNow.Value.CompareTo(utilTime) > 0)
                    return "{\"Code\":-1, \"Reason\":\"签章软件有新版本, 请升级软件.\"}";
            }
            else if (param.IsNetSign)
            {
                //如果是一级印章服务器,需要设置登录账号和密码
                SystemConfig.SYSTEM_SERVER_TYPE = PdfSignLib.pdfsign.config.SystemConfig.ServerType.ESign_Server;

                if (this.esignAccount == null || this.esignPwd == null ||
                    this.esignAccount.Trim() == "" || this.esignPwd.Trim() == "")
                {
                    return "{\"Code\":-1, \"Reason\":\"网络签章，请设置用户名和密码.\"}";
                }

                if (!CloudServer.VerifyLogin(this.esignAccount, this.esignPwd))
                    return "{\"Code\":-1, \"Reason\":\"验证用户名" + this.esignAccount + "和密码失败.\"}";
            }


            int algType = 2; //算法类型
            this.infoTip = "正在读取USBKey中的电子印章...";
            string pkgHash = "";

            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
            {
                //三所的计算后返回证书和电子印章信息
                string e_SES = ESealOper.GetUkeyESeal();
                JObject jObject = (JObject)JsonConvert.DeserializeObject(e_SES);
                if (jObject != null && int.Parse(jObject["Code"].ToString()) == 0)
                {
                    param.Cert.CertId = jObject["CertSN"].ToString();
                    param.Cert.CertB64 = jObject["CertB64"].ToString();
                    string xmlSESeal = jObject["xmlSESeal"].ToString();
                    param.Seal.SealId = jObject["SealId"].ToString();
                    param.Seal.SealData = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlSESeal));
                }
                else
                    return e_SES;
            }
            else
            {
                try
                {
                    //读取USBKEY
                    using (Ukey dev = new Ukey(false))
                    {
                        dev.setDllFile(PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE);
                        dev.Open();
                        if (dev.IsOpenDev)
                        {
                            // The certificate and seal are read once before the loop, so every
                            // file in the batch is signed with the same identity.
                            String containerName = dev.ReadKeyContainerName();
                            param.Cert.CertB64 = dev.ReadCertificateBase64();
                            param.Cert.CertId = Ukey._curX509Certificate2.SerialNumber;

                            algType = dev.GetCertAlgType();
                            String SESealInfoB64 = dev.ReadSESealInfo();
                            if (String.IsNullOrEmpty(SESealInfoB64)) throw new Exception("UsbKeySignMutilFiles：读取电子印章失败.");
                            param.Seal.SealId = dev.GetSESealID(SESealInfoB64);

                            // The image MD5 is computed from the seal text through the Ukey
                            // helper.
                            pkgHash = dev.GetSESealIMGMd5(SESealInfoB64);
                            param.Seal.SealData = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SESealInfoB64));
                        }
                        else
                            return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                    }
                }
                catch (Ukey.ReadError ex)
                {
                    MyLog.WritLog("UsbKeySignMutilFiles，读取证书异常:" + ex.Message);
                    return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                }
                catch (Exception ex)
                {
                    MyLog.WritLog("UsbKeySignMutilFiles，读取证书异常:" + ex.Message);
                    return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                }
            }

            // Collects Sids as ",sid". Two files give ",sidA,sidB", with the leading comma kept in
            // the returned Data.
            String newSeal = "";
            String fileDir = param.File.SourceFilePath;
            DirectoryInfo dirInfo = new DirectoryInfo(fileDir);
            // A missing source folder fails before any file is opened.
            if (!Directory.Exists(param.File.SourceFilePath))
                return "{\"Code\":-1, \"Reason\":\"原目录不存在:" + fileDir + "\"}";

            foreach (FileInfo fileInfo in dirInfo.GetFiles("*.pdf"))
            {
                // Each file gets a new Sid and its own CloudServer, but all of them share the one
                // ParamSign, so values written into param are the same for every file.
                param.SId = System.Guid.NewGuid().ToString();
                CloudServer cloudServer = new CloudServer(param, algType, this.esignAccount, this.esignPwd);

                // Each file is opened with the same password from the request.
                if ((rs = signImpl.SetReader(fileInfo.FullName, param.File.FilePaswd)) > 0)
                {
                    return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + rs.ToString() + "\"}";
                }

                byte[] outByte = null;
                if (param.SignType == 4)
                {
                    // Passing the file's full path makes KeywordSign search that file instead of
                    // param.File.FileName.
                    outByte = KeywordSign(param, cloudServer, fileInfo.FullName);
                }
                else
                {
                    DateTime dateTimeNow = DateTime.Now;
                    if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                    {
                        DateTime? serverTime = cloudServer.GetServerSignTime();
                        if (serverTime != null)
                        {
                            dateTimeNow = Convert.ToDateTime(serverTime);
                            cloudServer.SignInfo.SignServerDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                            cloudServer.SignInfo.SignDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            return "{\"Code\":-1, \"Reason\":\"网络签章，获取服务器时间失败.\"}";
                        }
                    }
                    else
                    {
                        DateTime? serverTime = CloudServer.GetServerTime();
                        if (serverTime != null)
                        {
                            cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                            DateTime tmpTime = Convert.ToDateTime(serverTime);
                            cloudServer.SignInfo.SignServerDate = tmpTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            //获取服务器时间出错
                            cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                    }

                    if ((rs = signImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
                    {
                        return "{\"Code\":-1, \"Reason\":\"执行SetSignatureInfo异常:" + rs.ToString() + "\"}";
                    }
                    if ((rs = signImpl.CreateSignStamper()) > 0)
                    {
                        return "{\"Code\":-1, \"Reason\":\"执行CreateSignStamper异常:" + rs.ToString() + "\"}";
                    }

                    this.infoTip = "开始签署文件...";

                    if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
                    {
                        cloudServer.SignInfo.SignDate = dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss");

                        //签章用的pdf文件
                        byte[] plainData = System.Convert.FromBase64String(signImpl.GetFileContent());
                        if (plainData == null)
                        {
                            MyLog.WritLog("UsbKeySignMutilFiles，获取文件流失败:");
                            return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
                        }

                        //获取待签名数据的摘要
                        this.infoTip = "三所电子印章签署:ESealDigest...";
                        string jsonDigest = ESealOper.ESealDigest(plainData, "");
                        JObject jsonDigestObj = (JObject)JsonConvert.DeserializeObject(jsonDigest);
                        if (jsonDigestObj != null && (int.Parse(jsonDigestObj["Code"].ToString()) == 0))
                        {
                            //获取待签名数据的摘要SM3-HASH
                            cloudServer.SignInfo.HashB64 = jsonDigestObj["HashB64"].ToString();

                            uint ret = 0;
                            bool sig_ret = false;
                            try
                            {
                                //**步骤1：使用本方法/函数之前需要初始化，配置参数；
                                this.infoTip = "三所电子印章签署:EPS_Initialize...";
                                ret = Ga3CardApi.EPS_Initialize(0);
                                if (ret != 0) goto write_error;

                                //**步骤2：获取已经接入的设备列表，一般只返回一个设备，如果有多个设备的，可以让用户选择；
                                IntPtr mszNameList = IntPtr.Zero; // maximum 64 devices plugin. allocate 64KB
                                mszNameList = Marshal.AllocHGlobal(64 * 1024); // 分配空间

                                uint pNum = 0;
                                unsafe
                                {
                                    this.infoTip = "三所电子印章签署:EPS_GetDeviceList...";
                                    char** pNameList = null;
                                    ret = Ga3CardApi.EPS_GetDeviceList(&pNameList, ref pNum, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                                    Marshal.FreeHGlobal(mszNameList);
                                    if (ret != Ga3CardApi.EPS_OK)//报错打印         
                                        goto write_error;

                                    if (pNum > 1)
                                    {
                                        ret = 0xE0170027; //"发现不止一个设备";
                                        goto write_error;
                                    }
                                    if (pNum == 0)
                                    {
                                        Ga3CardApi.EPS_Finalize(0);
                                        return "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
                                    }
                                    char* pDeviceName = *pNameList;

                                    //**步骤3：获取当前设备信息，设备类型，设备的信息；
                                    this.infoTip = "三所电子印章签署:EPS_GetDeviceInfo...";
                                    Ga3CardApi.EPS_DEVICE_INFO device_info = new Ga3CardApi.EPS_DEVICE_INFO();
                                    ret = Ga3CardApi.EPS_GetDeviceInfo(pDeviceName, ref device_info, 0);
                                    if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                    //**步骤4：验证指定的印章服务器和设备当前接入的印章服务器是否匹配；
                                    int nSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
                                    IntPtr pInfo = IntPtr.Zero;
                                    pInfo = Marshal.AllocHGlobal(nSize); // 分配空间
                                    int nValue = 0;

                                    this.infoTip = "三所电子印章签署:EPS_SealVerify...";
                                    ret = Ga3CardApi.EPS_SealVerify(ESealOper.VERIFY_URL, pDeviceName, pInfo, ref nValue, IntPtr.Zero, IntPtr.Zero, 0);
                                    Marshal.FreeHGlobal(pInfo);
                                    if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                    // pin 验证
                                    uint retry_num = 6;
                                    if (ESealOper.lastUserPinCode != null && ESealOper.lastUserPinCode != "")
                                    {
                                        this.infoTip = "三所电子印章签署:EPS_VerifyPIN...";
                                        ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, ESealOper.lastUserPinCode, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);
                                        if (ret != Ga3CardApi.EPS_OK)
                                        {
                                            if (3759603780 == ret)
                                            {
                                                MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n");
                                                ESealOper.lastUserPinCode = null;
                                                jsonDigest = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retry_num + "\"}";
                                                return jsonDigest;
                                            }
                                            goto write_error;
                                        }
                                    }
                                    else
                                    {
                                        while (0 != retry_num)
                                        {
                                            if (device_info.bPinBoardSupport == 1)
                                            {
                                                this.infoTip = "请在设备上输入PIN码...";
                                                MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                                                ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, null, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);
                                            }
                                            else
                                            {
                                                using (InputPinCodeForm dlg = new InputPinCodeForm())
                                                {
                                                    dlg.TopMost = true;
                                                    dlg.m_passType = "请输入4至16位数字PIN码:";
                                                    if (dlg.ShowDialog() != DialogResult.OK)
                                                    {
                                                        //用户取消操作
                                                        jsonDigest = "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                                                        return jsonDigest;
                                                    }

                                                    //输入PIN验证...
                                                    string pincode = dlg.LastUserPinCode;
                                                    this.infoTip = "三所电子印章签署:EPS_VerifyPIN circle...";
                                                    if (!Regex.IsMatch(pincode, @"^[0-9]{4,16}$"))
                                                    {
                                                        MessageBox.Show("PIN码格式错误");
                                                        continue;
                                                    }

                                                    ret = Ga3CardApi.EPS_VerifyPIN(pDeviceName, pincode, &retry_num, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);

                                                    if (ret == Ga3CardApi.EPS_OK) //全局保存上次验证成功密码
                                                        ESealOper.lastUserPinCode = pincode;
                                                }
                                            }

                                            if (ret == Ga3CardApi.EPS_OK)
                                            {
                                                break;
                                            }

                                            this.infoTip = "三所电子印章签署:input PIN error...";
                                            if (3759603780 == ret)
                                            {
                                                DialogResult ontryAgain = MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                                                if (ontryAgain == DialogResult.Cancel)
                                                {
                                                    jsonDigest = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retry_num + "\"}";
                                                    return jsonDigest;
                                                }
                                            }
                                            else
                                                goto write_error;
                                        }
                                    }

                                    byte[] ctrl_byte = new byte[1];
                                    //**步骤5：读取设备控制信息中是否有签章时验证Key的Hash值，如果有，则计算用户key的hash值，显示到提示框，并让用户根据提示框，检查两者是否一致；
                                    this.infoTip = "三所电子印章签署:EPS_ReadExtFile...";
                                    ret = Ga3CardApi.EPS_ReadExtFile(pDeviceName, 2, 10000, ctrl_byte, (uint)ctrl_byte.Length, (uint)Ga3CardApi.EPS_DEVICE_IO_METHOD.DEVICE_IO_METHOD_UI);

                                    if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                    uint viewkeyflag = 0;
                                    if (ctrl_byte[0] == 1)
                                    {
                                        viewkeyflag = (uint)Ga3CardApi.EPS_SIGNATURE_VIEWKEY.SIGNATURE_VIEWKEY_ENABLE_MEN;
                                    }

                                    string viewHashKeyInfo = "HASH：";
                                    if (1 == device_info.bViewSupport && viewkeyflag == 0)
                                    {
                                        byte[] signviewhash = new byte[32];
                                        uint uiHashLen = (uint)signviewhash.Length;
                                        Ga3CardApi.EPS_CERT_INFO cert = new Ga3CardApi.EPS_CERT_INFO();
                                        this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle...";
                                        ret = Ga3CardApi.EPS_GetCertInfo(pDeviceName, ref cert, 0);
                                        if (ret == Ga3CardApi.EPS_OK)
                                        {
                                            nSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_CERT_INFO));
                                            IntPtr pCert = IntPtr.Zero;
                                            pCert = Marshal.AllocHGlobal(nSize); // 分配空间
                                            Marshal.StructureToPtr(cert, pCert, false); // 拷贝结构体内容到该空间
                                            this.infoTip = "三所电子印章签署:EPS_Digest circle...";
                                            ret = Ga3CardApi.EPS_Digest(plainData, (uint)plainData.Length, signviewhash, &uiHashLen, pCert, "", 0);
                                            Marshal.FreeHGlobal(pCert);
                                            if (ret == Ga3CardApi.EPS_OK)
                                            {
                                                for (uint k = 16; k < 32; k++)
                                                    viewHashKeyInfo += signviewhash[k].ToString("X2");

                                                this.infoTip = "请比对字符串\"" + viewHashKeyInfo + "\",与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮";
                                                MessageBox.Show(viewHashKeyInfo + "\r\n请点击确定后，比对以上字符串与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮");
                                            }
                                        }
                                        else
                                        {
                                            this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle error...";
                                        }
                                    }

                                    Ga3CardApi.EPS_SIGNATURE_INFO pSig = new Ga3CardApi.EPS_SIGNATURE_INFO();
                                    ret = Ga3CardApi.EPS_Sign(ESealOper.TIMESTAMP_URL, pDeviceName, plainData, (uint)plainData.Length, "", ref pSig, IntPtr.Zero, IntPtr.Zero, viewkeyflag);
                                    if (ret != Ga3CardApi.EPS_OK) goto write_error;

                                    this.infoTip = "三所电子印章签署:签署结束...";

                                    byte[] sig = Ga3CardApi.Struct2Bytes(pSig);
                                    string pBase64Sig = System.Convert.ToBase64String(sig);
                                    cloudServer.SignInfo.SignResult = pBase64Sig;
                                    sig_ret = true;

                                    Ga3CardApi.EPS_Finalize(0);
                                }
                            }
                            catch (Exception ex)
                            {
                                Ga3CardApi.EPS_Finalize(0);
                                MyLog.WritLog("三所电子印章,签章失败:" + ex.Message);
                                jsonDigest = "{\"Code\":-1, \"Reason\":\"三所电子印章,签章失败:" + ex.Message.Replace("\r\n", " ") + "\"}";
                                return jsonDigest;
                            }

                        write_error:
                            if (!sig_ret)
                            {
                                string retError = Ga3CardApi.EPS_GetLastErrString(ret);
                                this.infoTip = "三所电子印章签署:EPS_GetLastErrString...";
                                this.infoTip = "三所电子印章签署:failed " + retError;
                                MyLog.WritLog("三所电子印章,签章失败, 错误代码:" + ret + ",错误信息:" + retError);
                                jsonDigest = "{\"Code\":-1, \"Reason\":\"三所电子印章,签章失败, 错误代码:" + ret + ",错误信息:" + retError + "\"}";
                                return jsonDigest;
                            }

                            this.infoTip = "三所电子印章签署:finish";
                        }
                        else
                        {
                            return jsonDigest;
                        }
                    }
                    else
                    {
                        try
                        {
                            // 签名phash=H(X’），将H(X')传给设备进行安全签名，以避免敏感数据在设备和计算机之间传输
                            byte[] fileByte = signImpl.GetFileByte();
                            if (fileByte == null)
                            {
                                MyLog.WritLog("UsbKeySignMutilFiles，获取文件流失败:");
                                return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
                            }
                            byte[] hash = DigestAlgorithms.Digest("SM3", fileByte);
                            cloudServer.SignInfo.HashB64 = System.Convert.ToBase64String(hash);
                            using (Ukey dev = new Ukey(false))
                            {
                                dev.setDllFile(PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE);
                                dev.Open();

                                if (dev.IsOpenDev)
                                {
                                    if (dev.VerifyUserPin(Ukey.lastUserPinCode) != 0)
                                        return "{\"Code\":-1, \"Reason\":\"验证用户PIN码失败\"}";

                                    String containerName = dev.ReadKeyContainerName();
                                    byte[] newauthenicattr = GetSignAttrDer(Ukey._curX509Certificate2.RawData, hash, dateTimeNow);

                                    uint SignatureLength = 200;
                                    byte[] SignatureValue = new byte[200];
                                    int signRet = dev.SM2Signature(containerName.Trim(new Char[] { '\0' }), newauthenicattr, newauthenicattr.Length, SignatureValue, ref SignatureLength);
                                    if (signRet != 0)
                                        return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";

                                    byte[] derBuffer = new byte[SignatureLength];
                                    int i = 0;
                                    while (i < SignatureLength) { derBuffer[i] = SignatureValue[i]; i++; }

                                    String R = "";
                                    String S = "";
                                    for (int j = 0; j < 32; j++)
                                    {
                                        if (derBuffer.Length > 32 + j) R += derBuffer[32 + j].ToString("X2");
                                        if (derBuffer.Length > 96 + j) S += derBuffer[96 + j].ToString("X2");
                                    }
                                    byte[] derEncode = DerEncode(new BigInteger(R, 16), new BigInteger(S, 16));

                                    cloudServer.SignInfo.SignedAttrB64 = System.Convert.ToBase64String(derEncode);
                                }
                                else
                                    return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                            }
                        }
                        catch (Ukey.ReadError rex)
                        {
                            MyLog.WritLog("UsbKeySignMutilFiles，UKey签署异常:" + rex.Message);
                            return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("UsbKeySignMutilFiles，UKey签署异常:" + ex.Message);
                            return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
                        }

                        if (cloudServer.SignInfo.HashB64 != null &&
                            cloudServer.SignInfo.CertB64 != null && cloudServer.SignInfo.SignedAttrB64 != null)
                        {
                            byte[] base64_Cert = System.Convert.FromBase64String(cloudServer.SignInfo.CertB64);
                            byte[] signed_attr = System.Convert.FromBase64String(cloudServer.SignInfo.SignedAttrB64);
                            byte[] base64_Hash = System.Convert.FromBase64String(cloudServer.SignInfo.HashB64);//将SM3-HASH转换为BASE64
                            DateTime signDate = dateTimeNow;

                            byte[] pkcs7_value = new byte[6000];
                            signImpl.PdfGenSig(base64_Cert, signed_attr, base64_Hash, signDate, out pkcs7_value);

                            cloudServer.SignInfo.SignResult = System.Convert.ToBase64String(pkcs7_value);
                        }
                    }

                    if (!StringUtil.IsNull(timestampURI))
                    {
                        string newSignResult = signImpl.AddTimestamp(cloudServer.SignInfo.SignResult, timestampURI);
                        if (StringUtil.IsNull(newSignResult))
                        {
                            MyLog.WritLog("执行AddTimestamp异常:" + rs.ToString());
                            return "{\"Code\":-1, \"Reason\":\"执行AddTimestamp异常:5149\"}";
                        }
                        cloudServer.SignInfo.SignResult = newSignResult;
                    }

                    if ((rs = signImpl.AddSignData(cloudServer.SignInfo.SignResult, cloudServer.SignInfo.HashB64)) > 0)
                    {
                        MyLog.WritLog("执行AddSignData异常:" + rs.ToString());
                        return "{\"Code\":-1, \"Reason\":\"执行AddSignData异常:" + rs.ToString() + "\"}";
                    }

                    outByte = signImpl.GetOutputByte();
                    // signImpl is disposed after the output is taken, and the next file is opened
                    // again with SetReader at the top of the loop.
                    signImpl.Dispose();
                }

                this.infoTip = "签署文件完成...";
                if (outByte == null)
                {
                    return "{\"Code\":-1, \"Reason\":\"签署pdf文件失败,请查看日志\"}";
                }

                try
                {
                    // The destination folder is created on demand, and output files with the same
                    // name there are truncated and replaced.
                    if (!Directory.Exists(param.File.DestFilePath))
                        Directory.CreateDirectory(param.File.DestFilePath);

                    // The output path is built by joining DestFilePath, a backslash and the source
                    // file name, so a DestFilePath ending in '\' gives a doubled separator.
                    using (FileStream fss = new FileStream(param.File.DestFilePath + "\\" + fileInfo.Name, FileMode.Create))
                    {
                        int writeCount = outByte.Length;
                        int offset = 0;
                        while (writeCount > 0)
                        {
                            int writeSize = 1024 * 1024;
                            byte[] tempByte = new byte[1024 * 1024];

                            if ((offset + writeSize) > outByte.Length)
                            {
                                writeSize = outByte.Length - offset;
                                System.Array.Copy(outByte, offset, tempByte, 0, writeSize);
                            }
                            else
                                System.Array.Copy(outByte, offset, tempByte, 0, writeSize);

                            fss.Write(tempByte, 0, writeSize);
                            writeCount = writeCount - 1024 * 1024;
                            offset = offset + 1024 * 1024;
                        }
                    }

                    FileSignLog signLog = new FileSignLog();
                    string outFileName = fileInfo.FullName;
                    // The log records the source path, not the destination copy.
                    signLog.FilePath = outFileName;
                    signLog.FileName = outFileName.Substring(outFileName.LastIndexOf("\\") + 1, outFileName.LastIndexOf(".") - outFileName.LastIndexOf("\\") - 1);
                    signLog.SignId = cloudServer.SignInfo.Sid;
                    signLog.SealCode = cloudServer.ParamSign.Seal.SealId;
                    // The Sid is added to the summary only after the file has been written.
                    newSeal = newSeal + "," + cloudServer.SignInfo.Sid;

                    HostInformation hostInfo = new HostInformation();
                    hostInfo.LoadFromSystem();
                    signLog.MainboardId = hostInfo.MainboardId;
                    signLog.HostName = hostInfo.HostName;
                    if (hostInfo.LocalIPs != null)
                    {
                        signLog.ClientIP = string.Join(",", hostInfo.LocalIPs.ToArray());
                    }
                    if (hostInfo.CpuIds != null)
                        signLog.CpuIds = string.Join(",", hostInfo.CpuIds.ToArray());
                    if (hostInfo.DiskIds != null)
                        signLog.DiskIds = string.Join(",", hostInfo.DiskIds.ToArray());
                    signLog.CertSn = cloudServer.ParamSign.Cert.CertId;
                    signLog.SignLocalTime = cloudServer.SignInfo.SignDate;
                    signLog.SignServerTime = cloudServer.SignInfo.SignServerDate;
                    signLog.OriginalFileHash = cloudServer.SignInfo.HashB64;
                    signLog.SignatureBytes = cloudServer.SignInfo.SignResult;
                    signLog.SignType = cloudServer.ParamSign.SignType;
                    signLog.SignPages = cloudServer.ParamSign.File.PosPage;
                    signLog.IsActive = 0;

                    if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
                        signLog.SysFlag = 1;
                    else
                        signLog.SysFlag = 2;

                    signLog.sendSignEvent += new FileSignLog.SendSignDelegate(SaveSignLogToLocal);
                    signLog.SendSignLog();
                }
                catch (Exception ex)
                {
                    MyLog.WritLog("UsbKeySignMutilFiles，签署后写入文件失败:" + ex.Message);
                    return "{\"Code\":-1, \"Reason\":\"签署后写入文件失败:" + ex.Message + "\"}";
                }
            }

            // Reaching here means every matched file was signed and written. An empty folder also
            // returns Code 0, with an empty Data.
            return "{\"Code\":0, \"Reason\":\"多文件批量签署成功,请打开输出文件夹查看签署后文件\", \"Data\":\"" + newSeal + "\"}";
        }


        /// <summary>
        /// Handler for FileSignLog.sendSignEvent. It creates the local SQLite cache when it does
        /// not exist yet, then inserts the log, so the first event also creates the database.
        /// </summary>
        private void SaveSignLogToLocal(FileSignLog signlog)
        {
            if (!ZySignDBCache.IsExistsSqliteDB())
            {
                ZySignDBCache.CreateSqliteDB();
            }

            ZySignDBCache.InsertSignLog(signlog);
        }

        /// <summary>
        /// Server-signed path. It loads the request, fetches the certificate and seal from the
        /// server, registers the signature there, then signs each keyword hit or the single
        /// position through DoSign and writes the output over the input file. It returns the Sid on
        /// success or ERROR_FLAG plus a code on failure.
        /// </summary>
        public string CloudSign(string signParams)
        {
            ParamSign param = new ParamSign();
            int rs;
            if ((rs = param.LoadByXML(signParams)) > 0)
            {
                return ERROR_FLAG + rs.ToString();
            }

            // This constructor takes no algorithm type, unlike the ones used by the USB-key and
            // soft-certificate paths.
            CloudServer cloudServer = new CloudServer(param, this.esignAccount, this.esignPwd);

            // Order matters: the certificate and seal must be in SignInfo before AddSignToServer,
            // and the signature is registered on the server before the PDF is touched. Each
            // positive code stops the call.
            if((rs = cloudServer.GetCertFromServer()) > 0)
            {
                return ERROR_FLAG + rs.ToString();
            }

            if ((rs = cloudServer.GetSealFromServer()) > 0) {
                return ERROR_FLAG + rs.ToString();    
            }

            if ((rs = cloudServer.AddSignToServer()) > 0) {
                return ERROR_FLAG + rs.ToString();                
            }

            byte[] outByte = null;
            if (param.SignType == 4)
            {
                outByte = CloudKeywordSign(param, cloudServer);
            }
            else
            {
                outByte = DoSignFile(cloudServer, param.File.FileName);
            }

            if (outByte == null)
            {
                // A signing failure gives this plain message without the ERROR_FLAG prefix. The
                // detail is in errorNum and errorMsg.
                return "签署失败，请查看日志";
            }

            try
            {
                // The output replaces the input file in one Write call. A write failure returns
                // ERROR_FLAG followed by 3001.
                FileStream fss = new FileStream(param.File.FileName, FileMode.Create);
                fss.Write(outByte, 0, outByte.Length);
                fss.Flush();
                fss.Close();
            }
            catch (Exception) { return ERROR_FLAG + "3001"; }

            return cloudServer.SignInfo.Sid;//成功返回签署ID
            
        }

        public void SetRemoteServerUrl(string serverUrls, string serverUrl,string token)
        {
            // The token is masked in the log line, and the URLs are logged as given.
            Zalriza.Common.MyLog.writeZyLogFile("SetRemoteServerUrl方法:serverUrls=" + serverUrls + "^^serverUrl=" + serverUrl + "^^token=" + (string.IsNullOrEmpty(token) ? "" : "******"));

            // An empty string keeps the current value. Any other value, including null, overwrites
            // the static setting.
            if (serverUrl != "") ServerURLConfig.SERVER_URL = serverUrl;
            if (serverUrls != "") ServerURLConfig.SERVER_URL_LIST = serverUrls;
            if (token != "") ServerURLConfig.TOKEN = token;
        }

        /// <summary>
        /// Stores the host and port for later server calls and clears SERVER_URL. A null or empty
        /// host, or a port of 0 or less, returns 5100 and changes nothing.
        /// </summary>
        public int SetRemoteServer(string serverHost, int port)
        {
            if (string.IsNullOrEmpty(serverHost) || !(port > 0))
            {
                return 5100;
            }
            ServerURLConfig.SERVER_HOST = serverHost;
            ServerURLConfig.SERVER_PORT = port;
            ServerURLConfig.SERVER_URL = "";
            return 0;
        }

        /// <summary>
        /// Forwards the mobile number to CloudServer.SendSignPwd. An empty number gives 5100, and
        /// any positive code from the server call is returned as is.
        /// </summary>
        public int SendSignPwd(string mobile)
        {
            if (string.IsNullOrEmpty(mobile))
            {
                return 5100;
            }

            PdfSignLib.server.CloudServer cloudServer = new PdfSignLib.server.CloudServer();
            int rs;
            if ((rs = cloudServer.SendSignPwd(mobile)) > 0)
            {
                return rs;
            }
            return 0;//成功
        }

        /// <summary>
        /// Returns "" when either argument is empty. Otherwise it returns the "page,x,y|..." hit
        /// list that the keyword signing paths split.
        /// </summary>
        public String SearchKeyword(string fileName, string keyword)
        {
            if (String.IsNullOrEmpty(fileName) || String.IsNullOrEmpty(keyword))
                return "";

            return signImpl.SearchKeyword(fileName, keyword);
        }

        /// <summary>
        /// Like CloudSign, except the seal is an image rendered from param.Seal.ApproveText with
        /// the requested font and size, then uploaded. The image must be uploaded before
        /// AddSignToServer registers the signature.
        /// </summary>
        public string CloudApprove(string signParams)
        {
            ParamSign param = new ParamSign();
            int rs;
            if ((rs = param.LoadByXML(signParams)) > 0)
            {
                return ERROR_FLAG + rs.ToString();
            }

            CloudServer cloudServer = new CloudServer(param, this.esignAccount, this.esignPwd);
            if ((rs = cloudServer.GetCertFromServer()) > 0)
            {
                return ERROR_FLAG + rs.ToString();
            }

            String sealPath = signImpl.GenerateImage(param.Seal.ApproveText, param.Seal.FontType,
                                            param.Seal.FontSize, "", param.Seal.Width, param.Seal.Height);
            
            // No image path means rendering failed, reported as ERROR_FLAG followed by 5146.
            if (String.IsNullOrEmpty(sealPath)) {
                return ERROR_FLAG + "5146";
            }
            if ((rs = cloudServer.UploadSealToServer(sealPath)) > 0) {
                return ERROR_FLAG + rs.ToString();
            }

            if ((rs = cloudServer.AddSignToServer()) > 0) {
                return ERROR_FLAG + rs.ToString();
            }

            byte[] outByte = null;
            if (param.SignType == 4)
            {
                outByte = CloudKeywordSign(param, cloudServer);
            }
            else
            {
                outByte = DoSignFile(cloudServer, param.File.FileName);
            }
            if (outByte == null) {
                // As in CloudSign, this failure message carries no ERROR_FLAG prefix.
                return "签署失败,请查看日志文件";
            }

            try
            {
                FileStream fss = new FileStream(param.File.FileName, FileMode.Create);
                fss.Write(outByte, 0, outByte.Length);
                fss.Flush();
                fss.Close();
            }
            catch (Exception) { return ERROR_FLAG + "3001"; }
            return cloudServer.SignInfo.Sid;//成功返回签署ID
        }

        /// <summary>
        /// Stores the account and password used by net signing and passed to every CloudServer.
        /// Either one empty gives 5100 and leaves both fields unchanged.
        /// </summary>
        public int SetAppAccount(String account,String password)
        {
            if (String.IsNullOrEmpty(account) || String.IsNullOrEmpty(password)) {
                return 5100;
            }
            
            this.esignAccount = account;
            this.esignPwd = password;
            return 0;
        }

        public int SetSignProject(String projectFlag) {
            if (String.IsNullOrEmpty(projectFlag)) {
                return 5100;
            }
            
            this.projectFlag = projectFlag;
            return 0;
        }

        /// <summary>
        /// Empty path gives "". Otherwise it returns whatever signImpl.GetAllSignature reports for
        /// the file.
        /// </summary>
        public String SignatureInfo(String filePath)
        {
            if (String.IsNullOrEmpty(filePath))
                return "";

            return signImpl.GetAllSignature(filePath);
        }


        /// <summary>
        /// Empty arguments give 5100, and any nonzero result from the converter becomes 8002, so
        /// the converter's own code is not passed back.
        /// </summary>
        public int ConvertWordToPdf(string srcFilePath, string dstFilePath)
        {
            if (String.IsNullOrEmpty(srcFilePath) || String.IsNullOrEmpty(dstFilePath))
            {
                return 5100;
            }
            int rs;
            if ((rs = signImpl.ConvertWordToPdf(srcFilePath, dstFilePath)) != 0)
            {
                return 8002;
            }
            return 0;
        }

        public string GetErrorMsg(int errorCode)
        {
            ErrorMsg errMsg = new ErrorMsg();
            return errMsg.GetErrorMsg(errorCode);
        }

        /// <summary>
        /// Loads the template from templatePath, then fills it with data into outPath. The first
        /// positive code from either step is returned.
        /// </summary>
        public int Convert2PDFJson(string templatePath, string data, string outPath)
        {
            Template oTemplate = new Template();
            int rs;
            if ((rs = oTemplate.LoadByXML(templatePath)) > 0)
            {
                return rs;
            }
            if ((rs = oTemplate.CreatePDFJSON(outPath, data)) > 0)
            {
                return rs;
            }
            return 0;
        }

        /// <summary>
        /// An empty or null URL turns the timestamp step off in every signing path. Always returns
        /// 0.
        /// </summary>
        public int SetTimestamp(string tsurl) {
            this.timestampURI = tsurl;
            return 0;
        }

        /// <summary>
        /// Returns the bytes prepared on the shared signImpl, for example by BeginSign, so an
        /// external signer can hash them.
        /// </summary>
        public byte[] GetFileContentByte()
        {
            if (signImpl == null) return null;
            return signImpl.GetFileByte();
        }


        /// <summary>
        /// Prepares a stamp on a private engine and returns the prepared content as base64 in Data.
        /// The shared signImpl and any pending BeginSign state are not touched.
        /// </summary>
        public string GetFileContentB64(string signParams)
        {
            // This local variable hides the field, so everything below works on its own engine,
            // which is disposed before returning.
            PDFSignLibInterface signImpl = new PDFSignLibImpl();
            String output = "{\"Code\":-1, \"Reason\":\"签署文件失败\"}";
            ParamSign param = new ParamSign();
            int rs;
            if ((rs = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载参数错误:" + rs.ToString() + "\"}";
            }

            // Algorithm type 2 is fixed here, the same default the signing methods start from.
            CloudServer cloudServer = new CloudServer(param, 2, this.esignAccount, this.esignPwd);

            if ((rs = signImpl.SetReader(param.File.FileName, param.File.FilePaswd)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + rs.ToString() + "\"}";
            }

            if ((rs = signImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
            {
                return "{\"Code\":" + rs.ToString() + ", \"Reason\":\"设置签章信息失败\", \"Data\":\"\"}";
            }

            if ((rs = signImpl.CreateSignStamper()) > 0)
            {
                return "{\"Code\":" + rs.ToString() + ", \"Reason\":\"创建签章戳失败\", \"Data\":\"\"}";
            }

            String hashContent = signImpl.GetFileContent();
            // The base64 content is placed into the JSON text as is, with no escaping.
            output = "{\"Code\":0, \"Reason\":\"success\", \"Data\":\"" + hashContent + "\"}";
            
            signImpl.Dispose();
            return output;
        }

        /// <summary>
        /// First half of an external signing. It opens the PDF on the shared signImpl, places the
        /// stamp at the keyword hit or the request's position, records the server time when
        /// available, and builds the stamper. The caller then signs the prepared content itself,
        /// for example hashing GetFileContentByte with ComputeDigestHash and building attributes
        /// with GetSignAttrDer, and finishes with EndSign on the same instance.
        /// </summary>
        public string BeginSign(string signParams)
        {
            ParamSign param = new ParamSign();
            int rs;
            if ((rs = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载参数错误:" + rs.ToString() + "\"}";
            }

            // The CloudServer is kept in m_cloudServer so that EndSign can reuse its SignInfo.
            m_cloudServer = new CloudServer(param, 2, this.esignAccount, this.esignPwd);
            if ((rs = signImpl.SetReader(param.File.FileName, param.File.FilePaswd)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + rs.ToString() + "\"}";
            }

            byte[] outByte = null;
            if (param.SignType == 4)
            {
                // The page signs one digest, so the stamper goes to the first keyword hit, moved
                // by the caller's offset as in KeywordSign.
                String[] pos = SearchKeyword(param.File.FileName, param.File.Keyword).Split('|')[0].Split(',');
                // An empty search result splits to a single empty field, so pos.Length is 1 and
                // the call returns 5145. For "2,100,200|5,1,1", only "2,100,200" is used.
                if (pos.Length != 3)
                {
                    return "{\"Code\":5145, \"Reason\":\"关键字为空\", \"Data\":\"\"}";
                }
                m_cloudServer.SignInfo.SignType = 1;
                m_cloudServer.SignInfo.PosPage = pos[0];
                m_cloudServer.SignInfo.PosX = Convert.ToSingle(pos[1]) + param.File.PosX;
                m_cloudServer.SignInfo.PosY = Convert.ToSingle(pos[2]) + param.File.PosY;
            }
            {
                // This block runs for every sign type. A missing server time only leaves
                // SignServerDate unset and does not fail.
                DateTime? serverTime = CloudServer.GetServerTime();
                if (serverTime != null)
                {
                    DateTime tmpTime = Convert.ToDateTime(serverTime);
                    m_cloudServer.SignInfo.SignServerDate = tmpTime.ToString("yyyy-MM-dd HH:mm:ss");
                }

                if ((rs = signImpl.SetSignatureInfo(m_cloudServer.SignInfo.ToSignXMLString())) > 0)
                {
                    return "{\"Code\":" + rs.ToString() + ", \"Reason\":\"设置签章信息失败\", \"Data\":\"\"}";
                }

                if ((rs = signImpl.CreateSignStamper()) > 0)
                {
                    return "{\"Code\":" + rs.ToString() + ", \"Reason\":\"创建签章戳失败\", \"Data\":\"\"}";
                }
            }

            // Success only means the stamper is ready. No signature has been made and no file
            // written.
            return "{\"Code\":0, \"Reason\":\"开始签署成功\", \"Data\":\"\"}";

        }

        /// <summary>
        /// Second half of the external signing. It takes the externally computed hash and DER
        /// signature, builds the container with PdfGenSig, optionally timestamps it, and embeds it
        /// in the document BeginSign prepared. It returns JSON with the Sid, the SignInfo XML, the
        /// whole signed PDF as base64 and the signature. Nothing is written to disk.
        /// </summary>
        public string EndSign(string hashB64, string signedAttrB64, string fileName)
        {
            // Without a prior BeginSign on this instance, the call stops with 4001.
            if (!(m_cloudServer != null && m_cloudServer.ParamSign != null) || m_cloudServer.SignInfo == null)
                return "{\"Code\":" + 4001 + ", \"Reason\":\"参数错误\", \"Data\":\"\"}";

            if (signImpl == null)
                return "{\"Code\":" + 5001 + ", \"Reason\":\"参数错误\", \"Data\":\"\"}";


            int rs;
            String fileContentB64;
            if (fileName == null || string.IsNullOrEmpty(fileName))
                fileName = m_cloudServer.ParamSign.File.FileName;

            // Both values are required. Missing either returns 5002 before any signing state
            // changes.
            if (!string.IsNullOrEmpty(hashB64) && !string.IsNullOrEmpty(signedAttrB64))
            {
                m_cloudServer.SignInfo.HashB64 = hashB64;
                m_cloudServer.SignInfo.SignedAttrB64 = signedAttrB64;
            }
            else
                return "{\"Code\":" + 5002 + ", \"Reason\":\"传入参数错误\", \"Data\":\"\"}";



            // CertB64 must already be in SignInfo from the request used by BeginSign. Otherwise no
            // container is built and SignResult keeps its earlier value.
            if (m_cloudServer.SignInfo.HashB64 != null &&
                   m_cloudServer.SignInfo.CertB64 != null && m_cloudServer.SignInfo.SignedAttrB64 != null)
            {
                byte[] base64_Cert = System.Convert.FromBase64String(m_cloudServer.SignInfo.CertB64);
                byte[] signed_attr = System.Convert.FromBase64String(m_cloudServer.SignInfo.SignedAttrB64);
                byte[] base64_Hash = System.Convert.FromBase64String(m_cloudServer.SignInfo.HashB64);//将SM3-HASH转换为BASE64
                // SignDate is parsed as a date. It should be the same time the caller put into the
                // authenticated attributes, or the container's date will not match what was
                // signed.
                DateTime signDate = DateTime.Parse(m_cloudServer.SignInfo.SignDate);

                byte[] pkcs7_value = new byte[6000];
                signImpl.PdfGenSig(base64_Cert, signed_attr, base64_Hash, signDate, out pkcs7_value);

                m_cloudServer.SignInfo.SignResult = System.Convert.ToBase64String(pkcs7_value);
            }

            if (!StringUtil.IsNull(timestampURI))
            {
                string newSignResult = signImpl.AddTimestamp(m_cloudServer.SignInfo.SignResult, timestampURI);
                if (StringUtil.IsNull(newSignResult))
                {
                    return "{\"Code\":" + 5149.ToString() + ", \"Reason\":\"参数错误\", \"Data\":\"\"}";
                }
                m_cloudServer.SignInfo.SignResult = newSignResult;
            }

            if ((rs = signImpl.AddSignData(m_cloudServer.SignInfo.SignResult, m_cloudServer.SignInfo.HashB64)) > 0)
            {
                return "{\"Code\":" + rs.ToString() + ", \"Reason\":\"添加签名值失败\", \"Data\":\"\"}";
            }

            // The sign date written into the file replaces SignInfo.SignDate, so the SignXmlInfo
            // returned below shows the embedded date.
            m_cloudServer.SignInfo.SignDate = signImpl.GetSignDate();

            fileContentB64 = signImpl.GetOutputB64();
            // Values are placed into the JSON as is. The base64 parts need no escaping, but the
            // SignInfo XML is not escaped either.
            return "{\"Code\":0, \"Reason\":\"签章成功\", \"Data\":\"\", \"SignId\":\"" + m_cloudServer.SignInfo.Sid +
                "\", \"SignXmlInfo\":\"" + m_cloudServer.SignInfo.ToSignXMLString() + "\", \"FileContentB64\":\"" + fileContentB64 +
                "\", \"SignData\":\"" + m_cloudServer.SignInfo.SignResult + "\"}";

        }


        /// <summary>
        /// Adds a QR code with the given text at page and position, using the password for the
        /// document. The base64 result replaces the file at filePath. A null or invalid base64
        /// result makes the decoding throw, which is reported as Code -1 with the message.
        /// </summary>
        public string AddQRCode(string filePath, string filePwd, string text, int page, float posX, float posY, int xrefId)
        {
            signImpl.SetPdfPassword(filePwd);
            string qrcode = signImpl.AddQRCode(filePath, text, page, posX, posY, xrefId);

            try
            {
                byte[] btData = System.Convert.FromBase64String(qrcode);
                using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                {
                    fs.Write(btData, 0, btData.Length);
                }
                return "{\"Code\":0, \"Reason\":\"二维码添加成功\"}";
            }
            catch (Exception ex)
            {
                return "{\"Code\":-1, \"Reason\":\"添加二维码失败:" + ex.Message + "\"}";
            }
        }

        /// <summary>
        /// Sends a log for a removed signature, filled from the signature's XML info and this
        /// machine's host details. The log gets a new SignId, SignType 99, and empty hash and
        /// signature fields. Invalid XML makes LoadXml throw, and the exception reaches the caller.
        /// </summary>
        public void ExecSendDeleteSignLog(String fileName, String signInfoXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(signInfoXml);
            MyLog.WritLog("加载xml文件");

            FileSignLog signLog = new FileSignLog();
            string outFileName = fileName;
            signLog.FilePath = outFileName;
            signLog.FileName = outFileName.Substring(outFileName.LastIndexOf("\\") + 1, outFileName.LastIndexOf(".") - outFileName.LastIndexOf("\\") - 1);
            signLog.SignId = System.Guid.NewGuid().ToString();
            // SealCode is filled from the /signInfo/signId node, and the signer's serial, dates
            // and page come from the sibling nodes read below.
            signLog.SealCode = XmlUtil.GetSingleNodeText(doc, "/signInfo/signId");

            HostInformation hostInfo = new HostInformation();
            hostInfo.LoadFromSystem();
            signLog.MainboardId = hostInfo.MainboardId;
            signLog.HostName = hostInfo.HostName;
            if (hostInfo.LocalIPs != null)
            {
                signLog.ClientIP = string.Join(",", hostInfo.LocalIPs.ToArray());
            }
            if (hostInfo.CpuIds != null)
                signLog.CpuIds = string.Join(",", hostInfo.CpuIds.ToArray());
            if (hostInfo.DiskIds != null)
                signLog.DiskIds = string.Join(",", hostInfo.DiskIds.ToArray());
            signLog.CertSn = XmlUtil.GetSingleNodeText(doc, "/signInfo/certsn");
            signLog.SignLocalTime = XmlUtil.GetSingleNodeText(doc, "/signInfo/signDate");
            signLog.SignServerTime = XmlUtil.GetSingleNodeText(doc, "/signInfo/signServerDate");
            signLog.OriginalFileHash = "";
            signLog.SignatureBytes = "";
            signLog.SignType = 99;
            signLog.SignPages = XmlUtil.GetSingleNodeText(doc, "/signInfo/pageno");
            signLog.IsActive = 0;

            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
                signLog.SysFlag = 1;
            else
                signLog.SysFlag = 2;

            signLog.sendSignEvent += new FileSignLog.SendSignDelegate(SaveSignLogToLocal);
            signLog.SendSignLog();

            MyLog.WritLog("发送日志");

        }

        /// <summary>
        /// Removes the signature at xrefId after reading the signer certificate from the key. It
        /// returns 10 when no certificate could be read, 11 when IsSignature reports a nonzero
        /// type, and otherwise the code from signImpl.DeleteSignature. A deletion log is sent only
        /// on 0.
        /// </summary>
        public int DeleteSignature(string filePath, string filePwd, int xrefId)
        {
            signImpl.SetPdfPassword(filePwd);

            String CertB64 = "";
            //读取USBKEY
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
            {
                // For GA3ESeal_Server the certificate comes from ESealOper.GetUsbKeySignCert as
                // JSON, and any nonzero Code gives 10.
                string certInfoStr = ESealOper.GetUsbKeySignCert();
                JObject jObject = (JObject)JsonConvert.DeserializeObject(certInfoStr);
                if (jObject != null && int.Parse(jObject["Code"].ToString()) == 0)
                {
                    CertB64 = jObject["CertB64"].ToString();
                }
                else
                    return 10;
            }
            else
            {
                try
                {
                    // Only Ukey.ReadError is caught here. If the device does not open, CertB64
                    // stays empty and the check below returns 10.
                    using (Ukey dev = new Ukey(false))
                    {
                        dev.setDllFile(PdfSignLib.pdfsign.config.SystemConfig.SKF_DLL_FILE);
                        dev.Open();
                        if (dev.IsOpenDev)
                        {
                            String containerName = dev.ReadKeyContainerName();
                            CertB64 = dev.ReadCertificateBase64();
                        }
                    }
                }
                catch (Ukey.ReadError ex)
                {
                    MyLog.WritLog("DeleteSignature中，失败:" + ex.Message);
                    return 10;
                }
            }
            if (CertB64 == "")
                return 10;

            // Deletion goes ahead only when IsSignature returns 0 for this xrefId. Any other
            // result returns 11 before anything is changed.
            int signType = signImpl.IsSignature(filePath, xrefId);
            if (signType != 0)
                return 11;

            // The signature's XML info is read before deletion so that the deletion log can be
            // built from it afterwards.
            string signXmlInfo = signImpl.GetSignatureInfo(filePath, xrefId);
            MyLog.WritLog("获取签章信息");

            // The key's certificate is passed to the engine, which decides whether this signature
            // may be removed.
            int rs = signImpl.DeleteSignature(filePath, xrefId, CertB64);
            if (rs == 0)
            {
                MyLog.WritLog("签章删除完成");
                ExecSendDeleteSignLog(filePath, signXmlInfo);
            }
            return rs;
        }

        /// <summary>
        /// The password is set on the shared signImpl and stays there for later calls on this
        /// instance.
        /// </summary>
        public int IsSignature(string filePath, string filePwd, int xrefId)
        {
            signImpl.SetPdfPassword(filePwd);

            return signImpl.IsSignature(filePath, xrefId);
        }

        /// <summary>
        /// Returns the xref ID of the last signature as reported by the engine, after the password
        /// has been set.
        /// </summary>
        public long GetLastSignatureXrefId(string filePath, string filePwd)
        {
            signImpl.SetPdfPassword(filePwd);

            return signImpl.GetLastSignatureXrefId(filePath);
        }

        /// <summary>
        /// Returns the engine's list of signature IDs for the file. CleanSignLogCache and
        /// SyncSignLogCache pass this text straight to the cache.
        /// </summary>
        public string GetAllSignId(string filePath, string filePwd)
        {
            signImpl.SetPdfPassword(filePwd);

            return signImpl.GetAllSignId(filePath);
        }


        /// <summary>
        /// Passes all signature IDs of the file to ZySignDBCache.CleanSignLogCache, and does
        /// nothing when there are none. Always returns "".
        /// </summary>
        public string CleanSignLogCache(string filePath, string filePwd)
        {
            signImpl.SetPdfPassword(filePwd);

            string signIDs = signImpl.GetAllSignId(filePath);
            if (signIDs != "")
            {
                ZySignDBCache.CleanSignLogCache(signIDs);
            }
            return "";
        }

        /// <summary>
        /// Uploads cached logs for this file's signature IDs to ZyURIFileSignInfo as form fields.
        /// Rows the server accepts with Code 0 are marked through UpdateSignLogCache, and the
        /// others stay for a later sync. Each row is tried separately, so one failure is logged and
        /// the loop moves on.
        /// </summary>
        public void SyncSignLogCache(string filePath, string filePwd)
        {
            signImpl.SetPdfPassword(filePwd);

            string signIDs = signImpl.GetAllSignId(filePath);
            // A file with no signatures returns before the cache is touched.
            if (signIDs == "")
            {
                return;
            }

            try
            {
                // UpdateUnSignLogCache runs on the ID list before the query, so its changes are
                // already in place when the rows to upload are chosen.
                ZySignDBCache.UpdateUnSignLogCache(signIDs);

                DataTable table = new DataTable();
                table = ZySignDBCache.QuerySignLogCache(signIDs);
                foreach (DataRow row in table.Rows)
                {
                    try
                    {
                        String postData = "";
                        Dictionary<string, object> map = new Dictionary<string, object>();
                        foreach (DataColumn col in table.Columns)
                        {
                            map.Add(col.ColumnName, row[col.ColumnName]);

                            // Each column becomes name=value, joined with '&' and URL-encoded as
                            // UTF-8. DBNull cells turn into empty strings through ToString, and a
                            // row with columns A and B gives "A=..&B=..".
                            if (postData == "")
                                postData = col.ColumnName + "=" + HttpHelper.UrlEncode(row[col.ColumnName]?.ToString(), "UTF-8");
                            else
                                postData = postData + "&" + col.ColumnName + "=" + HttpHelper.UrlEncode(row[col.ColumnName]?.ToString(), "UTF-8");
                        }

                        HttpHelper http = new HttpHelper();
                        HttpItem item = new HttpItem()
                        {
                            URL = ServerURLConfig.ZyURIFileSignInfo,
                            Encoding = System.Text.Encoding.UTF8,
                            Method = "POST",
                            ContentType = "application/x-www-form-urlencoded",
                            Postdata = postData
                        };

                        HttpResult result = http.GetHtml(item);
                        // Only HTTP 200 is read as JSON. Other statuses are logged with the status
                        // text, and the row stays unmarked.
                        if (result.StatusCode == HttpStatusCode.OK)
                        {
                            string _html = result.Html;//获取html

                            ReturnValBase jsonObj = JsonConvert.DeserializeObject<ReturnValBase>(_html);
                            // A nonzero Code logs the row ID, the URL and the full form body, and
                            // leaves the row to be retried.
                            if (jsonObj.Code != 0)
                            {
                                MyLog.WritLog(row["SignId"].ToString() + "签章记录, 上传失败:" + jsonObj.Reason);
                                MyLog.WritLog(ServerURLConfig.ZyURIFileSignInfo);
                                MyLog.WritLog(postData);
                            }
                            else
                            {
                                ZySignDBCache.UpdateSignLogCache(row["SignId"].ToString());
                            }
                        }
                        else
                            MyLog.WritLog(row["SignId"].ToString() + "签章记录, 上传" + ServerURLConfig.ZyURIFileSignInfo + "失败:" + result.StatusDescription);
                    }
                    catch (Exception ex)
                    {
                        MyLog.WritLog("执行SyncSignLogCache, 上传记录失败:" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog.WritLog("执行SyncSignLogCache, 失败:" + ex.Message);
            }

            return;
        }

        /// <summary>
        /// Uploads every cached row, using an empty ID list, to ZyURIFileSignInfo as JSON with the
        /// configured token. It succeeds only when the reply's code is 200, not 0 as in the
        /// per-file overload. Each row is sent and marked separately, so one failure does not stop
        /// the others.
        /// </summary>
        public void SyncSignLogCache()
        {
            try
            {
                ZySignDBCache.UpdateUnSignLogCache("");

                DataTable table = new DataTable();
                table = ZySignDBCache.QuerySignLogCache("");
                foreach (DataRow row in table.Rows)
                {
                    try
                    {
                        String postData = "";
                        Dictionary<string, object> map = new Dictionary<string, object>();

                        Dictionary<string, object> dicRow = new Dictionary<string, object>();
                        foreach (DataColumn col in table.Columns)
                        {
                            dicRow.Add(col.ColumnName, row[col.ColumnName]);
                        }
                        // The whole row is serialized as one JSON object keyed by column name.
                        // This is the body format this overload sends, unlike the form body of the
                        // per-file overload.
                        postData = JsonConvert.SerializeObject(dicRow);

                        string uri = ServerURLConfig.ZyURIFileSignInfo;
                        HttpHelper http = new HttpHelper();
                        // Token type 1 with ServerURLConfig.TOKEN is set per request, so a token
                        // changed through SetRemoteServerUrl applies on the next sync.
                        http.setTokenType(1, ServerURLConfig.TOKEN);

                        HttpItem item = new HttpItem()
                        {
                            URL = uri,
                            Encoding = System.Text.Encoding.UTF8,
                            Method = "POST",
                            ContentType = "application/json; charset=UTF-8",
                            Postdata = postData
                        };

                        HttpResult result = http.GetHtml(item);
                        if (result.StatusCode == HttpStatusCode.OK)
                        {
                            string _html = result.Html;//获取html

                            BladexReturnValBase<Object> jsonObj = JsonConvert.DeserializeObject<BladexReturnValBase<Object>>(_html);
                            // Any code other than 200 logs the server's msg and leaves the row
                            // unmarked for the next sync.
                            if (jsonObj.code != 200)
                            {
                                MyLog.WritLog(row["SignId"].ToString() + "签章记录, 上传失败:" + jsonObj.msg);
                            }
                            else
                            {
                                ZySignDBCache.UpdateSignLogCache(row["SignId"].ToString());
                            }
                        }
                        else
                            MyLog.WritLog(row["SignId"].ToString() + "签章记录, 上传" + ServerURLConfig.ZyURIFileSignInfo + "失败:" + result.StatusDescription);
                    }
                    catch (Exception ex)
                    {
                        MyLog.WritLog("执行SyncSignLogCache, 上传记录失败:" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog.WritLog("执行SyncSignLogCache, 失败:" + ex.Message);
            }

            return;
        }

        /// <summary>
        /// Shows the sign log cache viewer for the given database file as a modal dialog, which
        /// blocks the calling thread until the user closes it.
        /// </summary>
        public void ViewSignCacheDlg(string sqlitDBFile)
        {
            SESealSignLogForm dlg = new SESealSignLogForm();
            dlg.sqlitDBFile = sqlitDBFile;
            dlg.ShowDialog();
        }
    }
}
