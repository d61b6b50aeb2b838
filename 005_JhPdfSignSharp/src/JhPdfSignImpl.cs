/*
 * Signs PDF documents for COM clients and keeps a local cache of sign records that it uploads
 * later. The signature value comes from a cloud signing server, an SM2 USB key, or a seal device
 * driven through the Ga3CardApi native calls. Each signing entry point parses an XML parameter
 * string into ParamSign and sets the static SystemConfig.SYSTEM_SERVER_TYPE. It then drives the
 * shared signImpl instance in a fixed order: load the document, SetSignatureInfo,
 * CreateSignStamper, read the content to hash, obtain a signature, optionally AddTimestamp, then
 * AddSignData and read the output. State carried across calls includes signImpl, timestampURI, the
 * account from SetAppAccount, m_cloudServer between BeginSign and EndSign, and PINs cached in
 * static fields of ESealOper and Ukey. Results come back as JSON text with a Code field, as
 * strings prefixed with ERROR_FLAG, or as integer codes where 0 means success.
 */
using iTextSharp.text.pdf.security;
using PdfSignLib.pdfsign.config;
using PdfSignLib.pdfsign.error;
using PdfSignLib.pdfsign.param;
using PdfSignLib.pdfsign.template;
using JhPdfSignSharp.server;
using PdfSignLib.server.config;
using PdfSignLib.server.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Zalriza.Common;
using Zalriza.Common.WinOper;
using Zalriza.Ga3ESeal;
using Zalriza.License;
using Zalriza.SESeal;
using Zalriza.SESeal.asn1;
using Org.BouncyCastle.Asn1.X509;

namespace JhPdfSignSharp
{
	/// <summary>
	/// COM registration: the Guid fixes the class identity and ComSourceInterfaces exposes
	/// JhPdfSignEvent as the event source. ClassInterfaceType.None means COM clients reach the
	/// object only through JhPdfSignInterface, not through a generated class interface. Changing
	/// the Guid breaks clients registered against the old identity.
	/// </summary>
	[Guid("13DF20E6-8496-446A-8BFB-B60A8C3BF1B5")]
    [ComSourceInterfaces(typeof(JhPdfSignEvent))]
    [ClassInterface(ClassInterfaceType.None)]
    public class JhPdfSignImpl : JhPdfSignInterface
    {
        /// <summary>
        /// Prefix for failures in the string-returning cloud and USB key paths. The rest is a
        /// numeric code or a short text, so CloudSign can return ERROR:3001 where success would be
        /// a bare sign id.
        /// </summary>
        private const string ERROR_FLAG = "ERROR:";
        /// <summary>
        /// errorNum and errorMsg hold the last failure of the private byte[] signing helpers, which
        /// set them and then return null. A library code is copied as is; other failures use fixed
        /// numbers such as 5145 to 5152 and 5170 to 5175.
        /// </summary>
        private int errorNum=0;
        private string errorMsg = "";
        /// <summary>
        /// esignAccount and esignPwd are set only by SetAppAccount. The net-sign branches refuse to
        /// run while either is null or blank, and pass both to CloudServer.VerifyLogin and to the
        /// CloudServer constructors.
        /// </summary>
        private string esignAccount;
        private string esignPwd;
        private string projectFlag;
        /// <summary>
        /// Set by SetTimestamp. Whenever StringUtil.IsNull does not report it as unset, every
        /// signing path passes the signature through AddTimestamp before AddSignData. An empty
        /// result from that call fails the whole signing.
        /// </summary>
        private string timestampURI;
        /// <summary>
        /// One PDF library instance per object, holding the open document and stamper between
        /// calls. SetReader or SetReaderByte must come before SetSignatureInfo, then
        /// CreateSignStamper, then GetFileContent or GetFileByte, then AddSignData and the output
        /// getters. Public methods on one object share this state, and each load replaces it.
        /// </summary>
        private PdfSignLib.PDFSignLibInterface signImpl = new PdfSignLib.PDFSignLibImpl();
        /// <summary>
        /// Created by BeginSign and read by EndSign. It carries the SignInfo whose certificate and
        /// sign date EndSign needs. EndSign answers code 4001 while it is still null.
        /// </summary>
        private CloudServer m_cloudServer;
        private string signInfoURI;

		/// <summary>
		/// Progress text returned by GetProgressTipInfo. The USB key and seal device paths
		/// overwrite it at each step, so a caller polling it sees the step in progress, or after a
		/// failure the last step reached.
		/// </summary>
		private string infoTip="";
		public string GetProgressTipInfo()
		{
			return infoTip;
		}
        /// <summary>
        /// Opens fileName in signImpl with an empty password and runs DoSign on it. A code above 0
        /// from SetReader is kept in errorNum and null is returned before any server call is made.
        /// </summary>
        private byte[] DoSignFile(CloudServer server,string fileName)
        {
            int iret = signImpl.SetReader(fileName, "");
            if (iret > 0) 
            {
                this.errorNum = iret;
                this.errorMsg = "DoSignFile中,SetReader失败";
                return null;
            }
            return DoSign(server);
        }
        /// <summary>
        /// Loads the document from memory instead of a path. CloudKeywordSign uses this to sign the
        /// output of the previous keyword hit, so the signatures stack in one document.
        /// </summary>
        private byte[] DoSignByte(CloudServer server, byte[] fileByte)
        {
            int iret = signImpl.SetReaderByte(fileByte);
            if (iret > 0)
            {
                this.errorNum = iret;
                this.errorMsg = "DoSignByte中,SetReaderByte失败";
                return null;
            }
            return DoSign(server);
        }

        /// <summary>
        /// Runs the cloud signing sequence on the document already loaded in signImpl. It returns
        /// the signed PDF bytes, or null with errorNum and errorMsg set. Each library call works on
        /// the state left by the one before, so the order must stay: info, stamper, content, server
        /// signature, timestamp, embed, server update, output.
        /// </summary>
        private byte[] DoSign(CloudServer server)
        {
            //设置签章信息
            int iret = signImpl.SetSignatureInfo(server.SignInfo.ToSignXMLString());
            if (iret > 0)
            {
                this.errorNum = iret;
                this.errorMsg = "DoSign中,SetSignatureInfo失败";
                return null;
            }

            //创建签章戳
            iret = signImpl.CreateSignStamper();
            if (iret > 0)
            {
                this.errorNum = iret;
                this.errorMsg = "DoSign中,CreateSignStamper失败";
                return null;
            }
            //获取计算摘要hash
            String digestFileB64 = signImpl.GetFileContent();

            // For any configured algorithm other than SGD_SM3_SM2, the SHA-1 of the decoded
            // content is computed here and stored in HashB64 before the server is asked to sign.
            // For SGD_SM3_SM2, HashB64 keeps whatever SignInfo already held.
            if (SystemConfig.SYSTEM_SIGN_ALGORITHM != SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
            {
                //do SHA1 sign
                byte[] sourceData = Convert.FromBase64String(digestFileB64);
                SHA1CryptoServiceProvider provider = new SHA1CryptoServiceProvider();
                // TransformBlock feeds the whole input and TransformFinalBlock with zero bytes
                // closes the hash. After that, provider.Hash holds the 20-byte SHA-1 value, which
                // is 28 characters in Base64.
                provider.TransformBlock(sourceData, 0, sourceData.Length, sourceData, 0);
                provider.TransformFinalBlock(sourceData, 0, 0);
                string hashB64 = Convert.ToBase64String(provider.Hash);
                //保存hash
                server.SignInfo.HashB64 = hashB64;
            }
            

            //执行服务器获取签名
            iret = server.SignFromServer();
            // Any code above 0 ends the run before anything is embedded. On success, the steps
            // below read SignResult from server.SignInfo.
            if (iret > 0)
            {
                this.errorNum = iret;
                this.errorMsg = "DoSign中,SignFromServer失败";
                return null;
            }
            if (!StringUtil.IsNull(timestampURI))
            {
                //添加时间戳
                string rst = signImpl.AddTimestamp(server.SignInfo.SignResult, timestampURI);
                if (StringUtil.IsNull(rst))
                {
                    // AddTimestamp reports failure only by returning an empty string, so the fixed
                    // code 5149 is recorded for it.
                    this.errorNum = 5149;
                    this.errorMsg = "DoSign中,AddTimestamp失败";
                    return null;
                }
                // The timestamped result replaces SignResult, so AddSignData embeds the signature
                // together with its timestamp.
                server.SignInfo.SignResult = rst;
            }
            //添加到pdf文件内
            iret = signImpl.AddSignData(server.SignInfo.SignResult, server.SignInfo.HashB64);
            if (iret > 0)
            {
                this.errorNum = iret;
                this.errorMsg = "DoSign中,AddSignData失败";
                return null;
            }
            //更改服务器数据
            server.SignInfo.SignDate = signImpl.GetSignDate();
            iret = server.UpdateSignToServer();
            if (iret > 0)
            {
                this.errorNum = iret;
                this.errorMsg = "DoSign中,UpdateSignToServer失败";
                return null;
            }
			// Returns the whole signed document as bytes; the callers write it to disk themselves.
			return signImpl.GetOutputByte();
        }
        private byte[] CloudKeywordSign(ParamSign param, CloudServer server)
        {
            //搜索所有关键字
            string allKeyInfo = SearchKeyword(param.File.FileName, param.File.Keyword);
            // SearchKeyword returns an empty string when there is no hit, and also when the file
            // name or keyword is empty. All three cases end here with 5145.
            if (string.IsNullOrEmpty(allKeyInfo))
            {
				this.errorNum = 5145;
				this.errorMsg = "未找到关键字";
                return null;
            }
            // The search result lists hits as page,x,y groups joined by a vertical bar. For
            // example, 2,100.5,300|3,50,60 gives two entries.
            string[] posArray = allKeyInfo.Split('|');
            byte[] retBytes = null;
            // Each hit signs once. Hit 0 opens the original file; each later hit reloads retBytes
            // from the previous pass. The last pass therefore returns a document carrying one
            // signature per hit.
            for (int kIndex = 0; kIndex < posArray.Length; kIndex++)
            {
                String[] pos = posArray[kIndex].Split(',');
                if (pos.Length == 0 || pos.Length > 3)
                {
                    continue;
                }
                //签名坐标
                server.SignInfo.SignType = 1;
                // The caller's PosX and PosY are offsets added to the hit position. With the entry
                // 2,100.5,300 and offsets 10 and -20, the seal goes to page 2 at x 110.5, y 280.
                server.SignInfo.PosPage = pos[0];
                server.SignInfo.PosX = Convert.ToSingle(pos[1]) + param.File.PosX;
                server.SignInfo.PosY = Convert.ToSingle(pos[2]) + param.File.PosY;
				// 签署第一个关键字
                if (kIndex == 0){
                    retBytes = DoSignFile(server, param.File.FileName);
                }else{
                    retBytes = DoSignByte(server, retBytes);
                }
                // A failure at any hit drops all earlier passes and returns null. Nothing has been
                // written to disk yet, because the public callers write the bytes only after this
                // returns.
                if (retBytes == null)
                {
                    return null;
                }
            }
            return retBytes;
        }
        /**
        * Signature行编码规则
        */
        private BigInteger[] DerDecode(byte[] encoding)
        {
            // Parses a DER SEQUENCE of two INTEGERs into r and s, the layout used for SM2 and
            // ECDSA signature values. It returns null when the sequence does not hold exactly two
            // elements. It also returns null when re-encoding r and s does not give back the input
            // byte for byte, so only the canonical DER form of the pair is accepted. The byte
            // comparison runs in constant time.
            BigInteger[] signRes = new BigInteger[2];
            Asn1Sequence seq = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(encoding));
            if (seq.Count != 2)
            {
                return null;
            }
            signRes[0] = DerInteger.GetInstance(seq[0]).Value;
            signRes[1] = DerInteger.GetInstance(seq[1]).Value;
            if (!Org.BouncyCastle.Utilities.Arrays.ConstantTimeAreEqual(DerEncode(signRes[0], signRes[1]), encoding))
            {
                return null;
            }
            return signRes;
        }
        /**
        * DER编码
        */
        private byte[] DerEncode(BigInteger r, BigInteger s)
        {
            // Builds SEQUENCE { INTEGER r, INTEGER s } in DER. DerInteger writes the minimal
            // two's-complement form, so r = 1 and s = 2 encode as 30 06 02 01 01 02 01 02. A
            // 32-byte value whose top bit is set gains a leading 00 byte, giving 33 content bytes
            // for that integer.
            Asn1Encodable[] e = new Asn1Encodable[2];
            e[0] = new DerInteger(r);
            e[1] = new DerInteger(s);
            DerSequence derSeq = new DerSequence(e);
            return derSeq.GetEncoded("DER");
        }
        /// <summary>
        /// Hashes sourceData with the digest named by alg. For SM3, the Z value that
        /// SM3Digest.CreateZ derives from the certificate's EC public key and a fixed identifier is
        /// fed in first, giving SM3(Z || data), the input form SM2 signing uses. Other digests hash
        /// the data alone. A certificate whose key is not EC, an unknown algorithm name, or any
        /// other exception is logged and yields null.
        /// </summary>
        public byte[] ComputeDigestHash(string alg, byte[] pubCert, byte[] sourceData)
        {
            try
            {
                ECPublicKeyParameters ukey = (ECPublicKeyParameters)new X509CertificateParser().ReadCertificate(pubCert).GetPublicKey();

                IDigest digest = DigestUtilities.GetDigest(alg);
                // The buffer is sized from the digest itself, 32 bytes for SM3.
                byte[] hash = new byte[digest.GetDigestSize()];
                if (digest is SM3Digest)
                {
                    byte[] z = SM3Digest.CreateZ(digest, ukey, Org.BouncyCastle.Utilities.Strings.ToByteArray("1234567812345678"));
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
        //计算SignAttr的SM2签名
        public byte[] GetSignAttrDer(byte[] rawData, byte[] hash, DateTime now)
        {
            // Builds the authenticated attributes the key will sign, from the certificate bytes,
            // the content hash and the signing time. A separate library instance is used so that
            // signImpl's open document and stamper are left alone. The 200-byte array only fills
            // the out parameter's slot and is replaced by the call; null means the library
            // reported failure.
            PdfSignLib.PDFSignLibImpl tmpSignImpl = new PdfSignLib.PDFSignLibImpl();
            byte[] signAttrDer = new byte[200];
            if (tmpSignImpl.GetAuthenicatedAttribute(rawData, hash, now, out signAttrDer))
            {
                return signAttrDer;
            }
            return null;
        }
        /// <summary>
        /// USB key counterpart of DoSign that returns text instead of bytes: the signed PDF as
        /// Base64 on success, or ERROR_FLAG followed by a library code or a message. The key signs
        /// the authenticated attributes, not the content. PdfGenSig then assembles the signature
        /// from the certificate, signed attributes, digest and time.
        /// </summary>
        private string DoUsbKeySign(CloudServer server)
        {
            //设置签章信息
            int iret = signImpl.SetSignatureInfo(server.SignInfo.ToSignXMLString());
            if (iret > 0)
            {
                return ERROR_FLAG + iret.ToString();
            }
            //创建签章戳
            iret = signImpl.CreateSignStamper();
            if (iret > 0)
            {
                return ERROR_FLAG + iret.ToString();
            }
            // The signing time is taken once. The same instant feeds the authenticated attributes
            // and, after a round trip through the SignDate string, PdfGenSig.
            DateTime signDate = DateTime.Now;
            server.SignInfo.SignDate = signDate.ToString("yyyy-MM-dd HH:mm:ss");
			try
            {
                // The content to sign comes Base64-encoded from the library. Its SM3 digest (32
                // bytes, 44 Base64 characters) becomes HashB64 and is the value the attributes
                // commit to.
                byte[] inputData = Convert.FromBase64String(signImpl.GetFileContent());
                byte[] digestHash = DigestAlgorithms.Digest("SM3", inputData);
                server.SignInfo.HashB64 = Convert.ToBase64String(digestHash);
				// The using block disposes the key on every exit, including the early returns
				// inside it and a thrown Ukey.ReadError.
				using (Ukey myUKey = new Ukey(true))
                {
                    string contaierName = myUKey.ReadKeyContainerName();
                    // The certificate used here is the one Ukey exposes through its static field;
                    // its raw bytes go into the attributes.
                    byte[] signAttrDer = GetSignAttrDer(Ukey._curX509Certificate2.RawData, digestHash, signDate);
                    uint sigLen = 200;
                    byte[] signatureValue = new byte[200];
                    // sigLen goes in as the buffer size (200) and comes back as the number of
                    // bytes the key wrote. Only that many bytes are copied into signatureValueTmp
                    // below. A key that refuses to sign ends the run as a key read error does.
                    if (myUKey.SM2Signature(contaierName.Trim('\0'), signAttrDer, signAttrDer.Length, signatureValue, ref sigLen) != 0)
                    {
                        return ERROR_FLAG + "读取证书异常";
                    }

                    // Trimming to sigLen keeps only the bytes the key actually wrote, so the
                    // length checks in the loop below measure real output.
                    byte[] signatureValueTmp = new byte[sigLen];
                    int signI=0;
                    for (signI = 0; signI < sigLen; signI++)
                    {
                        signatureValueTmp[signI] = signatureValue[signI];
                    }
                    string rHex = "";
                    string sHex = "";
                    // Only bytes 32–63 and 96–127 of the key's output are read. Each half of the
                    // signature is taken as the last 32 bytes of a 64-byte field. For a 128-byte
                    // result, rHex and sHex each get 64 hex digits. With fewer bytes, the length
                    // guards leave sHex, and then rHex, shorter or empty.
                    for (int i = 0; i < 32; i++)
                    {
                        if (signatureValueTmp.Length > 32 + i)
                        {
                            rHex += signatureValueTmp[32 + i].ToString("X2");
                        }
                        if (signatureValueTmp.Length > 32 + 64 + i)
                        {
                            sHex += signatureValueTmp[32 + 64 + i].ToString("X2");
                        }
                    }
                    // r and s are parsed as unsigned hex and re-encoded in DER. With two 32-byte
                    // halves the result is usually 70 to 72 bytes, depending on whether either top
                    // bit forces a leading 00.
                    byte[] signedAttr = DerEncode(new BigInteger(rHex,16), new BigInteger(sHex,16));

                    server.SignInfo.SignedAttrB64 = Convert.ToBase64String(signedAttr);
                }
			}
            catch (Ukey.ReadError ex)
            {
                // Only a key read error is caught here; it is logged and reported as a certificate
                // read failure. Other exceptions leave the method.
                MyLog.WritLog("DoUsbKeySign中，Ukey签署失败:" + ex.Message);
				return ERROR_FLAG + "读取证书异常";
            }
            // PdfGenSig runs only when the digest, the certificate in SignInfo and the signed
            // attributes are all present. CertB64 is not set in this method, so it has to come
            // with the SignInfo the server object was built with.
            if (server.SignInfo.HashB64 != null && server.SignInfo.CertB64 != null && server.SignInfo.SignedAttrB64 != null)
            {
                byte[] cert = Convert.FromBase64String(server.SignInfo.CertB64);
                byte[] signedAttrs = Convert.FromBase64String(server.SignInfo.SignedAttrB64);
                byte[] dgst = Convert.FromBase64String(server.SignInfo.HashB64);
                // SignDate was written with the yyyy-MM-dd HH:mm:ss pattern above, so parsing it
                // back gives the signing time to the whole second.
                DateTime now = DateTime.Parse(server.SignInfo.SignDate);

                // This buffer only fills the out parameter's slot; PdfGenSig supplies the array
                // that is stored.
                byte[] signResult = new byte[4000];
                signImpl.PdfGenSig(cert, signedAttrs, dgst, now, out signResult);
                server.SignInfo.SignResult = Convert.ToBase64String(signResult);
            }
			if (!StringUtil.IsNull(timestampURI))
            {
                string rst = signImpl.AddTimestamp(server.SignInfo.SignResult, timestampURI);
                if (StringUtil.IsNull(rst))
                {
                    // The code 5149 follows ERROR_FLAG, the same number DoSign records for this
                    // failure.
                    return ERROR_FLAG + "5149";
                }
                server.SignInfo.SignResult = rst;
            }
			//添加到pdf文件内
            iret = signImpl.AddSignData(server.SignInfo.SignResult, server.SignInfo.HashB64);
            if (iret > 0)
            {
                return ERROR_FLAG + iret.ToString();
            }
            // As in DoSign, the library's sign date replaces the one set above before the output
            // is read as Base64.
            server.SignInfo.SignDate = signImpl.GetSignDate();
            return signImpl.GetOutputB64();
        }
        /// <summary>
        /// Signs the document already loaded in signImpl through DoUsbKeySign and returns its text
        /// result.
        /// </summary>
        private string DoUsbKeySignFile(CloudServer server, string fileName)
        {
            return DoUsbKeySign(server);
        }
		/// <summary>
        /// 设置本地签章配置参数,和服务器参数
        /// </summary>
        /// <param name="configParams"></param>
        /// <returns>0 成功</returns>
        public int SetSystemConfig(string configParams)
		{
            // Returns -1 for empty input and -2 when the timestamp server settings are rejected.
            // It returns -3 for XML that does not load or for non-numeric values, and 0 otherwise.
            if (string.IsNullOrEmpty(configParams))
			{
				return -1;
			}
			try
			{
                //加载xml格式 
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(configParams);
				XmlElement docElement = doc.DocumentElement;
                //设置服务器类型
                string signServerType = XmlUtil.GetElementText(docElement, "signServerType");
				// signServerType 0 to 3 selects the server type in the static SystemConfig, which
				// every later call on any instance reads. Other numbers leave the current type
				// unchanged. Non-numeric text throws and returns -3.
				if (!string.IsNullOrEmpty(signServerType))
                {
                    int nSignServerType = Convert.ToInt32(signServerType);
                    switch (nSignServerType)
					{
						case 0:
							SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.Local_Server;
							break;
						case 1:
							SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.ESign_Server;
							break;
						case 2:
							SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.ZYSign_Server;
							break;
						case 3:
							SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.GA3ESeal_Server;
							break;
						default:
							break;
					}
				}
                //时间戳服务器设置
                string timeServerUrl = XmlUtil.GetElementText(docElement, "timeServerUrl");
                string timeServerPort = XmlUtil.GetElementText(docElement, "timeServerPort");
                // Both timeServerUrl and timeServerPort must be present to change the server. A
                // port that SetRemoteServer rejects (0 or less) gives -2, and a non-numeric port
                // throws into the -3 branch.
                if (!string.IsNullOrEmpty(timeServerUrl) && !string.IsNullOrEmpty(timeServerPort))
				{
					if (SetRemoteServer(timeServerUrl, Convert.ToInt32(timeServerPort)) != 0)
					{
                        MyLog.WritLog("执行SetSystemConfig失败:" + "设置服务器地址失败");
                        return -2;
					}
				}
			}
			catch (Exception ex)
			{
				MyLog.WritLog("执行SetSystemConfig失败:" + ex.Message);
				return -3;
			}
			return 0;
		}
		/// <summary>
        /// 判断软件是否授权
        /// </summary>
        /// <param name="configParams"></param>
        /// <returns>{\"Code\":0, \"Reason\":\"签署成功\"}</returns> 
        public string CheckSignAuth(string configParams)
		{
            // Checks the license stored on the single inserted key and reports it as JSON. Code 0
            // means the key's product table holds a pdf entry. -2 means sealSignModel is 3 and
            // that entry is not the required edition. -3 means no pdf entry exists. -1 and 5101
            // mean input or runtime problems.
            if (string.IsNullOrEmpty(configParams))
			{
                return "{\"Code\":-1, \"Reason\":\"参数错误\"}";
			}
            // This default stays the reply when the key's table has no pdf entry at all.
            string retJson = "{\"Code\":-3, \"Reason\":\"授权检测失败.\"}";
            //加载xml格式 
            XmlDocument doc = new XmlDocument();
            try
			{
				doc.LoadXml(configParams);
                XmlElement docElement = doc.DocumentElement;
                //设置服务器类型
                string sealSignModel = XmlUtil.GetElementText(docElement, "sealSignModel");
                // sealSignModel must be present; without it the reply is a parameter error
                // whatever the key holds.
                if (!string.IsNullOrEmpty(sealSignModel))
                {
                    //判断若插入了UKey
                    int iHasUKey = CardApi.ListHW(new StringBuilder(128));
                    // ListHW's return is read as the number of keys found. 0 means none, above 1
                    // means several, and exactly one lets the check continue.
                    if (iHasUKey == 0)
                    {
                        return "{\"Code\":-1, \"Reason\":\"未检测到UKEY\"}";
                    }
                    if (iHasUKey > 1)
                    {
                        return "{\"Code\":-1, \"Reason\":\"检测到多个UKEY，请拔去多余的UKEY\"}";
                    }
                    try
                    {
                        //查看UKey中是否已经授权
                        using (Ukey myUKey = new Ukey(true))
                        {
                            RegisterInformationV2 header = myUKey.ReadFromXml();
                            // Only the pdf entry matters. It first sets success, and model 3 then
                            // downgrades that to -2 unless the entry's value is the one edition
                            // that allows it.
                            foreach (KeyValuePair<string, string> pair in header.LevelOfProductDic)
                            {
                                //判断为签章应用授权
                                if (pair.Key == "pdf")
                                {
                                    retJson = "{\"Code\":0, \"Reason\":\"授权检测成功.\"}";
                                    if (sealSignModel == "3" && pair.Value != "旗舰版")
                                    {
                                        retJson = "{\"Code\":-2, \"Reason\":\"非授权不能签署.\"}";
                                    }
                                }
                            }
                        }
                    }
                    catch (Ukey.ReadError ex)
                    {
                        MyLog.WritLog("CheckSignAuth方法异常:" + ex.ToString() + "\r\n");
                        // A key read error returns the full exception text, stack included, in
                        // Reason. Other exceptions return only the message, with line breaks
                        // replaced by spaces.
                        return "{\"Code\":-1, \"Reason\":\"程序异常:" + ex.ToString() + "\"}";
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
				// Failures outside the key check, such as XML that does not parse, come back as
				// Code 5101 with the message.
				MyLog.WritLog("执行SetReader失败:" + ex.Message);
                return "{\"Code\":5101, \"Reason\":\"异常错误:" + ex.Message.Replace("\r\n", " ") + "\"}";
			}
            return retJson;
		}
		/// <summary>
        /// 获取签章服务器时间
        /// </summary>
        /// <returns></returns>
        public string GetSignServerTime()
        {
            // Asks a default CloudServer for the server sign time and formats it as yyyy-MM-dd
            // HH:mm:ss. When no time comes back the return is a plain message, not JSON, so
            // callers must tell the two forms apart.
            CloudServer cloudServer = new CloudServer();
            DateTime? serverTime = cloudServer.GetServerSignTime();
            if (serverTime.HasValue)
            {
                DateTime tServerTime = Convert.ToDateTime(serverTime);
                return tServerTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return "网络签章，获取服务器时间失败";
        }
		
        /// <summary>
        /// Signs at every keyword hit in fileName. The first hit uses whatever signImpl already
        /// holds, so callers must open that PDF first. Later hits reload the previous output with
        /// SetReaderByte. Returns the final bytes, or null with errorNum and errorMsg set.
        /// </summary>
        private byte[] KeywordSign(ParamSign param, CloudServer cloudServer, string fileName)
        {
            //搜索所有关键字
            string allKeyInfo = SearchKeyword(fileName, param.File.Keyword);
            // An empty search result, from no hit or from an empty keyword, ends the run with 5145
            // before SignInfo is changed.
            if (string.IsNullOrEmpty(allKeyInfo))
            {
                this.errorNum = 5145;
                this.errorMsg = "关键字为空";
                return null;
            }
            // Each entry is page,x,y. The PosX and PosY offsets from the parameters are added to x
            // and y, as in CloudKeywordSign.
            string[] posArray = allKeyInfo.Split('|');
			int retInt = 0;
            byte[] retBytes = null;
            for (int kIndex = 0; kIndex < posArray.Length; kIndex++)
            {
                String[] pos = posArray[kIndex].Split(',');
                if (pos.Length == 0 || pos.Length > 3)
                {
                    continue;
                }
                cloudServer.SignInfo.SignType = 1;
                cloudServer.SignInfo.PosPage = pos[0];
                cloudServer.SignInfo.PosX = Convert.ToSingle(pos[1]) + param.File.PosX;
                cloudServer.SignInfo.PosY = Convert.ToSingle(pos[2]) + param.File.PosY;
                if (kIndex != 0)
                {
					// retBytes holds the previous hit's signed output, so each later hit signs a
					// document that already carries the earlier signatures.
					if ((retInt = signImpl.SetReaderByte(retBytes)) > 0)
					{
                        this.errorNum = retInt;
                        return null;
					}
                }
                // Each hit gets a fresh Sid, so every embedded signature carries its own id. Only
                // the last one stays in SignInfo for the caller's log and reply.
                cloudServer.SignInfo.Sid = Guid.NewGuid().ToString();
                DateTime now = DateTime.Now;
                // With ESign_Server, the server time becomes now, the time used for signing, while
                // SignDate keeps the local clock; no server time fails the hit with 5146. Other
                // server types sign with the local clock and record the server time only when it
                // arrives.
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    DateTime? serverTime = cloudServer.GetServerSignTime();
                    if (serverTime.HasValue)
                    {
                        now = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                        cloudServer.SignInfo.SignDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        this.errorNum = 5146;
                        this.errorMsg = "获取服务器时间失败";
                        return null;
                    }
                }
                else
                {
                    DateTime? serverTime = CloudServer.GetServerTime("");
                    if (serverTime.HasValue)
                    {
                        cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                        DateTime wTime = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = wTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }
                //设置签章信息
                if ((retInt = signImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
                {
                    this.errorNum = retInt;
                    this.errorMsg = "设置签章信息失败:SetSignatureInfo";
                    return null;
                }
                //创建签章戳
                if ((retInt = signImpl.CreateSignStamper()) > 0)
                {
                    this.errorNum = retInt;
                    this.errorMsg = "创建签章戳失败:CreateSignStamper";
                    return null;
                }
				// From here the server type selects how the signature value is produced.
				// GA3ESeal_Server uses the seal device; any other type uses the SM2 USB key
				// followed by PdfGenSig.
				this.infoTip = "开始签署文件...";
				//用精剑电子印章签署
				if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
				{
					cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
					// The seal device path sends the decoded content itself to ESealDigest and
					// takes HashB64 from its JSON reply. A null reply or a non-zero Code fails
					// with 5152.
					byte[] dgst = Convert.FromBase64String(signImpl.GetFileContent());//获取摘要
					//使用KEY签署摘要
					this.infoTip = "三所电子印章签署:ESealDigest...";
					string jsonRst = ESealOper.ESealDigest(dgst, "");
					JObject retJSon = (JObject)JsonConvert.DeserializeObject(jsonRst);
					if (retJSon != null && int.Parse(retJSon["Code"].ToString()) == 0)
					{
						cloudServer.SignInfo.HashB64 = retJSon["HashB64"].ToString();
						uint dwRslt = 0;
						bool signFlag = false;
						try
						{
							// The do ... while (false) block runs once. Every break jumps to the
							// signFlag check after it, where dwRslt, the code of the failing step,
							// is turned into a message and error 5151.
							do
							{
								this.infoTip = "三所电子印章签署:EPS_Initialize...";
								dwRslt = Ga3CardApi.EPS_Initialize(0);
								if (dwRslt != 0)
								{
									break;
								}
								// The device list comes back through lpDevList, which
								// EPS_GetDeviceList fills. The block allocated here is released
								// right after that call.
								IntPtr pDevList = Marshal.AllocHGlobal(65536);
								uint dwDevCount = 0;
								unsafe
								{
									char** lpDevList = null;
									this.infoTip = "三所电子印章签署:EPS_GetDeviceList...";
									dwRslt = Ga3CardApi.EPS_GetDeviceList(&lpDevList, ref dwDevCount, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
									Marshal.FreeHGlobal(pDevList);
									if (dwRslt != 0)
									{
										break;
									}
									// Only one seal device may be attached. With several, dwRslt
									// is set to a fixed device code, so the error report below
									// carries a non-zero code; none is reported as no key inserted.
									if (dwDevCount > 1)
									{
										dwRslt = 0xE0170027;
										break;
									}
									if (dwDevCount == 0)
									{
										Ga3CardApi.EPS_Finalize(0);
										this.errorNum = 5151;
										this.errorMsg = "没有UKey插入";
										return null;
									}
									//获取设备配置
									char* lpDevName = (char*)(*(IntPtr*)lpDevList);
									// The first list entry is read as a pointer to the device
									// name, and that name is used for every later device call.
									this.infoTip = "三所电子印章签署:EPS_GetDeviceInfo...";
									Ga3CardApi.EPS_DEVICE_INFO tDevInfo = new Ga3CardApi.EPS_DEVICE_INFO();
									dwRslt = Ga3CardApi.EPS_GetDeviceInfo((char*)(*(IntPtr*)lpDevList), ref tDevInfo, 0);
									if (dwRslt != 0)
									{
										break;
									}
									// EPS_SealVerify checks the seal on the device against
									// ESealOper.VERIFY_URL before any PIN is asked for. Its info
									// buffer is freed straight after the call, and the returned
									// code decides whether the run goes on.
									this.infoTip = "三所电子印章签署:EPS_SealVerify...";
									int nVerifyStatus = 0;//出参
									IntPtr ptrEPS_VERIFY_INFO = IntPtr.Zero;
									int structSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
									ptrEPS_VERIFY_INFO = Marshal.AllocHGlobal(structSize);
									dwRslt = Ga3CardApi.EPS_SealVerify(ESealOper.VERIFY_URL, lpDevName, ptrEPS_VERIFY_INFO, ref nVerifyStatus, IntPtr.Zero, IntPtr.Zero, 0);
									Marshal.FreeHGlobal(ptrEPS_VERIFY_INFO);
									if (dwRslt != 0)
									{
										break;
									}
									// EPS_VerifyPIN receives retry_num by address, and the messages show
									// it as the remaining tries. 6 is only its starting value.
									uint retry_num = 6;
									bool pinPassed = false;
									// A PIN cached from an earlier successful entry is tried
									// first. If the device rejects it, the run stops at once and
									// shows the remaining count instead of opening the prompt, so
									// a stale cached PIN costs exactly one try: it is dropped, and
									// the next call prompts.
									if (ESealOper.lastUserPinCode != null && ESealOper.lastUserPinCode != "")
									{
										this.infoTip = "三所电子印章签署:EPS_VerifyPIN...";
										dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), ESealOper.lastUserPinCode, &retry_num, 0);
										if (dwRslt == 0){//无错误，跳转验证计算印摘要消息
											pinPassed = true;
										}
                                        else if (0xE0170044 == dwRslt)//已设置，验证PIN码错误，剩余%d次重试！
                                        {
                                            System.Windows.Forms.MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n"); //重试输入
                                            ESealOper.lastUserPinCode = null;
                                            this.errorNum = 5147;
                                            this.errorMsg = "PIN码输入错误";
                                            return null;
                                        }
                                        else//否则执行PIN码输入异常非本次退出
                                        {
                                            break;
                                        }
									}
									// pinFailed marks a PIN result other than a wrong PIN, such as
									// a device error. That result leaves the loop and falls
									// through to the generic failure report.
									bool pinFailed = false;
									// The prompt loop runs until the PIN passes or retry_num reaches 0. A
									// pin-pad device takes the PIN on its own keys, so null is
									// passed; otherwise a dialog asks for it.
									while (!pinPassed && retry_num > 0)
									{
										if (1 == tDevInfo.bPinBoardSupport)
										{
											this.infoTip = "请在设备上输入PIN码...";
                                            MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                                            dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), null, &retry_num, 0);
										}
										else
										{
											using (var ipcf = new InputPinCodeForm())
											{
												ipcf.TopMost = true;
                                                ipcf.m_passType = "请输入4至16位数字PIN码:";
												if (ipcf.ShowDialog() == DialogResult.OK)
												{
													string lpUserPin = ipcf.LastUserPinCode;
													this.infoTip = "三所电子印章签署:EPS_VerifyPIN circle...";
                                                    // Input that is not 4 to 16 digits is refused before
                                                    // the device sees it, so retry_num is not spent.
                                                    // continue returns to the top of the loop and shows
                                                    // the dialog again.
                                                    if (System.Text.RegularExpressions.Regex.IsMatch(lpUserPin, "^[0-9]{4,16}$"))
                                                    {
                                                        dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), lpUserPin, &retry_num, 0);
                                                        if (dwRslt == 0){
                                                            // Only a PIN the device accepted is cached in the
                                                            // static ESealOper.lastUserPinCode, which later
                                                            // signings on any instance try first.
                                                            ESealOper.lastUserPinCode = lpUserPin;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        MessageBox.Show("PIN码格式错误");
                                                        continue;
                                                    }
												}else{
                                                    // Closing the dialog without OK ends signing with
                                                    // 5148.
                                                    this.errorNum = 5148;
                                                    this.errorMsg = "用户取消输入密码操作";
                                                    return null;
                                                }
											}
										}
                                        if (dwRslt == 0)
                                        {
                                            break;
                                        }
										else//有输入框的若验证失败，则重试“输入PIN验证”消息至剩余次数为0
                                        {
                                            this.infoTip = "三所电子印章签署:input PIN error...";
                                            // After a wrong PIN the user may retry, and the dialog
                                            // shows the count the device reported; choosing Cancel
                                            // ends with 5149. Choosing OK loops again while
                                            // retry_num stays above 0.
                                            if (0xE0170044 == dwRslt)
                                            {
                                                if (MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                                                {
                                                    this.errorNum = 5149;
                                                    this.errorMsg = "PIN码输入错误";
                                                    return null;
                                                }
                                            }
                                            else
                                            {
                                                pinFailed = true;
                                                break;
                                            }
										}
									}
									if (pinFailed)
									{
										break;
									}
									//可以签署时
									//验证原文hash并计算用户签名
                                    byte[] notice = new byte[1];
									// A one-byte flag from the device's extension file chooses the
									// digest mode for EPS_Sign: 0x01 sets DigestAlg to 2, and any
									// other value leaves it 0. A read failure stops signing
									// through the common failure report.
									this.infoTip = "三所电子印章签署:EPS_ReadExtFile...";
                                    dwRslt = Ga3CardApi.EPS_ReadExtFile(lpDevName, 2, 10000, notice, (uint)notice.Length, 0);
                                    if (dwRslt != 0)
                                    {
                                        break;
                                    }
									uint DigestAlg = 0;
									if (notice[0] == 0x01)
									{
										DigestAlg = 2;
									}
									string hashInfo = "HASH：";
									// Only a device with a display, and only with DigestAlg 0,
									// gets the on-screen check. The device computes the digest
									// with its certificate info, and bytes 16 to 31 of the 32-byte
									// result are shown as 32 hex digits after a HASH label, for
									// the user to compare with the device screen. Failures in this
									// check only update infoTip; signing goes on.
									if (1 == tDevInfo.bViewSupport && DigestAlg == 0)
									{
										byte[] value = new byte[32];
										uint valueLen = (uint)value.Length;
										Ga3CardApi.EPS_CERT_INFO tCertInfo = new Ga3CardApi.EPS_CERT_INFO();
										this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle...";
										dwRslt = Ga3CardApi.EPS_GetCertInfo(lpDevName, ref tCertInfo, 0);
										if (dwRslt == 0)
										{
											int structSize1 = Marshal.SizeOf(typeof(Ga3CardApi.EPS_CERT_INFO));
											IntPtr ptrEPS_CERT_INFO = IntPtr.Zero;
											// The certificate info struct is copied into unmanaged
											// memory because EPS_Digest takes a pointer to it; the
											// copy is freed right after the call.
											ptrEPS_CERT_INFO = Marshal.AllocHGlobal(structSize1);
											Marshal.StructureToPtr(tCertInfo, ptrEPS_CERT_INFO, false);
											this.infoTip = "三所电子印章签署:EPS_Digest circle...";
											dwRslt = Ga3CardApi.EPS_Digest(dgst, (uint)dgst.Length, value, &valueLen, ptrEPS_CERT_INFO, "", 0);
											Marshal.FreeHGlobal(ptrEPS_CERT_INFO);
											if (dwRslt == 0)
											{
												for (int i = 16; i < 32; i++)
												{
													hashInfo += value[i].ToString("X2");
												}
												this.infoTip = "请比对字符串\"" + hashInfo + "\",与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮";
                                                MessageBox.Show(hashInfo + "\r\n请点击确定后，比对以上字符串与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮");
                                            }
										}
										else
										{
											this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle error...";
										}
									}
									//开始使用用户key签署
									Ga3CardApi.EPS_SIGNATURE_INFO tSignInfo = new Ga3CardApi.EPS_SIGNATURE_INFO();
									// EPS_Sign receives the raw content, the digest mode and
									// ESealOper.TIMESTAMP_URL, and fills tSignInfo. Struct2Bytes
									// turns the struct into bytes, which are stored Base64-encoded
									// as SignResult; this path has no PdfGenSig step.
									dwRslt = Ga3CardApi.EPS_Sign(ESealOper.TIMESTAMP_URL, lpDevName, dgst, (uint)dgst.Length, "", ref tSignInfo, IntPtr.Zero, IntPtr.Zero, DigestAlg);
                                    if (dwRslt != 0)
                                    {
                                        break;
                                    }                                
									//获取签名值
                                    this.infoTip = "三所电子印章签署:签署结束...";
                                    cloudServer.SignInfo.SignResult = Convert.ToBase64String(Ga3CardApi.Struct2Bytes(tSignInfo));
                                    signFlag = true;
									// EPS_Finalize runs here on success, and also on the no-device
									// path and in the exception handler below.
									Ga3CardApi.EPS_Finalize(0);
								}
							} while (false);
						}
                        catch (Exception ex)
						{
                            // An exception anywhere in the device sequence is reported as 5150
                            // with its message.
                            Ga3CardApi.EPS_Finalize(0);
                            MyLog.WritLog("三所电子印章,签章失败:" + ex.Message);
                            this.errorNum = 5150;
                            this.errorMsg = "三所电子印章,签章失败:"+ex.Message;
                            return null;
						}
                        if (!signFlag)
                        {
							// EPS_GetLastErrString turns the failing step's code into text for the
							// log, infoTip and errorMsg. errorNum is 5151, the same number used
							// when no key is inserted.
							string lpErrStr = Ga3CardApi.EPS_GetLastErrString(dwRslt);
							this.infoTip = "三所电子印章签署:EPS_GetLastErrString...";
							this.infoTip = "三所电子印章签署:failed " + lpErrStr;
                            MyLog.WritLog("三所电子印章,签章失败, 错误代码:" + dwRslt + ",错误信息:" + lpErrStr );
                            this.errorNum = 5151;
                            this.errorMsg ="三所电子印章,签章失败, 错误代码:" + dwRslt + ",错误信息:" + lpErrStr;
                            return null;
                        }
						this.infoTip = "三所电子印章签署:finish";
					}
					else
					{
                        this.errorNum = 5152;
                        this.errorMsg = "三所电子印章签署:ESealDigest失败.";
						return null;
					}
				}
				else
				{
					try
					{
						// The USB key path hashes the decoded content with SM3 and stores the
						// result as HashB64. The key then signs attributes built over that hash
						// with now, the time chosen above.
						byte[] dgst = Convert.FromBase64String(signImpl.GetFileContent());//获取摘要
						byte[] digestHash = DigestAlgorithms.Digest("SM3", dgst);
						cloudServer.SignInfo.HashB64 = Convert.ToBase64String(digestHash);
						using (Ukey myUKey = new Ukey(true))
						{
							if (myUKey.IsOpenDev)
							{
                                // The key must accept the PIN cached in the static
                                // Ukey.lastUserPinCode. This path shows no prompt, so a rejected
                                // PIN fails at once with 5170.
                                if (myUKey.VerifyUserPin(Ukey.lastUserPinCode) != 0)
                                {
                                    this.errorNum = 5170;
                                    this.errorMsg = "验证用户PIN码失败";
                                    return null;
                                }
                                // NUL characters at either end of the container name are trimmed
                                // before it is passed to SM2Signature.
                                string contaierName = myUKey.ReadKeyContainerName();
								byte[] signAttrDer = GetSignAttrDer(Ukey._curX509Certificate2.RawData, digestHash, now);
								uint sigLen = 200;
								byte[] signatureValue = new byte[200];
								if (myUKey.SM2Signature(contaierName.Trim('\0'), signAttrDer, signAttrDer.Length, signatureValue, ref sigLen) != 0)
								{
                                    this.errorNum = 5172;
                                    this.errorMsg = "KeywordSign中，UKey签署异常";
                                    return null;
								}
                                // Bytes 32 to 63 and 96 to 127 of the key output are read as r and
                                // s, as in DoUsbKeySign.
                                byte[] signatureValueTmp = new byte[sigLen];
                                int signI = 0;
                                for (signI = 0; signI < sigLen; signI++)
                                {
                                    signatureValueTmp[signI] = signatureValue[signI];
                                }
                                string rHex = "";
                                string sHex = "";
                                for (int i = 0; i < 32; i++)
                                {
                                    if (signatureValueTmp.Length > 32 + i)
                                    {
                                        rHex += signatureValueTmp[32 + i].ToString("X2");
                                    }
                                    if (signatureValueTmp.Length > 32 + 64 + i)
                                    {
                                        sHex += signatureValueTmp[32 + 64 + i].ToString("X2");
                                    }
                                }
                                // SignedAttrB64 holds the DER pair; PdfGenSig below combines it
                                // with the certificate and the digest.
                                byte[] signedAttr = DerEncode(new BigInteger(rHex, 16), new BigInteger(sHex, 16));
                                cloudServer.SignInfo.SignedAttrB64 = Convert.ToBase64String(signedAttr);
							}
							else
							{
                                // A key that is not open is reported as a certificate read
                                // failure, 5171.
                                this.errorNum = 5171;
                                this.errorMsg = "读取证书异常";
                                return null;
							}
						}
					}
                    catch (Ukey.ReadError ex)
					{
						// A key read failure ends the run with 5172, so no hit embeds the
						// signature left from an earlier one.
						MyLog.WritLog("KeywordSign中，UKey签署异常:" + ex.Message);
                        this.errorNum = 5172;
                        this.errorMsg = "KeywordSign中，UKey签署异常:" + ex.Message;
                        return null;
					}
                    catch (Exception ex)
					{
						// Any other exception in the key path ends with 5173.
						MyLog.WritLog("KeywordSign中，UKey签署异常:" + ex.Message);
						this.errorNum = 5173;
						this.errorMsg = "KeywordSign中，UKey签署异常:" + ex.Message;
                        return null;
					}
					//若使用UKey进行签署
					if (cloudServer.SignInfo.HashB64 != null && cloudServer.SignInfo.CertB64 != null && cloudServer.SignInfo.SignedAttrB64 != null)
					{
						// PdfGenSig assembles the signature from the certificate, the signed
						// attributes, the digest and now, the same time the attributes were built
						// with. The 6000-byte array only fills the out parameter's slot.
						byte[] cert = Convert.FromBase64String(cloudServer.SignInfo.CertB64);
						byte[] signedAttrs = Convert.FromBase64String(cloudServer.SignInfo.SignedAttrB64);
						byte[] dgst = Convert.FromBase64String(cloudServer.SignInfo.HashB64);
						byte[] signResult = new byte[6000];
						signImpl.PdfGenSig(cert, signedAttrs, dgst, now, out signResult);
						cloudServer.SignInfo.SignResult = Convert.ToBase64String(signResult);
					}
				}
                //添加时间戳
                if (!StringUtil.IsNull(timestampURI))
                {
                    // A timestamp failure ends the run with 5174.
                    string rst = signImpl.AddTimestamp(cloudServer.SignInfo.SignResult, timestampURI);
                    if (StringUtil.IsNull(rst))
                    {
                        MyLog.WritLog("执行AddTimestamp异常:" + retInt.ToString());
                        this.errorNum = 5174;
                        this.errorMsg = "执行AddTimestamp异常:" + retInt.ToString();
                        return null;
                    }
                    cloudServer.SignInfo.SignResult = rst;
                }
                //添加到pdf文件内
                if ((retInt = signImpl.AddSignData(cloudServer.SignInfo.SignResult, cloudServer.SignInfo.HashB64)) > 0)
                {
                    // An embedding failure keeps the library code in errorNum.
                    MyLog.WritLog("执行AddSignData异常:" + retInt.ToString());
                    this.errorNum = retInt;
                    this.errorMsg = "执行AddSignData异常:" + retInt.ToString();
                    return null;
                }
                //get sign result
                retBytes = signImpl.GetOutputByte();
                // The signed bytes are read before Dispose, and retBytes alone carries the
                // document into the next hit through SetReaderByte.
                signImpl.Dispose();
                if (retBytes == null){
                    this.errorNum = 5175;
                    this.errorMsg = "获取签署后输出文件字节失败";
                    return null;
                }
            }
            return retBytes;
        }
        //usb key signature
        public string UsbKeySign(string signParams)
        {
			// Signs one PDF with the USB key or the seal device and writes the result over the
			// input file. The steps are: parse parameters, select the server type, check the
			// cut-off or the account, open the file, read the certificate and seal from the
			// device, and build the CloudServer. Then it signs by keyword or by position, writes
			// the bytes and sends the sign log. Every reply is JSON: Code 0 with the sign id in
			// Data on success, or Code -1 with a reason.
			this.infoTip = "准备签署文件.";
            ParamSign param = new ParamSign();
            int wRet;
            // LoadByXML returns a code above 0 for parameters it cannot load.
            if ((wRet = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载签署参数错误:" + wRet.ToString() + "\"}";
            }
            //设置签章服务器类型
            switch (param.SignServerType)
            {
                // Maps SignServerType 0 to 3 as SetSystemConfig does; any other value keeps the
                // static type from an earlier call.
                case 0:
                    SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.Local_Server;
                    break;
                case 1:
                    SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.ESign_Server;
                    break;
                case 2:
                    SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.ZYSign_Server;
                    break;
                case 3:
                    SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.GA3ESeal_Server;
                    break;
                default:
                    break;
            }
			// The seal device path requires network time from WebTimeOper that is before a fixed
			// cut-off date. Having no time at all, or a time past the cut-off, stops signing
			// before the file is opened.
			if(SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
			{
                //判断是否超时
                DateTime? sysTime = WebTimeOper.getWebTime();
                DateTime useTermEndTime = new DateTime(2026, 12, 8);
                if(sysTime==null)
				{
					return "{\"Code\":-1, \"Reason\":\"网络连接失败，请确认当前网络连接正常.\"}";
				}
                if ((DateTime)sysTime > useTermEndTime)
				{
					return "{\"Code\":-1, \"Reason\":\"签章软件有新版本, 请升级软件.\"}";
				}
				
			}
			else if(param.IsNetSign == true)
			{
				// Unless the seal device type was chosen, net signing forces ESign_Server whatever
				// SignServerType said. It also needs the account from SetAppAccount to pass
				// CloudServer.VerifyLogin.
				SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.ESign_Server;
				if (esignAccount == null || esignPwd == null || esignAccount.Trim() == "" || esignPwd.Trim() == "")
				{
					return "{\"Code\":-1, \"Reason\":\"网络签章，请设置用户名和密码.\"}";
				}
				//验证登录
				if (!CloudServer.VerifyLogin(esignAccount, esignPwd))
				{
					return "{\"Code\":-1, \"Reason\":\"验证用户名"+esignAccount+"和密码失败.\"}";
				}
			}
			//打开pdf文件
			if ((wRet = signImpl.SetReader(param.File.FileName, param.File.FilePaswd)) > 0)
			{
				// File.FilePaswd opens protected files here, and keyword signing's first hit works
				// on this loaded document.
				return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + wRet.ToString() + "\"}";
			}
			// alg is passed to CloudServer. The USB key path replaces it with the certificate's
			// algorithm type; the seal device path keeps 2.
			int alg = 2;//国密
			this.infoTip = "正在读取USBKey中的电子印章...";
			if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
			{
				// The seal device returns the certificate and seal as JSON, and on a non-zero Code
				// that JSON goes back to the caller unchanged. SealData is the seal XML as UTF-8,
				// Base64-encoded.
				string jsonStr = ESealOper.GetUkeyESeal();
				JObject retJSon = (JObject)JsonConvert.DeserializeObject(jsonStr);
				if (retJSon != null && int.Parse(retJSon["Code"].ToString()) == 0)
				{
					param.Cert.CertId = retJSon["CertSN"].ToString();
					param.Cert.CertB64 = retJSon["CertB64"].ToString();
					string xmlSESeal = retJSon["xmlSESeal"].ToString();
					param.Seal.SealId = retJSon["SealId"].ToString();
                    param.Seal.SealData = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlSESeal));
				}
				else
				{
					return jsonStr;
				}
			}
			else
			{
				try
				{
					// The USB key path reads the certificate, its serial number as CertId, the
					// algorithm type, and the seal XML whose id becomes SealId. Any exception
					// here, not just a read error, is reported as a certificate read failure.
					using (Ukey myUKey = new Ukey(true))
					{
						if (myUKey.IsOpenDev)
						{
							param.Cert.CertB64 = myUKey.ReadCertificateBase64();
							// CertId is the serial number as the .NET certificate object reports
							// it, a hex string.
							param.Cert.CertId = Ukey._curX509Certificate2.SerialNumber;
							alg = myUKey.GetCertAlgType();
							string seSealXml = myUKey.ReadSESealInfo();
							param.Seal.SealId = myUKey.GetSESealID(seSealXml);
							string md5 = myUKey.GetSESealIMGMd5(seSealXml);
                            param.Seal.SealData = Convert.ToBase64String(Encoding.UTF8.GetBytes(seSealXml));
						}
						else
						{
							return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
						}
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
            // A fresh sign id is set on the parameters before CloudServer is built from them, so
            // the server object and the sign log carry it.
            param.SId = Guid.NewGuid().ToString();
            CloudServer cloudServer = new CloudServer(param,alg, esignAccount, esignPwd);
            if (param.IsNetSign)
            {
                // For net signing the server checks the seal's status, and any Code other than 0
                // stops signing. JsonConvert.ToString quotes and escapes the server's reason so
                // that it can sit in the reply as a JSON string. A reply without a Code lets
                // signing go on.
                JObject retServerJson = (JObject)JsonConvert.DeserializeObject(cloudServer.VerifySESeal(esignAccount, param.Seal.SealId));
                if (retServerJson != null && retServerJson["Code"] != null && retServerJson["Code"].ToString() != "0")
                {
                    return "{\"Code\":-1, \"Reason\":" + JsonConvert.ToString("验证电子公章状态失败:" + retServerJson["Reason"].ToString()) + "}";
                }
            }
            
            //执行签署操作
            byte[] retBytes=null;
			// SignType 4 signs at every keyword hit; any other type signs once at the position
			// given in the parameters.
			if (param.SignType == 4)
			{
				retBytes = KeywordSign(param, cloudServer, param.File.FileName);
			}
			else
			{
				// Unlike KeywordSign, this path stops when the other server types get no server
				// time.
				DateTime now = DateTime.Now;
				if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    DateTime? serverTime = cloudServer.GetServerSignTime();
                    if (serverTime.HasValue)
                    {
                        now = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                        cloudServer.SignInfo.SignDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        return "{\"Code\":-1, \"Reason\":\"网络签章，获取服务器时间失败.\"}";
                    }
                }
                else
                {
                    // Base2 carries the certificate id and seal id, serialized as the JSON
                    // argument of the time query.
                    DateTime? serverTime = CloudServer.GetServerTime(JsonConvert.SerializeObject(new Base2<string, string>(param.Cert.CertId, param.Seal.SealId)));
                    if (serverTime.HasValue)
                    {
                        cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                        DateTime wTime = Convert.ToDateTime(serverTime);
                        cloudServer.SignInfo.SignServerDate = wTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                        return "{\"Code\":-1, \"Reason\":\"获取服务器时间失败.\"}";
                    }
                }
				//设置签章信息
				if ((wRet = signImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
				{
					return "{\"Code\":-1, \"Reason\":\"执行SetSignatureInfo异常:" + wRet.ToString() + "\"}";
				}
				//创建签章戳
				if ((wRet = signImpl.CreateSignStamper()) > 0)
				{
					return "{\"Code\":-1, \"Reason\":\"执行CreateSignStamper异常:" + wRet.ToString() + "\"}";
				}
				this.infoTip = "开始签署文件...";
				//用精剑电子印章签署
				if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
				{
					// The seal device sequence repeats the one in KeywordSign step for step. Here
					// each failure returns a JSON reply instead of setting errorNum.
					cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
					byte[] dgst = Convert.FromBase64String(signImpl.GetFileContent());//获取摘要
					if (dgst == null)
					{
						MyLog.WritLog("UsbKeySign中，获取文件流失败:");
						return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
					}
					//使用KEY签署摘要
					this.infoTip = "三所电子印章签署:ESealDigest...";
					// A failed ESealDigest has its own JSON reply returned to the caller
					// unchanged.
					string jsonRst = ESealOper.ESealDigest(dgst, "");
					JObject retJSon = (JObject)JsonConvert.DeserializeObject(jsonRst);
					if (retJSon != null && int.Parse(retJSon["Code"].ToString()) == 0)
					{
						cloudServer.SignInfo.HashB64 = retJSon["HashB64"].ToString();
						uint dwRslt = 0;
						bool signFlag = false;
						try
						{
							do
							{
								this.infoTip = "三所电子印章签署:EPS_Initialize...";
								dwRslt = Ga3CardApi.EPS_Initialize(0);
								if (dwRslt != 0)
								{
									break;
								}
								IntPtr pDevList = Marshal.AllocHGlobal(65536);
								uint dwDevCount = 0;
								unsafe
								{
									char** lpDevList = null;
									this.infoTip = "三所电子印章签署:EPS_GetDeviceList...";
									dwRslt = Ga3CardApi.EPS_GetDeviceList(&lpDevList, ref dwDevCount, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
									Marshal.FreeHGlobal(pDevList);
									if (dwRslt != 0)
									{
										break;
									}
									if (dwDevCount > 1)
									{
										// Several devices set the same fixed code as in
										// KeywordSign, so the reply reports that code with its
										// error text.
										dwRslt = 0xE0170027;
										break;
									}
									if (dwDevCount == 0)
									{
										Ga3CardApi.EPS_Finalize(0);
										return "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
									}
									//获取设备配置
									char* lpDevName = (char*)(*(IntPtr*)lpDevList);
									this.infoTip = "三所电子印章签署:EPS_GetDeviceInfo...";
									Ga3CardApi.EPS_DEVICE_INFO tDevInfo = new Ga3CardApi.EPS_DEVICE_INFO();
									dwRslt = Ga3CardApi.EPS_GetDeviceInfo((char*)(*(IntPtr*)lpDevList), ref tDevInfo, 0);
									if (dwRslt != 0)
									{
										break;
									}
									this.infoTip = "三所电子印章签署:EPS_SealVerify...";
									int nVerifyStatus = 0;//出参
									IntPtr ptrEPS_VERIFY_INFO = IntPtr.Zero;
									int structSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
									ptrEPS_VERIFY_INFO = Marshal.AllocHGlobal(structSize);
									dwRslt = Ga3CardApi.EPS_SealVerify(ESealOper.VERIFY_URL, lpDevName, ptrEPS_VERIFY_INFO, ref nVerifyStatus, IntPtr.Zero, IntPtr.Zero, 0);
									Marshal.FreeHGlobal(ptrEPS_VERIFY_INFO);
									if (dwRslt != 0)
									{
										break;
									}
									uint retry_num = 6;
									bool pinPassed = false;
									if (ESealOper.lastUserPinCode != null && ESealOper.lastUserPinCode != "")
									{
										this.infoTip = "三所电子印章签署:EPS_VerifyPIN...";
										dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), ESealOper.lastUserPinCode, &retry_num, 0);
										if (dwRslt == 0){//无错误，跳转验证计算印摘要消息
											pinPassed = true;
										}
                                        else if (0xE0170044 == dwRslt)//已设置，验证PIN码错误，剩余%d次重试！
                                        {
                                            System.Windows.Forms.MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n"); //重试输入
                                            ESealOper.lastUserPinCode = null;
                                            // A cached PIN the device rejects is dropped, and the
                                            // reply states the tries left, so the next call
                                            // prompts for a PIN.
                                            return "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retry_num + "\"}";
                                        }
                                        else//否则执行PIN码输入异常非本次退出
                                        {
                                            break;
                                        }
									}
									bool pinFailed = false;
									while (!pinPassed && retry_num > 0)
									{
										if (1 == tDevInfo.bPinBoardSupport)
										{
											this.infoTip = "请在设备上输入PIN码...";
                                            MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                                            dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), null, &retry_num, 0);
										}
										else
										{
											using (var ipcf = new InputPinCodeForm())
											{
												ipcf.TopMost = true;
                                                ipcf.m_passType = "请输入4至16位数字PIN码:";
												if (ipcf.ShowDialog() == DialogResult.OK)
												{
													string lpUserPin = ipcf.LastUserPinCode;
													this.infoTip = "三所电子印章签署:EPS_VerifyPIN circle...";
                                                    if (System.Text.RegularExpressions.Regex.IsMatch(lpUserPin, "^[0-9]{4,16}$"))
                                                    {
                                                        dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), lpUserPin, &retry_num, 0);
                                                        if (dwRslt == 0){
                                                            ESealOper.lastUserPinCode = lpUserPin;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        MessageBox.Show("PIN码格式错误");
                                                        continue;
                                                    }
												}else{
                                                    // Cancelling the PIN dialog ends signing with a
                                                    // cancel reply; nothing has been written yet.
                                                    return "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                                                }
											}
										}
										if (dwRslt == 0)
										{
											break;
										}
										else//有输入框的若验证失败，则重试“输入PIN验证”消息至剩余次数为0
										{
											this.infoTip = "三所电子印章签署:input PIN error...";
                                            if (0xE0170044 == dwRslt)
                                            {
                                                if (MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                                                {
                                                    // Cancelling after a wrong PIN returns the count of
                                                    // tries left.
                                                    return "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retry_num + "\"}";
                                                }
                                            }
                                            else
                                            {
                                                pinFailed = true;
                                                break;
                                            }
										}
									}
									if (pinFailed)
									{
										break;
									}
									//可以签署时
									//验证原文hash并计算用户签名
									byte[] notice=new byte[1];
									this.infoTip = "三所电子印章签署:EPS_ReadExtFile...";
									dwRslt = Ga3CardApi.EPS_ReadExtFile(lpDevName, 2, 10000, notice, (uint)notice.Length, 0);
									if (dwRslt != 0)
									{
										break;
									}
									uint DigestAlg = 0;
									if (notice[0] == 0x01)
									{
										DigestAlg = 2;
									}
									string hashInfo = "HASH：";
									if (1 == tDevInfo.bViewSupport && DigestAlg == 0)
									{
										byte[] value = new byte[32];
										uint valueLen = (uint)value.Length;
										Ga3CardApi.EPS_CERT_INFO tCertInfo = new Ga3CardApi.EPS_CERT_INFO();
										this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle...";
										dwRslt = Ga3CardApi.EPS_GetCertInfo(lpDevName, ref tCertInfo, 0);
										if (dwRslt == 0)
										{
											int structSize1 = Marshal.SizeOf(typeof(Ga3CardApi.EPS_CERT_INFO));
											IntPtr ptrEPS_CERT_INFO = IntPtr.Zero;
											ptrEPS_CERT_INFO = Marshal.AllocHGlobal(structSize1);
											Marshal.StructureToPtr(tCertInfo, ptrEPS_CERT_INFO, false);
											this.infoTip = "三所电子印章签署:EPS_Digest circle...";
											dwRslt = Ga3CardApi.EPS_Digest(dgst, (uint)dgst.Length, value, &valueLen, ptrEPS_CERT_INFO, "", 0);
											Marshal.FreeHGlobal(ptrEPS_CERT_INFO);
											if (dwRslt == 0)
											{
												for (int i = 16; i < 32; i++)
												{
													hashInfo += value[i].ToString("X2");
												}
												this.infoTip = "请比对字符串\"" + hashInfo + "\",与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮";
                                                MessageBox.Show(hashInfo + "\r\n请点击确定后，比对以上字符串与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮");
                                            }
										}
										else
										{
											this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle error...";
										}
									}
									//开始使用用户key签署
									Ga3CardApi.EPS_SIGNATURE_INFO tSignInfo = new Ga3CardApi.EPS_SIGNATURE_INFO();
									dwRslt = Ga3CardApi.EPS_Sign(ESealOper.TIMESTAMP_URL, lpDevName, dgst, (uint)dgst.Length, "", ref tSignInfo, IntPtr.Zero, IntPtr.Zero, DigestAlg);
                                    if (dwRslt != 0)
                                    {
                                        break;
                                    }                                
									//获取签名值
                                    this.infoTip = "三所电子印章签署:签署结束...";
                                    // SignResult is the device's signature struct in Base64, and
                                    // AddSignData embeds it as is.
                                    cloudServer.SignInfo.SignResult = Convert.ToBase64String(Ga3CardApi.Struct2Bytes(tSignInfo));
                                    signFlag = true;
									Ga3CardApi.EPS_Finalize(0);
								}
							} while (false);
						}
                        catch (Exception ex)
						{
							Ga3CardApi.EPS_Finalize(0);
							MyLog.WritLog("三所电子印章,签章失败:" + ex.Message);
                            return "{\"Code\":-1, \"Reason\":\"三所电子印章,签章失败:" + ex.Message.Replace("\r\n", " ") + "\"}";
						}
						if (!signFlag)
						{
							string lpErrStr = Ga3CardApi.EPS_GetLastErrString(dwRslt);
							this.infoTip = "三所电子印章签署:EPS_GetLastErrString...";
							this.infoTip = "三所电子印章签署:failed " + lpErrStr;
                            MyLog.WritLog("三所电子印章,签章失败, 错误代码:" + dwRslt + ",错误信息:" + lpErrStr );
							return "{\"Code\":-1, \"Reason\":\"三所电子印章,签章失败, 错误代码:" + dwRslt + ",错误信息:" + lpErrStr + "\"}";
						}
						this.infoTip = "三所电子印章签署:finish";
					}
					else
					{
						return jsonRst;
					}
				}
				else
				{
					try
					{
                        // This path hashes GetFileByte, not the decoded GetFileContent that
                        // KeywordSign and DoUsbKeySign use; the SM3 value becomes HashB64.
                        byte[] dgst = signImpl.GetFileByte();//获取摘要
                        if (dgst == null)
                        {
                            MyLog.WritLog("UsbKeySign中，获取文件流失败:");
                            return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
                        }
						byte[] digestHash = DigestAlgorithms.Digest("SM3", dgst);
						cloudServer.SignInfo.HashB64 = Convert.ToBase64String(digestHash);
						using (Ukey myUKey = new Ukey(true))
						{
							if (myUKey.IsOpenDev)
							{
                                if (myUKey.VerifyUserPin(Ukey.lastUserPinCode) != 0)
                                {
                                    return "{\"Code\":-1, \"Reason\":\"验证用户PIN码失败\"}";
                                }
                                // The container name comes from the static Ukey._curContainerName
                                // here, not from ReadKeyContainerName as on the other key paths.
                                string contaierName = Ukey._curContainerName.ToString();
								byte[] signAttrDer = GetSignAttrDer(Ukey._curX509Certificate2.RawData, digestHash, now);
								uint sigLen = 200;
								byte[] signatureValue = new byte[200];
								if (myUKey.SM2Signature(contaierName.Trim('\0'), signAttrDer, signAttrDer.Length, signatureValue, ref sigLen) != 0)
								{
                                    return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
								}
                                byte[] signatureValueTmp = new byte[sigLen];
                                int signI = 0;
                                for (signI = 0; signI < sigLen; signI++)
                                {
                                    signatureValueTmp[signI] = signatureValue[signI];
                                }
                                string rHex = "";
                                string sHex = "";
                                for (int i = 0; i < 32; i++)
                                {
                                    if (signatureValueTmp.Length > 32 + i)
                                    {
                                        rHex += signatureValueTmp[32 + i].ToString("X2");
                                    }
                                    if (signatureValueTmp.Length > 32 + 64 + i)
                                    {
                                        sHex += signatureValueTmp[32 + 64 + i].ToString("X2");
                                    }
                                }
                                byte[] signedAttr = DerEncode(new BigInteger(rHex, 16), new BigInteger(sHex, 16));
                                cloudServer.SignInfo.SignedAttrB64 = Convert.ToBase64String(signedAttr);
								//证书信息
								byte[] cert = Convert.FromBase64String(param.Cert.CertB64);
								// A TBSSign structure is built from version 1, the seal in
								// SignInfo.SESSeal, the signing time, the content hash, the text
								// all, the certificate and an algorithm identifier. It is
								// DER-encoded and signed by the key into a 512-byte buffer. A
								// signing failure or a null encoding stops with a JSON error.
								TBSSign tbs=new TBSSign(1,cloudServer.SignInfo.SESSeal,now,digestHash,"all",cert,"1.2.156.10197.1.501");
								byte[] tb = tbs.GetDerEncoded();
								if (tb != null)
								{
									byte[] sigValue;
									uint sigVLen = 512;
									sigValue = new byte[512];
									wRet = myUKey.UKeySignature(contaierName.Trim('\0'), tb, tb.Length, sigValue, ref sigVLen);
									if (wRet == 0)
									{
										SESSignature SESSignature = new SESSignature(tbs, sigValue);
									}
									else
									{
                                        return "{\"Code\":-1, \"Reason\":\"电子签章签署失败\"}";
									}
								}
								else
								{
                                    return "{\"Code\":-1, \"Reason\":\"电子签章打包\"}";
								}
							}
							else
							{
                                return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
							}
						}
					}
                    catch (Ukey.ReadError ex)
					{
						MyLog.WritLog("UsbKeySign中，UKey签署异常:" + ex.Message);
                        return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
					}
                    catch (Exception ex)
					{
						MyLog.WritLog("UsbKeySign中，UKey签署异常:" + ex.Message);
                        return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
					}
					//若使用UKey进行签署
					if (cloudServer.SignInfo.HashB64 != null && cloudServer.SignInfo.CertB64 != null && cloudServer.SignInfo.SignedAttrB64 != null)
					{
						byte[] cert = Convert.FromBase64String(cloudServer.SignInfo.CertB64);
						byte[] signedAttrs = Convert.FromBase64String(cloudServer.SignInfo.SignedAttrB64);
						byte[] dgst = Convert.FromBase64String(cloudServer.SignInfo.HashB64);
						byte[] signResult = new byte[6000];
						// As in KeywordSign, PdfGenSig combines the certificate, the signed
						// attributes, the digest and now.
						signImpl.PdfGenSig(cert, signedAttrs, dgst, now, out signResult);
						cloudServer.SignInfo.SignResult = Convert.ToBase64String(signResult);
					}
				}
                //添加时间戳
                if (!StringUtil.IsNull(timestampURI))
                {
                    string rst = signImpl.AddTimestamp(cloudServer.SignInfo.SignResult, timestampURI);
                    if (StringUtil.IsNull(rst))
                    {
                        MyLog.WritLog("执行AddTimestamp异常:" + wRet.ToString());
                        // A timestamp failure is reported with the number 5149 in the reason text.
                        return "{\"Code\":-1, \"Reason\":\"执行AddTimestamp异常:5149\"}";
                    }
                    cloudServer.SignInfo.SignResult = rst;
                }
                //添加到pdf文件内
                if ((wRet = signImpl.AddSignData(cloudServer.SignInfo.SignResult, cloudServer.SignInfo.HashB64)) > 0)
                {
                    MyLog.WritLog("执行AddSignData异常:" + wRet.ToString());
                    return "{\"Code\":-1, \"Reason\":\"执行AddSignData异常:" + wRet.ToString() + "\"}";
                }
                //get sign result
                retBytes = signImpl.GetOutputByte();
            }
            this.infoTip = "签署文件完成...";
            // A null result from any branch ends here, before the input file is touched.
            if (retBytes == null)
            {
                return "{\"Code\":-1, \"Reason\":\"签署pdf文件失败:\"}";
            }
            //out file path
            try
            {
                if (!File.Exists(param.File.FileName))
                {
                    File.Create(param.File.FileName);
                }
                // The bytes are written in 1 MiB chunks through a scratch buffer. For 2,500,000
                // bytes, two full chunks of 1,048,576 go first; then readbytes is 2,097,152 and
                // the last chunk shrinks to 402,848. datalen goes 2,500,000, 1,451,424, 402,848,
                // then -645,728, and the loop ends.
                int datalen = retBytes.Length;
                int readbytes = 0;
                using (FileStream fs = new FileStream(param.File.FileName, FileMode.Create))
                {
                    while (datalen > 0)
                    {
                        int len = 1024 * 1024;
                        byte[] b = new byte[1024 * 1024];
                        if ((readbytes + len) > retBytes.Length)
                        {
                            len = retBytes.Length - readbytes;
                            Array.Copy(retBytes, readbytes, b, 0, len);
                        }
                        else
                        {
                            Array.Copy(retBytes, readbytes, b, 0, len);
                        }
                        fs.Write(b, 0, len);
                        datalen -= 1024 * 1024;
                        readbytes += 1024 * 1024;
                    }
                }
                // The sign log goes out only after the file is written. An exception from it is
                // caught below and reported as a write failure, although the file is already
                // saved.
                ExecSendSignLog(cloudServer);
            }
            catch (Exception ex)
            {
                MyLog.WritLog("UsbKeySign中，签署后写入文件失败:" + ex.Message);
                return "{\"Code\":-1, \"Reason\":\"签署后写入文件失败:" + ex.Message + "\"}";
            }
            // Data is the Sid in SignInfo; for keyword signing this is the id of the last hit.
            return "{\"Code\":0, \"Reason\":\"签署成功\", \"Data\":\"" + cloudServer.SignInfo.Sid + "\"}";
        }
        /// <summary>
        /// Builds a FileSignLog from the parameters and SignInfo of a finished signing plus this
        /// machine's host details, and sends it. SaveSignLogToLocal is attached to sendSignEvent
        /// first, so any record the log object raises through that event is stored in the local
        /// cache.
        /// </summary>
        public void ExecSendSignLog(CloudServer cloudServer)
        {
            FileSignLog retLog = new FileSignLog();
            string fileName = cloudServer.ParamSign.File.FileName;
            retLog.FilePath = fileName;
            // FileName is the text between the last backslash and the last dot, so
            // C:\docs\contract.v2.pdf gives contract.v2.
            retLog.FileName = fileName.Substring(fileName.LastIndexOf("\\") + 1, fileName.LastIndexOf(".") - (fileName.LastIndexOf("\\") + 1));
            retLog.SignId = cloudServer.SignInfo.Sid;
            retLog.SealCode = cloudServer.ParamSign.Seal.SealId;
            HostInformation hostInfo = new HostInformation();
            hostInfo.LoadFromSystem();
            retLog.MainboardId = hostInfo.MainboardId;
            retLog.HostName = hostInfo.HostName;
            // A host list that is null leaves its field unset; the others are joined with commas.
            if (hostInfo.LocalIPs != null)
            {
                retLog.ClientIP = string.Join(",", hostInfo.LocalIPs);
            }
            if (hostInfo.CpuIds != null)
            {
                retLog.CpuIds = string.Join(",", hostInfo.CpuIds);
            }
            if (hostInfo.DiskIds != null)
            {
                retLog.DiskIds = string.Join(",", hostInfo.DiskIds);
            }
            retLog.CertSn = cloudServer.ParamSign.Cert.CertId;
            retLog.SignLocalTime = cloudServer.SignInfo.SignDate;
            retLog.SignServerTime = cloudServer.SignInfo.SignServerDate;
            retLog.OriginalFileHash = cloudServer.SignInfo.HashB64;
            retLog.SignatureBytes = cloudServer.SignInfo.SignResult;
            retLog.SignType = cloudServer.ParamSign.SignType;
            retLog.SignPages = cloudServer.ParamSign.File.PosPage;
            retLog.IsActive = 0;
			// SysFlag records the path: 1 for the seal device server type and 2 for all others.
			// IsActive starts at 0.
			if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
			{
                retLog.SysFlag = 1;
			}
			else
			{
                retLog.SysFlag = 2;
			}
            retLog.sendSignEvent += SaveSignLogToLocal;
            retLog.SendSignLog();
        }

        //批量签署（多文件）
        public string UsbKeySignMutilFiles(string signParams)
        {
            // Batch form of UsbKeySign. The certificate and seal are read once. Then every .pdf
            // file directly in SourceFilePath is signed and written under the same name to
            // DestFilePath, each with its own sign id and log. The first failure returns at once:
            // files already written stay written, and later files are not processed.
            this.infoTip = "准备签署文件.";
            ParamSign param = new ParamSign();
            int wRet;
            if ((wRet = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载签署参数错误:" + wRet.ToString() + "\"}";
            }
            //设置签章服务器类型
            switch (param.SignServerType)
            {
                case 0:
                    SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.Local_Server;
                    break;
                case 1:
                    SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.ESign_Server;
                    break;
                case 2:
                    SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.ZYSign_Server;
                    break;
                case 3:
                    SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.GA3ESeal_Server;
                    break;
                default:
                    break;
            }
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
            {
                //判断是否超时
                DateTime? sysTime = WebTimeOper.getWebTime();
                // A fixed network-time cut-off guards the seal device path; having no time, or a
                // later time, stops the batch.
                DateTime useTermEndTime = new DateTime(2025, 12, 8);
                if (sysTime == null)
                {
                    return "{\"Code\":-1, \"Reason\":\"网络连接失败，请确认当前网络连接正常.\"}";
                }
                if ((DateTime)sysTime > useTermEndTime)
                {
                    return "{\"Code\":-1, \"Reason\":\"签章软件有新版本, 请升级软件.\"}";
                }

            }
            else if (param.IsNetSign == true)
            {
                SystemConfig.SYSTEM_SERVER_TYPE = SystemConfig.ServerType.ESign_Server;
                if (esignAccount == null || esignPwd == null || esignAccount.Trim() == "" || esignPwd.Trim() == "")
                {
                    return "{\"Code\":-1, \"Reason\":\"网络签章，请设置用户名和密码.\"}";
                }
                //验证登录
                if (!CloudServer.VerifyLogin(esignAccount, esignPwd))
                {
                    return "{\"Code\":-1, \"Reason\":\"验证用户名" + esignAccount + "和密码失败.\"}";
                }
            }
            //不打开pdf文件
            int alg = 2;//国密
            // No PDF is opened before the key is read; each file is opened inside the loop.
            this.infoTip = "正在读取USBKey中的电子印章...";
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
            {
                string jsonStr = ESealOper.GetUkeyESeal();
                JObject retJSon = (JObject)JsonConvert.DeserializeObject(jsonStr);
                if (retJSon != null && int.Parse(retJSon["Code"].ToString()) == 0)
                {
                    param.Cert.CertId = retJSon["CertSN"].ToString();
                    param.Cert.CertB64 = retJSon["CertB64"].ToString();
                    string xmlSESeal = retJSon["xmlSESeal"].ToString();
                    param.Seal.SealId = retJSon["SealId"].ToString();
                    param.Seal.SealData = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlSESeal));
                }
                else
                {
                    return jsonStr;
                }
            }
            else
            {
                try
                {
                    using (Ukey myUKey = new Ukey(true))
                    {
                        if (myUKey.IsOpenDev)
                        {
                            string contaierName = myUKey.ReadKeyContainerName();
                            param.Cert.CertB64 = myUKey.ReadCertificateBase64();
                            param.Cert.CertId = Ukey._curX509Certificate2.SerialNumber;
                            alg = myUKey.GetCertAlgType();
                            string seSealXml = myUKey.ReadSESealInfo();
                            param.Seal.SealId = myUKey.GetSESealID(seSealXml);
                            string md5 = myUKey.GetSESealIMGMd5(seSealXml);
                            param.Seal.SealData = Convert.ToBase64String(Encoding.UTF8.GetBytes(seSealXml));
                        }
                        else
                        {
                            return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                        }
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
            // SIdList collects each file's sign id with a leading comma, so two files give
            // ,id1,id2 in Data. A directory with no PDF files gives an empty string with Code 0.
            string SIdList = "";
            DirectoryInfo sourceDir = new DirectoryInfo(param.File.SourceFilePath);
            // A missing source directory stops the batch before any file is touched.
            if (!Directory.Exists(param.File.SourceFilePath))
            {
                return "{\"Code\":-1, \"Reason\":\"原目录不存在:" + param.File.SourceFilePath + "\"}";
            }
            // GetFiles with the *.pdf pattern looks only at the top level of the directory.
            foreach (FileInfo fileInfo in sourceDir.GetFiles("*.pdf"))
            {
                param.SId = Guid.NewGuid().ToString();
                SIdList += "," + param.SId;
                // The same ParamSign object serves every file with only SId changed, so each
                // CloudServer carries that file's id.
                CloudServer cloudServer = new CloudServer(param, alg, esignAccount, esignPwd);
                //打开pdf文件
                if ((wRet = signImpl.SetReader(fileInfo.FullName, param.File.FilePaswd)) > 0)
                {
                    return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + wRet.ToString() + "\"}";
                }
                //执行签署操作
                byte[] retBytes = null;
                if (param.SignType == 4)
                {
                    // KeywordSign gets this file's full path, so the search and the first hit both
                    // use the file opened just above.
                    retBytes = KeywordSign(param, cloudServer, fileInfo.FullName);
                }
                else
                {
                    DateTime now = DateTime.Now;
                    if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                    {
                        DateTime? serverTime = cloudServer.GetServerSignTime();
                        if (serverTime.HasValue)
                        {
                            now = Convert.ToDateTime(serverTime);
                            cloudServer.SignInfo.SignServerDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                            cloudServer.SignInfo.SignDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            return "{\"Code\":-1, \"Reason\":\"网络签章，获取服务器时间失败.\"}";
                        }
                    }
                    else
                    {
                        // Here a missing server time for the other server types does not stop the
                        // batch. SignDate gets the local time and SignServerDate is not set by
                        // this step.
                        DateTime? serverTime = CloudServer.GetServerTime(JsonConvert.SerializeObject(new Base2<string, string>(param.Cert.CertId, param.Seal.SealId)));
                        if (serverTime.HasValue)
                        {
                            cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                            DateTime wTime = Convert.ToDateTime(serverTime);
                            cloudServer.SignInfo.SignServerDate = wTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                    }
                    //设置签章信息
                    if ((wRet = signImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
                    {
                        return "{\"Code\":-1, \"Reason\":\"执行SetSignatureInfo异常:" + wRet.ToString() + "\"}";
                    }
                    //创建签章戳
                    if ((wRet = signImpl.CreateSignStamper()) > 0)
                    {
                        return "{\"Code\":-1, \"Reason\":\"执行CreateSignStamper异常:" + wRet.ToString() + "\"}";
                    }
                    this.infoTip = "开始签署文件...";
                    //用精剑电子印章签署
                    if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
                    {
						// The seal device and USB key branches repeat UsbKeySign step for step and
						// return on the first failure.
						cloudServer.SignInfo.SignDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                        byte[] dgst = Convert.FromBase64String(signImpl.GetFileContent());//获取摘要
                        if (dgst == null)
                        {
                            MyLog.WritLog("UsbKeySign中，获取文件流失败:");
                            return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
                        }
                        //使用KEY签署摘要
                        this.infoTip = "三所电子印章签署:ESealDigest...";
                        string jsonRst = ESealOper.ESealDigest(dgst, "");
                        JObject retJSon = (JObject)JsonConvert.DeserializeObject(jsonRst);
                        if (retJSon != null && int.Parse(retJSon["Code"].ToString()) == 0)
                        {
                            cloudServer.SignInfo.HashB64 = retJSon["HashB64"].ToString();
                            uint dwRslt = 0;
                            bool signFlag = false;
                            try
                            {
                                do
                                {
                                    this.infoTip = "三所电子印章签署:EPS_Initialize...";
                                    dwRslt = Ga3CardApi.EPS_Initialize(0);
                                    if (dwRslt != 0)
                                    {
                                        break;
                                    }
                                    IntPtr pDevList = Marshal.AllocHGlobal(65536);
                                    uint dwDevCount = 0;
                                    unsafe
                                    {
                                        char** lpDevList = null;
                                        this.infoTip = "三所电子印章签署:EPS_GetDeviceList...";
                                        dwRslt = Ga3CardApi.EPS_GetDeviceList(&lpDevList, ref dwDevCount, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                                        Marshal.FreeHGlobal(pDevList);
                                        if (dwRslt != 0)
                                        {
                                            break;
                                        }
                                        if (dwDevCount > 1)
                                        {
                                            dwRslt = 0xE0170027;
                                            break;
                                        }
                                        if (dwDevCount == 0)
                                        {
                                            Ga3CardApi.EPS_Finalize(0);
                                            return "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
                                        }
                                        //获取设备配置
                                        char* lpDevName = (char*)(*(IntPtr*)lpDevList);
                                        this.infoTip = "三所电子印章签署:EPS_GetDeviceInfo...";
                                        Ga3CardApi.EPS_DEVICE_INFO tDevInfo = new Ga3CardApi.EPS_DEVICE_INFO();
                                        dwRslt = Ga3CardApi.EPS_GetDeviceInfo((char*)(*(IntPtr*)lpDevList), ref tDevInfo, 0);
                                        if (dwRslt != 0)
                                        {
                                            break;
                                        }
                                        this.infoTip = "三所电子印章签署:EPS_SealVerify...";
                                        int nVerifyStatus = 0;//出参
                                        IntPtr ptrEPS_VERIFY_INFO = IntPtr.Zero;
                                        int structSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
                                        ptrEPS_VERIFY_INFO = Marshal.AllocHGlobal(structSize);
                                        dwRslt = Ga3CardApi.EPS_SealVerify(ESealOper.VERIFY_URL, lpDevName, ptrEPS_VERIFY_INFO, ref nVerifyStatus, IntPtr.Zero, IntPtr.Zero, 0);
                                        Marshal.FreeHGlobal(ptrEPS_VERIFY_INFO);
                                        if (dwRslt != 0)
                                        {
                                            break;
                                        }
                                        uint retry_num = 6;
                                        bool pinPassed = false;
                                        if (ESealOper.lastUserPinCode != null && ESealOper.lastUserPinCode != "")
                                        {
                                            this.infoTip = "三所电子印章签署:EPS_VerifyPIN...";
                                            dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), ESealOper.lastUserPinCode, &retry_num, 0);
                                            if (dwRslt == 0)
                                            {//无错误，跳转验证计算印摘要消息
                                                pinPassed = true;
                                            }
                                            else if (0xE0170044 == dwRslt)//已设置，验证PIN码错误，剩余%d次重试！
                                            {
                                                System.Windows.Forms.MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n"); //重试输入
                                                // A rejected cached PIN also ends the whole batch,
                                                // and the earlier files stay written.
                                                ESealOper.lastUserPinCode = null;
                                                return "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retry_num + "\"}";
                                            }
                                            else//否则执行PIN码输入异常非本次退出
                                            {
                                                break;
                                            }
                                        }
                                        bool pinFailed = false;
                                        while (!pinPassed && retry_num > 0)
                                        {
                                            if (1 == tDevInfo.bPinBoardSupport)
                                            {
                                                this.infoTip = "请在设备上输入PIN码...";
                                                MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                                                dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), null, &retry_num, 0);
                                            }
                                            else
                                            {
                                                using (var ipcf = new InputPinCodeForm())
                                                {
                                                    ipcf.TopMost = true;
                                                    ipcf.m_passType = "请输入4至16位数字PIN码:";
                                                    if (ipcf.ShowDialog() == DialogResult.OK)
                                                    {
                                                        string lpUserPin = ipcf.LastUserPinCode;
                                                        this.infoTip = "三所电子印章签署:EPS_VerifyPIN circle...";
                                                        if (System.Text.RegularExpressions.Regex.IsMatch(lpUserPin, "^[0-9]{4,16}$"))
                                                        {
                                                            dwRslt = Ga3CardApi.EPS_VerifyPIN((char*)(*(IntPtr*)lpDevList), lpUserPin, &retry_num, 0);
                                                            if (dwRslt == 0)
                                                            {
                                                                ESealOper.lastUserPinCode = lpUserPin;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            MessageBox.Show("PIN码格式错误");
                                                            continue;
                                                        }
                                                    }else{
                                                        return "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                                                    }
                                                }
                                            }
                                            if (dwRslt == 0)
                                            {
                                                break;
                                            }
                                            else//有输入框的若验证失败，则重试“输入PIN验证”消息至剩余次数为0
                                            {
                                                this.infoTip = "三所电子印章签署:input PIN error...";
                                                if (0xE0170044 == dwRslt)
                                                {
                                                    if (MessageBox.Show("PIN码输入错误，剩余次数：" + retry_num + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                                                    {
                                                        return "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retry_num + "\"}";
                                                    }
                                                }
                                                else
                                                {
                                                    pinFailed = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (pinFailed)
                                        {
                                            break;
                                        }
                                        //可以签署时
                                        //验证原文hash并计算用户签名
                                        byte[] notice = new byte[1];
                                        this.infoTip = "三所电子印章签署:EPS_ReadExtFile...";
                                        dwRslt = Ga3CardApi.EPS_ReadExtFile(lpDevName, 2, 10000, notice, (uint)notice.Length, 0);
                                        if (dwRslt != 0)
                                        {
                                            break;
                                        }
                                        uint DigestAlg = 0;
                                        if (notice[0] == 0x01)
                                        {
                                            DigestAlg = 2;
                                        }
                                        string hashInfo = "HASH：";
                                        if (1 == tDevInfo.bViewSupport && DigestAlg == 0)
                                        {
                                            byte[] value = new byte[32];
                                            uint valueLen = (uint)value.Length;
                                            Ga3CardApi.EPS_CERT_INFO tCertInfo = new Ga3CardApi.EPS_CERT_INFO();
                                            this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle...";
                                            dwRslt = Ga3CardApi.EPS_GetCertInfo(lpDevName, ref tCertInfo, 0);
                                            if (dwRslt == 0)
                                            {
                                                int structSize1 = Marshal.SizeOf(typeof(Ga3CardApi.EPS_CERT_INFO));
                                                IntPtr ptrEPS_CERT_INFO = IntPtr.Zero;
                                                ptrEPS_CERT_INFO = Marshal.AllocHGlobal(structSize1);
                                                Marshal.StructureToPtr(tCertInfo, ptrEPS_CERT_INFO, false);
                                                this.infoTip = "三所电子印章签署:EPS_Digest circle...";
                                                dwRslt = Ga3CardApi.EPS_Digest(dgst, (uint)dgst.Length, value, &valueLen, ptrEPS_CERT_INFO, "", 0);
                                                Marshal.FreeHGlobal(ptrEPS_CERT_INFO);
                                                if (dwRslt == 0)
                                                {
                                                    for (int i = 16; i < 32; i++)
                                                    {
                                                        hashInfo += value[i].ToString("X2");
                                                    }
                                                    this.infoTip = "请比对字符串\"" + hashInfo + "\",与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮";
                                                    MessageBox.Show(hashInfo + "\r\n请点击确定后，比对以上字符串与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮");
                                                }
                                            }
                                            else
                                            {
                                                this.infoTip = "三所电子印章签署:EPS_GetCertInfo circle error...";
                                            }
                                        }
                                        //开始使用用户key签署
                                        Ga3CardApi.EPS_SIGNATURE_INFO tSignInfo = new Ga3CardApi.EPS_SIGNATURE_INFO();
                                        dwRslt = Ga3CardApi.EPS_Sign(ESealOper.TIMESTAMP_URL, lpDevName, dgst, (uint)dgst.Length, "", ref tSignInfo, IntPtr.Zero, IntPtr.Zero, DigestAlg);
                                        if (dwRslt != 0)
                                        {
                                            break;
                                        }
                                        //获取签名值
                                        this.infoTip = "三所电子印章签署:签署结束...";
                                        cloudServer.SignInfo.SignResult = Convert.ToBase64String(Ga3CardApi.Struct2Bytes(tSignInfo));
                                        signFlag = true;
                                        Ga3CardApi.EPS_Finalize(0);
                                    }
                                } while (false);
                            }
                            catch (Exception ex)
                            {
                                Ga3CardApi.EPS_Finalize(0);
                                MyLog.WritLog("三所电子印章,签章失败:" + ex.Message);
                                return "{\"Code\":-1, \"Reason\":\"三所电子印章,签章失败:" + ex.Message.Replace("\r\n", " ") + "\"}";
                            }
                            if (!signFlag)
                            {
                                string lpErrStr = Ga3CardApi.EPS_GetLastErrString(dwRslt);
                                this.infoTip = "三所电子印章签署:EPS_GetLastErrString...";
                                this.infoTip = "三所电子印章签署:failed " + lpErrStr;
                                MyLog.WritLog("三所电子印章,签章失败, 错误代码:" + dwRslt + ",错误信息:" + lpErrStr);
                                return "{\"Code\":-1, \"Reason\":\"三所电子印章,签章失败, 错误代码:" + dwRslt + ",错误信息:" + lpErrStr + "\"}";
                            }
                            this.infoTip = "三所电子印章签署:finish";
                        }
                        else
                        {
                            return jsonRst;
                        }
                    }
                    else
                    {
                        try
                        {
                            byte[] dgst = signImpl.GetFileByte();//获取摘要
                            if (dgst == null)
                            {
                                MyLog.WritLog("UsbKeySign中，获取文件流失败:");
                                return "{\"Code\":-1, \"Reason\":\"UKey签署异常,获取文件流失败\"}";
                            }
                            byte[] digestHash = DigestAlgorithms.Digest("SM3", dgst);
                            cloudServer.SignInfo.HashB64 = Convert.ToBase64String(digestHash);
                            using (Ukey myUKey = new Ukey(true))
                            {
                                if (myUKey.IsOpenDev)
                                {
                                    if (myUKey.VerifyUserPin(Ukey.lastUserPinCode) != 0)
                                    {
                                        return "{\"Code\":-1, \"Reason\":\"验证用户PIN码失败\"}";
                                    }
                                    // Unlike UsbKeySign, this path reads the container name from
                                    // the key and builds no TBSSign structure.
                                    string contaierName = myUKey.ReadKeyContainerName();
                                    byte[] signAttrDer = GetSignAttrDer(Ukey._curX509Certificate2.RawData, digestHash, now);
                                    uint sigLen = 200;
                                    byte[] signatureValue = new byte[200];
                                    if (myUKey.SM2Signature(contaierName.Trim('\0'), signAttrDer, signAttrDer.Length, signatureValue, ref sigLen) != 0)
                                    {
                                        return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
                                    }
                                    byte[] signatureValueTmp = new byte[sigLen];
                                    int signI = 0;
                                    for (signI = 0; signI < sigLen; signI++)
                                    {
                                        signatureValueTmp[signI] = signatureValue[signI];
                                    }
                                    string rHex = "";
                                    string sHex = "";
                                    for (int i = 0; i < 32; i++)
                                    {
                                        if (signatureValueTmp.Length > 32 + i)
                                        {
                                            rHex += signatureValueTmp[32 + i].ToString("X2");
                                        }
                                        if (signatureValueTmp.Length > 32 + 64 + i)
                                        {
                                            sHex += signatureValueTmp[32 + 64 + i].ToString("X2");
                                        }
                                    }
                                    byte[] signedAttr = DerEncode(new BigInteger(rHex, 16), new BigInteger(sHex, 16));
                                    cloudServer.SignInfo.SignedAttrB64 = Convert.ToBase64String(signedAttr);
                                }
                                else
                                {
                                    return "{\"Code\":-1, \"Reason\":\"读取证书异常\"}";
                                }
                            }
                        }
                        catch (Ukey.ReadError ex)
                        {
                            MyLog.WritLog("UsbKeySign中，UKey签署异常:" + ex.Message);
                            return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("UsbKeySign中，UKey签署异常:" + ex.Message);
                            return "{\"Code\":-1, \"Reason\":\"UKey签署异常\"}";
                        }
                        //若使用UKey进行签署
                        if (cloudServer.SignInfo.HashB64 != null && cloudServer.SignInfo.CertB64 != null && cloudServer.SignInfo.SignedAttrB64 != null)
                        {
                            byte[] cert = Convert.FromBase64String(cloudServer.SignInfo.CertB64);
                            byte[] signedAttrs = Convert.FromBase64String(cloudServer.SignInfo.SignedAttrB64);
                            byte[] dgst = Convert.FromBase64String(cloudServer.SignInfo.HashB64);
                            byte[] signResult = new byte[6000];
                            signImpl.PdfGenSig(cert, signedAttrs, dgst, now, out signResult);
                            cloudServer.SignInfo.SignResult = Convert.ToBase64String(signResult);
                        }
                    }
                    //添加时间戳
                    if (!StringUtil.IsNull(timestampURI))
                    {
                        string rst = signImpl.AddTimestamp(cloudServer.SignInfo.SignResult, timestampURI);
                        if (StringUtil.IsNull(rst))
                        {
                            MyLog.WritLog("执行AddTimestamp异常:" + wRet.ToString());
                            return "{\"Code\":-1, \"Reason\":\"执行AddTimestamp异常:5149\"}";
                        }
                        cloudServer.SignInfo.SignResult = rst;
                    }
                    //添加到pdf文件内
                    if ((wRet = signImpl.AddSignData(cloudServer.SignInfo.SignResult, cloudServer.SignInfo.HashB64)) > 0)
                    {
                        MyLog.WritLog("执行AddSignData异常:" + wRet.ToString());
                        return "{\"Code\":-1, \"Reason\":\"执行AddSignData异常:" + wRet.ToString() + "\"}";
                    }
                    //get sign result
                    retBytes = signImpl.GetOutputByte();
                    // Dispose releases the document after its bytes are read; the next file is
                    // loaded by SetReader at the top of the loop.
                    signImpl.Dispose();
                }
                this.infoTip = "签署文件完成...";
                if (retBytes == null)
                {
                    return "{\"Code\":-1, \"Reason\":\"签署pdf文件失败,请查看日志\"}";
                }
                try
                {
                    //创建目标目录
                    if (!Directory.Exists(param.File.DestFilePath))
                    {
                        // The destination directory is created on demand, along with any missing
                        // parents.
                        Directory.CreateDirectory(param.File.DestFilePath);
                    }
                    // Output goes to DestFilePath joined with a backslash and the source file
                    // name, so an existing file of that name is replaced. The chunked write works
                    // as in UsbKeySign.
                    using (FileStream fs = new FileStream(param.File.DestFilePath + "\\" + fileInfo.Name, FileMode.Create))
                    {
                        int datalen = retBytes.Length;
                        int readbytes = 0;
                        while (datalen > 0)
                        {
                            int len = 1024 * 1024;
                            byte[] b = new byte[1024 * 1024];
                            if ((readbytes + len) > retBytes.Length)
                            {
                                len = retBytes.Length - readbytes;
                                Array.Copy(retBytes, readbytes, b, 0, len);
                            }
                            else
                            {
                                Array.Copy(retBytes, readbytes, b, 0, len);
                            }
                            fs.Write(b, 0, len);
                            datalen -= 1024 * 1024;
                            readbytes += 1024 * 1024;
                        }
                    }

                    //记录日志
                    FileSignLog retLog = new FileSignLog();
                    // The log is built inline with the same fields as ExecSendSignLog, but
                    // FilePath and FileName come from this file's source path.
                    string fileName = fileInfo.FullName;
                    retLog.FilePath = fileName;
                    retLog.FileName = fileName.Substring(fileName.LastIndexOf("\\") + 1, fileName.LastIndexOf(".") - (fileName.LastIndexOf("\\") + 1));
                    retLog.SignId = cloudServer.SignInfo.Sid;
                    retLog.SealCode = cloudServer.ParamSign.Seal.SealId;
                    HostInformation hostInfo = new HostInformation();
                    hostInfo.LoadFromSystem();
                    retLog.MainboardId = hostInfo.MainboardId;
                    retLog.HostName = hostInfo.HostName;
                    if (hostInfo.LocalIPs != null)
                    {
                        retLog.ClientIP = string.Join(",", hostInfo.LocalIPs);
                    }
                    if (hostInfo.CpuIds != null)
                    {
                        retLog.CpuIds = string.Join(",", hostInfo.CpuIds);
                    }
                    if (hostInfo.DiskIds != null)
                    {
                        retLog.DiskIds = string.Join(",", hostInfo.DiskIds);
                    }
                    retLog.CertSn = cloudServer.ParamSign.Cert.CertId;
                    retLog.SignLocalTime = cloudServer.SignInfo.SignDate;
                    retLog.SignServerTime = cloudServer.SignInfo.SignServerDate;
                    retLog.OriginalFileHash = cloudServer.SignInfo.HashB64;
                    retLog.SignatureBytes = cloudServer.SignInfo.SignResult;
                    retLog.SignType = cloudServer.ParamSign.SignType;
                    retLog.SignPages = cloudServer.ParamSign.File.PosPage;
                    retLog.IsActive = 0;
                    if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
                    {
                        retLog.SysFlag = 1;
                    }
                    else
                    {
                        retLog.SysFlag = 2;
                    }
                    retLog.sendSignEvent += SaveSignLogToLocal;//添加事件
                    retLog.SendSignLog();
                }
                catch (Exception ex)
                {
                    MyLog.WritLog("UsbKeySign中，签署后写入文件失败:" + ex.Message);
                    return "{\"Code\":-1, \"Reason\":\"签署后写入文件失败:" + ex.Message + "\"}";
                }
            }
            return "{\"Code\":0, \"Reason\":\"多文件批量签署成功,请打开输出文件夹查看签署后文件\", \"Data\":\"" + SIdList + "\"}";
        }
        /// <summary>
        /// Handler for FileSignLog.sendSignEvent. It creates the cache database on first use, then
        /// inserts the record.
        /// </summary>
        private void SaveSignLogToLocal(FileSignLog signlog) 
        {
            if (!ZySignDBCache.IsExistsSqliteDB())
            {
                ZySignDBCache.CreateSqliteDB();
            }
            ZySignDBCache.InsertSignLog(signlog);
        }
		//云端电子签章
        public string CloudSign(string signParams)
        {
            // Signs through the cloud server and writes the result over the input file. The
            // certificate comes from the server first, then the seal, then AddSignToServer runs;
            // each failure returns ERROR_FLAG with the server's code. Keyword or position signing
            // follows, and the sign id is returned on success. A signing failure returns a plain
            // message without ERROR_FLAG, so callers must check for both forms.
            ParamSign param = new ParamSign();
            int wRet;
            if ((wRet = param.LoadByXML(signParams)) > 0)
            {
                return ERROR_FLAG + wRet.ToString();
            }
            // This constructor takes no algorithm argument, unlike the one the USB key paths use.
            CloudServer cloudServer = new CloudServer(param,esignAccount,esignPwd);
            //get cert by sercer
            if ((wRet = cloudServer.GetCertFromServer()) > 0)
            {
                return ERROR_FLAG + wRet.ToString();
            }
            //get seal by server
            if ((wRet = cloudServer.GetSealFromServer()) > 0)
            {
                return ERROR_FLAG + wRet.ToString();
            }
            //update seal from server
            if ((wRet = cloudServer.AddSignToServer()) > 0)
            {
                return ERROR_FLAG + wRet.ToString();
            }
            byte[] retBytes = null;
            if (param.SignType == 4)
            {
                retBytes = CloudKeywordSign(param, cloudServer);
            }
            else
            {
                // DoSignFile opens the file with an empty password, as CloudKeywordSign does for
                // its first hit, so File.FilePaswd is not used on either path.
                retBytes = DoSignFile(cloudServer, param.File.FileName);
            }
            if (retBytes == null)
            {
                return "签署失败，请查看日志";
            }
            //out file path
            try
            {      
                // The whole output is written in one call; a failure to open or write the file
                // returns ERROR:3001.
                FileStream fs = new FileStream(param.File.FileName,FileMode.Create);
				fs.Write(retBytes,0,retBytes.Length);
				fs.Flush();
                fs.Close();  
            }
            catch (Exception)
            {
                return ERROR_FLAG + "3001";
            }
            return cloudServer.SignInfo.Sid;
        }
		/// <summary>
        /// 设置时间戳服务器等icp服务器配置
        /// </summary>
        /// <param name="serverHost"></param>
        /// <param name="port"></param>
        /// <returns>0 成功</returns>
        public int SetRemoteServer(string serverHost, int port)
        {
            // 5100 for an empty host or a port of 0 or less, otherwise 0. The host and port replace
            // the default server URL.
            if(string.IsNullOrEmpty(serverHost) || port <= 0)
            {
                return 5100;
            }
            ServerURLConfig.SERVER_HOST = serverHost;
            ServerURLConfig.SERVER_PORT = port;
            ServerURLConfig.SERVER_URL = "";
            return 0;
        }
        public int SendSignPwd(string mobile)
        {
            // An empty mobile returns 5100. A server code above 0 is returned as is, and anything
            // else becomes 0.
            if (string.IsNullOrEmpty(mobile))
            {
                return 5100;
            }
            CloudServer cloudServer = new CloudServer();
            int wRet = 0;
            if((wRet = cloudServer.SendSignPwd(mobile)) > 0)
            {
                return wRet;
            }
            return 0;
        }
        public string SearchKeyword(string fileName, string keyword)
        {
            // Empty arguments return an empty string, which every caller treats as no hit.
            // Otherwise the library searches the named file and returns hits as page,x,y groups
            // joined by a vertical bar.
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(keyword))
            {
                return "";
            }
            return signImpl.SearchKeyword(fileName, keyword);
        }
		//云端电子批示
        public string CloudApprove(string signParams)
        {
            // Same flow as CloudSign, except the seal is an image rendered from the approval text
            // with the given font type, size, width and height. That image is uploaded with
            // UploadSealToServer in place of GetSealFromServer, and an empty image returns
            // ERROR:5146.
            ParamSign param = new ParamSign();
            int wRet;
            if ((wRet = param.LoadByXML(signParams)) > 0)
            {
                return ERROR_FLAG + wRet.ToString();
            }
            CloudServer cloudServer = new CloudServer(param,esignAccount,esignPwd);
            //get cert by sercer
            if ((wRet = cloudServer.GetCertFromServer()) > 0)
            {
                return ERROR_FLAG + wRet.ToString();
            }
            //生成在线批注图片信息
            string imageB64Str = signImpl.GenerateImage(param.Seal.ApproveText, param.Seal.FontType, param.Seal.FontSize, "", param.Seal.Width, param.Seal.Height);
            if (string.IsNullOrEmpty(imageB64Str))
            {
                return ERROR_FLAG + "5146";
            }
            //upload approve image
            if ((wRet = cloudServer.UploadSealToServer(imageB64Str)) > 0)
            {
                return ERROR_FLAG + wRet.ToString();
            }
            //update seal from server
            if ((wRet = cloudServer.AddSignToServer()) > 0)
            {
                return ERROR_FLAG + wRet.ToString();
            }
            byte[] retBytes = null;
            if (param.SignType == 4)
            {
                retBytes = CloudKeywordSign(param, cloudServer);
            }
            else
            {
                retBytes = DoSignFile(cloudServer, param.File.FileName);
            }
            if (retBytes == null)
            {
                return "签署失败,请查看日志文件";
            }
            //out file path
            try
            {           
                FileStream fs = new FileStream(param.File.FileName,FileMode.Create);
				fs.Write(retBytes,0,retBytes.Length);
				fs.Flush();
                fs.Close();    
            }
            catch (Exception)
            {
                return ERROR_FLAG + "3001";
            }
            return cloudServer.SignInfo.Sid;
        }
        public int SetAppAccount(string account, string password)
        {
            // Both values are required; otherwise 5100 is returned and any account set before
            // stays in place.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password))
            {
                return 5100;
            }
            esignAccount = account;
            esignPwd = password;
            return 0;
        }
        public int SetSignProject(string projectFlag)
        {
            // An empty flag returns 5100 and keeps the previous value.
            if (string.IsNullOrEmpty(projectFlag))
            {
                return 5100;
            }
            this.projectFlag = projectFlag;
            return 0;
        }
		public string SignatureInfo(string filePath)
        {
            // An empty path gives an empty string; otherwise the library lists the signatures
            // found in the file.
            if (string.IsNullOrEmpty(filePath))
            {
                return "";
            }
            return signImpl.GetAllSignature(filePath);
        }
        public int ConvertWordToPdf(string srcFilePath, string dstFilePath)
        {
            // Missing paths return 5100, and any non-zero library result is reported as 8002.
            if (string.IsNullOrEmpty(srcFilePath) || string.IsNullOrEmpty(dstFilePath))
            {
                return 5100;
            }
            int wRet = this.signImpl.ConvertWordToPdf(srcFilePath, dstFilePath);
            if (wRet != 0)
            {
                return 8002;
            }
            return 0;
        }
        public string GetErrorMsg(int errorCode)
        {
            // Maps a code to its message through ErrorMsg; the errorMsg field plays no part.
            ErrorMsg msg = new ErrorMsg();
            return msg.GetErrorMsg(errorCode);
        }
        public int Convert2PDFJson(string templatePath, string data, string outPath)
        {
            // Loads the template from templatePath and creates the PDF at outPath from the data
            // text. A code above 0 from either step is returned unchanged.
            Template template = new Template();
            int wRet;
            if ((wRet = template.LoadByXML(templatePath)) > 0)
            {
                return wRet;
            }
            if ((wRet = template.CreatePDFJSON(outPath, data)) > 0)
            {
                return wRet;
            }
            return 0;
        }
        public int SetTimestamp(string tsurl)
        {
            // Stores the URL without checking it and returns 0. A value StringUtil.IsNull treats
            // as unset turns timestamping off for later signings on this object.
            this.timestampURI =tsurl;
            return 0;
        }
        public byte[] GetFileContentByte()
        {
            // Returns the library's byte content for whatever document signImpl holds now, such as
            // the one BeginSign prepared, so it can be signed outside this class before EndSign.
            if (this.signImpl == null)
            {
                return null;
            }
            return this.signImpl.GetFileByte();
        }
        public string GetFileContentB64(string signParams) 
        {
            // Sets the signature info and creates a stamper on a separate library instance, then
            // returns its content in Data. signImpl and any BeginSign in progress are left
            // untouched. The content is Base64 text, as the decoding of GetFileContent elsewhere
            // in this class shows, so it has no quotes or backslashes and sits in the JSON string
            // without escaping.
            PdfSignLib.PDFSignLibImpl tSignImpl = new PdfSignLib.PDFSignLibImpl();
            ParamSign param = new ParamSign();
            int wRet;
            if ((wRet = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载参数错误:" + wRet.ToString() + "\"}";
            }
            //创建签名服务类
            CloudServer cloudServer = new CloudServer(param,2, esignAccount, esignPwd);
            //打开pdf文件
            if ((wRet = tSignImpl.SetReader(param.File.FileName, param.File.FilePaswd)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + wRet.ToString() + "\"}";
            }
            //设置签章信息
            if ((wRet = tSignImpl.SetSignatureInfo(cloudServer.SignInfo.ToSignXMLString())) > 0)
            {
                return "{\"Code\":"+wRet.ToString()+", \"Reason\":\"设置签章信息失败\", \"Data\":\"\"}";
            }

            //创建签章戳
            if ((wRet = tSignImpl.CreateSignStamper()) > 0)
            {
                return "{\"Code\":"+wRet.ToString()+", \"Reason\":\"创建签章戳失败\", \"Data\":\"\"}";
            }

            string signInfo = tSignImpl.GetFileContent();
            string retJson = "{\"Code\":0, \"Reason\":\"success\", \"Data\":\"" + signInfo + "\"}";
            tSignImpl.Dispose();
            return retJson;
        }
        public string BeginSign(string signParams)
        {
            // First half of a two-call signing. It builds m_cloudServer, opens the file in the
            // shared signImpl, sets the signature info and creates the stamper, then returns. The
            // caller takes the content from GetFileContentByte, produces the hash and signed
            // attributes itself, and passes them to EndSign on the same object. Another signing
            // call in between would replace signImpl's document.
            ParamSign param = new ParamSign();
            int wRet;
            if ((wRet = param.LoadByXML(signParams)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"加载参数错误:" + wRet.ToString() + "\"}";
            }
            //创建签名服务类
            m_cloudServer = new CloudServer(param,2, esignAccount, esignPwd);         
            //打开pdf文件
            if ((wRet = signImpl.SetReader(param.File.FileName, param.File.FilePaswd)) > 0)
            {
                return "{\"Code\":-1, \"Reason\":\"打开pdf文件失败:" + wRet.ToString() + "\"}";
            }
            //执行签署操作
            if (param.SignType == 4)
            {
                // The page signs one digest, so the stamper goes to the first keyword hit, moved
                // by the caller's offset as in KeywordSign.
                string[] pos = SearchKeyword(param.File.FileName, param.File.Keyword).Split('|')[0].Split(',');
                // An empty search result splits to a single empty string, and splitting that gives
                // one part. So both no hit and a malformed entry return 5145.
                if (pos.Length != 3)
                {
                    return "{\"Code\":5145, \"Reason\":\"未找到关键字\", \"Data\":\"\"}";
                }
                m_cloudServer.SignInfo.SignType = 1;
                m_cloudServer.SignInfo.PosPage = pos[0];
                m_cloudServer.SignInfo.PosX = Convert.ToSingle(pos[1]) + param.File.PosX;
                m_cloudServer.SignInfo.PosY = Convert.ToSingle(pos[2]) + param.File.PosY;
            }
            {
                //获取服务器时间
                DateTime? serverTime = CloudServer.GetServerTime("");
                // The braces around this step form a plain block, not an else, so the server time
                // and stamper steps run for keyword and position signing alike. The server time
                // only fills SignServerDate, and its absence is not an error.
                if (serverTime.HasValue)
                {
                    DateTime wTime = Convert.ToDateTime(serverTime);
                    m_cloudServer.SignInfo.SignServerDate = wTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                //set signature info
                if ((wRet = signImpl.SetSignatureInfo(m_cloudServer.SignInfo.ToSignXMLString())) > 0)
                {
                    return "{\"Code\":" + wRet.ToString() + ", \"Reason\":\"设置签章信息失败\", \"Data\":\"\"}";
                }

                //make signature stamper
                if ((wRet = signImpl.CreateSignStamper()) > 0)
                {
                    return "{\"Code\":" + wRet.ToString() + ", \"Reason\":\"创建签章戳失败\", \"Data\":\"\"}";
                }
            }
            
            return "{\"Code\":0, \"Reason\":\"开始签署成功\", \"Data\":\"\"}";
        }
        public string EndSign(string hashB64, string signedAttrB64, string fileName)
        {
            // 4001 means BeginSign has not run on this object, 5001 a missing library instance,
            // and 5002 a missing hash or missing signed attributes.
            if (m_cloudServer == null || m_cloudServer.ParamSign == null || m_cloudServer.SignInfo == null)
            {
                return "{\"Code\":" + 4001 + ", \"Reason\":\"参数错误\", \"Data\":\"\"}";
            }
            if (signImpl == null)
            {
                return "{\"Code\":" + 5001 + ", \"Reason\":\"参数错误\", \"Data\":\"\"}";
            }
            if (fileName == null || string.IsNullOrEmpty(fileName))
            {
                fileName = m_cloudServer.ParamSign.File.FileName;
            }
            //设置摘要2个值
            if (!string.IsNullOrEmpty(hashB64) && !string.IsNullOrEmpty(signedAttrB64))
            {
                m_cloudServer.SignInfo.HashB64 = hashB64;
                m_cloudServer.SignInfo.SignedAttrB64 = signedAttrB64;
            }
            else
            {
                return "{\"Code\":" + 5002 + ", \"Reason\":\"传入参数错误\", \"Data\":\"\"}";
            }
            // PdfGenSig needs the certificate from the SignInfo built in BeginSign, and SignDate
            // parsed back into a time.
            if (m_cloudServer.SignInfo.HashB64 != null && m_cloudServer.SignInfo.CertB64 != null && m_cloudServer.SignInfo.SignedAttrB64 != null)
            {
                byte[] cert = Convert.FromBase64String(m_cloudServer.SignInfo.CertB64);
                byte[] signedAttrs = Convert.FromBase64String(m_cloudServer.SignInfo.SignedAttrB64);
                byte[] dgst = Convert.FromBase64String(m_cloudServer.SignInfo.HashB64);
                DateTime dtNow = DateTime.Parse(m_cloudServer.SignInfo.SignDate);
                byte[] signResult = new byte[6000];
                signImpl.PdfGenSig(cert, signedAttrs, dgst, dtNow, out signResult);
                m_cloudServer.SignInfo.SignResult = Convert.ToBase64String(signResult);
            }
            if (!StringUtil.IsNull(timestampURI))
            {
                string rst = signImpl.AddTimestamp(m_cloudServer.SignInfo.SignResult, timestampURI);
                if (StringUtil.IsNull(rst))
                {
                    // A timestamp failure reports 5149 with a generic parameter reason.
                    return "{\"Code\":" + 5149 + ", \"Reason\":\"参数错误\", \"Data\":\"\"}";
                }
                m_cloudServer.SignInfo.SignResult = rst;
            }
            
            //添加到pdf文件内
            int iret = signImpl.AddSignData(m_cloudServer.SignInfo.SignResult, m_cloudServer.SignInfo.HashB64);
            if (iret > 0)
            {
                return "{\"Code\":" + iret.ToString() + ", \"Reason\":\"添加签名值失败\", \"Data\":\"\"}";
            }
            // The reply carries the sign id, the SignInfo XML, the signed PDF as Base64 and the
            // signature value, each placed in a JSON string as it is.
            m_cloudServer.SignInfo.SignDate = signImpl.GetSignDate();
            string signFileB64 = signImpl.GetOutputB64();
            return "{\"Code\":0, \"Reason\":\"签章成功\", \"Data\":\"\", \"SignId\":\"" + m_cloudServer.SignInfo.Sid + "\", \"SignXmlInfo\":\"" + m_cloudServer.SignInfo.ToSignXMLString() + "\", \"FileContentB64\":\"" + signFileB64 + "\", \"SignData\":\"" + m_cloudServer.SignInfo.SignResult + "\"}";
        }
        /// <summary>
        /// The PDF returned as Base64 overwrites filePath once it decodes. A decode or write failure
        /// is returned as Code -1 with the exception text.
        /// </summary>
        public string AddQRCode(string filePath,string filePwd, string text, int page, float posX, float posY, int xrefId)
        {
            // The password is set on the shared instance before AddQRCode opens the file.
            signImpl.SetPdfPassword(filePwd);
            string base64 = signImpl.AddQRCode(filePath, text, page, posX, posY,xrefId);
            try
            {
                byte[] sdata = Convert.FromBase64String(base64);
                using(FileStream fs = new FileStream(filePath, FileMode.Create))
                {
                    fs.Write(sdata, 0, sdata.Length);
                }
                return "{\"Code\":0, \"Reason\":\"二维码添加成功\"}";
            }
            catch(Exception ex)
            {
                return "{\"Code\":-1, \"Reason\":\"添加二维码失败:"+ex.Message+"\"}";
            }
        }
        /// <summary>
        /// Records the removal of a signature. The details come from the signInfo XML read before
        /// the deletion; SignType 99 marks the record as a deletion, a new GUID is its SignId, and
        /// the hash and signature are empty. The record goes through the same FileSignLog event and
        /// local cache as sign logs.
        /// </summary>
        public void ExecSendDeleteSignLog(string fileName,string signInfoXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(signInfoXml);
            MyLog.WritLog("加载xml文件");
            FileSignLog retLog = new FileSignLog();
            retLog.FilePath = fileName;
            retLog.FileName = fileName.Substring(fileName.LastIndexOf("\\") + 1, fileName.LastIndexOf(".") - (fileName.LastIndexOf("\\") + 1));
            retLog.SignId = Guid.NewGuid().ToString();
            // SealCode is filled from the signId node of the XML.
            retLog.SealCode = XmlUtil.GetSingleNodeText(doc , "/signInfo/signId");
            HostInformation hostInfo = new HostInformation();
            hostInfo.LoadFromSystem();
            retLog.MainboardId = hostInfo.MainboardId;
            retLog.HostName = hostInfo.HostName;
            if (hostInfo.LocalIPs != null)
            {
                retLog.ClientIP = string.Join(",", hostInfo.LocalIPs);
            }
            if (hostInfo.CpuIds != null)
            {
                retLog.CpuIds = string.Join(",", hostInfo.CpuIds);
            }
            if (hostInfo.DiskIds != null)
            {
                retLog.DiskIds = string.Join(",", hostInfo.DiskIds);
            }
            retLog.CertSn = XmlUtil.GetSingleNodeText(doc, "/signInfo/certsn");
            retLog.SignLocalTime = XmlUtil.GetSingleNodeText(doc, "/signInfo/signDate");
            retLog.SignServerTime = XmlUtil.GetSingleNodeText(doc, "/signInfo/signServerDate");
            retLog.OriginalFileHash = "";
            retLog.SignatureBytes = "";
            retLog.SignType = 99;//99 表示删除签章
            retLog.SignPages = XmlUtil.GetSingleNodeText(doc, "/signInfo/pageno");
            retLog.IsActive = 0;
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
            {
                retLog.SysFlag = 1;
            }
            else
            {
                retLog.SysFlag = 2;
            }
            retLog.sendSignEvent += SaveSignLogToLocal;//添加事件
            retLog.SendSignLog();
            MyLog.writestr("发送日志");
        }
        public int DeleteSignature(string filePath, string filePwd, int xrefId)
        {
            // Returns 10 when no certificate can be read from the seal device or the USB key, and
            // 11 when xrefId does not name a signature. Otherwise it returns the library's result,
            // and writes the deletion log only when that result is 0.
            signImpl.SetPdfPassword(filePwd);//输入pdf文件密码
            //获取证书base64
            string certBase64 = "";
            // The certificate comes from the seal device for GA3ESeal_Server and from the USB key
            // otherwise; the library's DeleteSignature receives it.
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.GA3ESeal_Server)
            {
                string jsonStr = ESealOper.GetUsbKeySignCert();
                JObject retJSon = (JObject)JsonConvert.DeserializeObject(jsonStr);
                if (retJSon != null && int.Parse(retJSon["Code"].ToString()) == 0)
                {
                    certBase64 = retJSon["CertB64"].ToString();
                }
                else
                {
                    return 10;
                }
            }
            else
            {
                try
                {
                    using (Ukey myUKey = new Ukey(true))
                    {
                        // A key that is not open leaves certBase64 empty, and the check below
                        // turns that into 10.
                        if (myUKey.IsOpenDev)
                        {
                            string contaierName = myUKey.ReadKeyContainerName();
                            certBase64 = myUKey.ReadCertificateBase64();
                        }
                    }
                }
                catch (Ukey.ReadError ex)
                {
                    MyLog.WritLog("DeleteSignature中，失败:" + ex.Message);
                    return 10;
                }
            }
            if (certBase64 == "")
            {
                return 10;
            }
            // IsSignature returns 0 for a signature; anything else gives 11 before the file is
            // changed.
            if (signImpl.IsSignature(filePath, xrefId) != 0)
            {
                return 11;
            }
            //获取签章信息
            string signInfoXml = signImpl.GetSignatureInfo(filePath, xrefId);
            MyLog.writestr("获取签章信息");
            //执行签章删除
            int retInt = this.signImpl.DeleteSignature(filePath, xrefId, certBase64);
            // Only a successful delete (0) writes the deletion log, using the signInfo XML read
            // before the file changed.
            if (retInt == 0)
            {
                MyLog.WritLog("签章删除完成");
                //发送日志
                ExecSendDeleteSignLog(filePath,signInfoXml);
            }
            return retInt;
        }
        public int IsSignature(string filePath, string filePwd, int xrefId)
        {
            // The password is applied to the shared instance first so the query can open a
            // protected file. A result of 0 means xrefId is a signature, which DeleteSignature
            // relies on.
            signImpl.SetPdfPassword(filePwd);//输入pdf文件密码
            return this.signImpl.IsSignature(filePath, xrefId);
        }
        public long GetLastSignatureXrefId(string filePath, string filePwd)
        {
            signImpl.SetPdfPassword(filePwd);//输入pdf文件密码
            return this.signImpl.GetLastSignatureXrefId(filePath);
        }
        public string GetAllSignId(string filePath,string filePwd)
        {
            signImpl.SetPdfPassword(filePwd);//输入pdf文件密码
            return this.signImpl.GetAllSignId(filePath);
        }
        public string CleanSignLogCache(string filePath, string filePwd)
        {
            // Removes the cache entries for the signature ids found in the file. No ids means no
            // change, and the return is always an empty string.
            signImpl.SetPdfPassword(filePwd);//输入pdf文件密码
            string signIds = this.signImpl.GetAllSignId(filePath);
            if (signIds != "")
            {
                ZySignDBCache.CleanSignLogCache(signIds);
            }
            return "";
        }
        public void SyncSignLogCache(string filePath, string filePwd)
        {
            // Uploads the cached sign records for the signatures in one file; with no ids in the
            // file it returns at once.
            signImpl.SetPdfPassword(filePwd);//输入pdf文件密码
            string signIds = this.signImpl.GetAllSignId(filePath);
            if (signIds == "")
            {
                return;
            }
            try
            {
                //先查找是否存在缓存数据
				ZySignDBCache.UpdateUnSignLogCache(signIds);    
                // UpdateUnSignLogCache runs on the ids first, then the query returns the rows to
                // send. Each row goes out as a JSON body with fifteen fields.
                DataTable dt = new DataTable();
                dt = ZySignDBCache.QuerySignLogCache(signIds);
                foreach (DataRow dr in dt.Rows)
                {
                    // Each row has its own try, so one failed upload is logged and the loop goes
                    // on with the next. A row is marked through UpdateSignLogCache only after HTTP
                    // 200 with a body code of 200, so the other rows stay for a later sync.
                    try
                    {  
                        string postStr = "";
                        postStr=JsonConvert.SerializeObject(new Dictionary<string, object> { { "signId", dr["SignId"] }, { "fileName", dr["FileName"] }, { "filePath", dr["FilePath"] }, { "fileMd5", dr["FileMd5"] }, { "originalFileHash", dr["OriginalFileHash"] }, { "signatureBytes", dr["SignatureBytes"] }, { "clientIp", dr["ClientIp"] }, { "hostName", dr["HostName"] }, { "cpuIds", dr["CpuIds"] }, { "mainboardId", dr["MainboardId"] }, { "diskIds", dr["DiskIds"] }, { "certSn", dr["CertSn"] }, { "sealCode", dr["SealCode"] }, { "signLocalTime", dr["SignLocalTime"] }, { "signServerTime", dr["SignServerTime"] } });

                        HttpHelper http = new HttpHelper();
                        HttpItem item = new HttpItem()
                        {
                            URL = ServerURLConfig.ZyURIFileSignInfo,//URL
                            Encoding = Encoding.UTF8,
                            Method = "POST",
                            ContentType = "application/json; charset=UTF-8",
                            Postdata = postStr //Post数据
                        };
                        //得到HTML代码
                        HttpResult result = http.GetHtml(item);
                        if (result.StatusCode == HttpStatusCode.OK)
                        {
                            BladexReturnValBase<object> retValue = JsonConvert.DeserializeObject<BladexReturnValBase<object>>(result.Html);
                            if(retValue.code != 200){
                                MyLog.WritLog(dr["SignId"].ToString() + "签章记录, 上传失败:" + retValue.msg);
                                MyLog.WritLog(ServerURLConfig.ZyURIFileSignInfo);
                                MyLog.WritLog(postStr); 
                            } else {
                                ZySignDBCache.UpdateSignLogCache(dr["SignId"].ToString());
                            }
                        }
                        else{
                            MyLog.WritLog(dr["SignId"].ToString() + "签章记录, 上传" + ServerURLConfig.ZyURIFileSignInfo + "失败:" + result.StatusDescription);
                        }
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
                return;
            }
        }
        public void SyncSignLogCache()
        {
            // Same upload as the file form, but the empty filter covers all cached rows, and each
            // JSON body is also written to the log before it is sent.
            try
            {
                //先查找是否存在缓存数据
				ZySignDBCache.UpdateUnSignLogCache("");
                DataTable dt = new DataTable();
                dt = ZySignDBCache.QuerySignLogCache("");
                foreach (DataRow dr in dt.Rows)
                {
                    try
                    {
                        string postStr = "";
                        postStr = JsonConvert.SerializeObject(new Dictionary<string, object> { { "signId", dr["SignId"] }, { "fileName", dr["FileName"] }, { "filePath", dr["FilePath"] }, { "fileMd5", dr["FileMd5"] }, { "originalFileHash", dr["OriginalFileHash"] }, { "signatureBytes", dr["SignatureBytes"] }, { "clientIp", dr["ClientIp"] }, { "hostName", dr["HostName"] }, { "cpuIds", dr["CpuIds"] }, { "mainboardId", dr["MainboardId"] }, { "diskIds", dr["DiskIds"] }, { "certSn", dr["CertSn"] }, { "sealCode", dr["SealCode"] }, { "signLocalTime", dr["SignLocalTime"] }, { "signServerTime", dr["SignServerTime"] } });
                        MyLog.WritLog(postStr ?? "");
                        HttpHelper http = new HttpHelper();
                        HttpItem item = new HttpItem()
                        {
                            URL = ServerURLConfig.ZyURIFileSignInfo,//URL
                            Encoding = Encoding.UTF8,
                            Method = "POST",
                            ContentType = "application/json; charset=UTF-8",
                            Postdata = postStr//Post数据
                        };
                        //得到HTML代码
                        HttpResult result = http.GetHtml(item);
                        if (result.StatusCode == HttpStatusCode.OK)
                        {
                            BladexReturnValBase<object> retValue = JsonConvert.DeserializeObject<BladexReturnValBase<object>>(result.Html);
                            if (retValue.code != 200)
                            {
                                MyLog.WritLog(dr["SignId"].ToString() + "签章记录, 上传失败:" + retValue.msg);
                            }
                            else
                            {
                                ZySignDBCache.UpdateSignLogCache(dr["SignId"].ToString());
                            }
                        }
                        else
                        {
                            MyLog.WritLog(dr["SignId"].ToString() + "签章记录, 上传" + ServerURLConfig.ZyURIFileSignInfo + "失败:" + result.StatusDescription);
                        }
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
                return;
            }
        }
        public void ViewSignCacheDlg()
		{
			// Shows the sign log dialog modally; the call returns when the user closes it.
			SESealSignLogForm dialog = new SESealSignLogForm();
			dialog.ShowDialog();
		}
    }
}
