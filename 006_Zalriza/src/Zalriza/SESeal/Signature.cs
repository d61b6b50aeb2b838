/*
 * Holds the data of one electronic seal signature on a PDF (signer certificate, seal data, page
 * selection, position, dates, hash and result) and turns it into iTextSharp signature fields and
 * appearances. State arrives through the constructors, the setters or one of the XML loaders,
 * which return 0 for success, 1 for a missing required element, 2 for seal data that does not load
 * and 9 for any exception; fields read before a failure stay overwritten. CreateSignStamper must
 * run on the appearance before the signature is computed: it places a single stamp, a stamp
 * repeated over selected pages, or a seal image cut into slices across groups of pages, and then
 * fills the CryptoDictionary. ModifySignStamper redraws an existing field with gray images and
 * replaces its contact info. On the RSA path, LoadMergeByXML switches the algorithm,
 * GetHashFromMergeInfo hashes the merge range, SignMergeInfo signs that hash with a certificate
 * from the user store, and GetMergeXMLString writes the exchange back out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Zalriza.SESeal.asn1;
using Org.BouncyCastle.X509;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Zalriza.SESeal.VerifySignLib;

using Org.BouncyCastle.Asn1;
using Zalriza.Common;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using iTextSharp.text;
using iTextSharp.text.pdf.security;
using System.IO;

namespace Zalriza.SESeal
{
    /// <summary>
    /// 印章信息 
    /// 
    /// 说明：
    /// □印章签名最小信息（无印章信息）：
    /// signType  algType-cert certB64  signDate  posPage-posType-posX-posY  hash  signResult
    /// 
    /// □可还原印章信息的信息：
    /// 
    /// signType  algType-seal  signDate  posPage-posType-posX-posY  hash  signResult
    /// 
    /// 有印章信息的情况下，hash的计算方法：
    /// 
    /// signType-algType-seal-signDate-posPage-posType-posX-posY
    /// 
    /// 无印章信息的情况下，hash的计算方法：
    /// 
    /// signType-algType-cert-signDate-posPage-posType-posX-posY
    /// </summary>
    public class Signature
    {

        /// <summary>
        /// Starts true; the XML loaders overwrite it from a verifyStatus element parsed with
        /// Convert.ToBoolean, which accepts the "True"/"False" text that StringBuilder.Append
        /// writes for a bool, so the value survives a round trip through ToXMLString.
        /// </summary>
        private bool verifyStatus = true;

        public bool VerifyStatus
        {
            set
            {
                this.verifyStatus = value;
            }
            get
            {
                return this.verifyStatus;
            }
        }

        /// <summary>
        /// Compared with BaseTool.SIGN_TYPE_SINGLE, SIGN_TYPE_BIAOZHU and SIGN_TYPE_QUFENG to pick
        /// one of three placement branches in CreateSignStamper and ModifySignStamper; any other
        /// value skips all three, and only the signature dictionary is built or rewritten.
        /// </summary>
        private int signType;

        /// <summary>
        /// Write-only; the value is read back only through the XML that ToXMLString,
        /// ToSignXMLString and GetMergeXMLString produce.
        /// </summary>
        public int SignType
        {
            set
            {    
                this.signType = value;
            }
        }

       

        /// <summary>
        /// Written into the algType element but not used to choose the algorithm here; the loaders
        /// map an incoming algType of 2 to "SGD_SM3_SM2" in signatureAlgorithm and leave this field
        /// unchanged.
        /// </summary>
        private int algType;

        public int AlgType
        {
            get
            {
                return algType;
            }
            set
            {
                algType = value;
            }
        }

        /// <summary>
        /// Used as sap.Reason and pdfSignature.SigId, and required by every full loader: an empty
        /// sid element makes them return 1.
        /// </summary>
        private string sid;


        public string Sid
        {
            get
            {
                return sid;
            }
            set
            {
                this.sid = value;
            }
        }

        /// <summary>
        /// Base64 DER of the signer certificate. GetSignCertX509 parses it, SignMergeInfo matches
        /// its serial number against the user store, and an empty certB64 element makes the loaders
        /// return 1.
        /// </summary>
        private string certB64;

        public string CertB64
        {
            get
            {
                return certB64;
            }
            set
            {
                this.certB64 = value;
            }
        }

        /// <summary>
        /// Page selection text: "0" means every page, otherwise a comma list of pages and ranges
        /// such as "1,3-5" that GetPageNums expands; the single-stamp path instead needs it to be
        /// one positive integer.
        /// </summary>
        private string posPage;

        public string PosPage
        {
            set
            {
                this.posPage = value;
            }
        }

        /// <summary>
        /// Both coordinates start at 100 in the default constructor. GetSealArea uses posType to
        /// decide whether they name a centre or a corner, and the slice layout uses posX == 0 only
        /// to choose the left page edge.
        /// </summary>
        private float posX;
        public float PosX
        {
            set
            {
                this.posX = value;
            }
        }

        /// <summary>
        /// Same coordinate system as posX; in the slice layout each slice is centred on this value.
        /// </summary>
        private float posY;
        public float PosY
        {
            set
            {
                this.posY = value;
            }
        }


        /// <summary>
        /// Base64 seal text as given to the full constructor or read by LoadByXML(XmlElement);
        /// ToXMLString and ToSignXMLString write it back unchanged as sealData, while
        /// LoadByXML(string) and LoadSignedByXML leave it as it was.
        /// </summary>
        private string sealData;

        /// <summary>
        /// Created empty by every constructor so the loaders can call LoadByXML on it; its picture
        /// info supplies the images, width, height and raw picture data for every appearance built
        /// here.
        /// </summary>
        private SESSeal seal;

        public SESSeal SESSeal
        {
            get
            {
                return seal;
            }
        }

        private string sealId;


        public string SealId
        {
            get
            {
                return sealId;
            }
        }

        private string certId;


        public string CertId
        {
            get
            {
                return certId;
            }
        }

        /// <summary>
        /// 0 by default; carried through the XML round trips as signServerType and not otherwise
        /// used here.
        /// </summary>
        int signServerType = 0;
        public int SignServerType
        {
            get
            {
                return signServerType;
            }
            set
            {
                signServerType = value;
            }
        }

        

        /// <summary>
        /// Written as the hash element by ToXMLString and ToSignXMLString; none of the loaders here
        /// reads a hash element back.
        /// </summary>
        private string hashB64;

        public string HashB64
        {
            get
            {
                return hashB64;
            }
            set
            {
                this.hashB64 = value;
            }
        }

        

        /// <summary>
        /// Date text; SetSignAppearance fills it from sap.SignDate in "yyyy-MM-dd HH:mm:ss" form
        /// when it is empty, and LoadMergeByXML reads it from dateTime.
        /// </summary>
        string signDate;

        public string SignDate
        {
            get
            {
                return signDate;
            }
            set
            {
                this.signDate = value;
            }
        }

        /// <summary>
        /// Read and written alongside signDate by the full loaders and writers, but absent from the
        /// merge XML and not used when building the PDF.
        /// </summary>
        string signServerDate;
        public string SignServerDate
        {
            get
            {
                return signServerDate;
            }
            set
            {
                this.signServerDate = value;
            }
        }

        string signedAttrB64;

        public string SignedAttrB64
        {
            get
            {
                return signedAttrB64;
            }
            set
            {
                this.signedAttrB64 = value;
            }
        }

        /// <summary>
        /// Only ToXMLString writes it out; no loader here reads it back.
        /// </summary>
        string signResult;
        public string SignResult
        {
            get
            {
                return signResult;
            }
            set
            {
                this.signResult = value;
            }
        }


        /// <summary>
        /// The constructors set "SGD_SM3_SM2", only LoadMergeByXML sets "SGD_SHA1_RSA", and the
        /// loaders set SM3/SM2 back when algType is 2. CreateSignStamper and GetHashFromMergeInfo
        /// branch on it by exact string comparison.
        /// </summary>
        string signatureAlgorithm; // 签名算法
        string fieldName;            // 签署域名称

        public string FieldName
        {
            get { return fieldName; }
        }

        /// <summary>
        /// Byte length handed to sap.MergeRangeInfo: GetHashFromMergeInfo sets it from its argument
        /// or from the reader's file length minus 9, and LoadMergeByXML reads it back from the
        /// mergeRange element.
        /// </summary>
        long mergeRange;
        public long MergeRange
        {
            get { return mergeRange; }
        }

        string mergeContent;//merge 部分的base64编码
        string mergeHashB64;// merge部分的hash编码
        string mergeSignResult;//merge 部分的签名值

        /// <summary>
        /// Filled by GetHashFromMergeInfo and consumed by SignMergeInfo, which decodes it and signs
        /// it as the CMS content.
        /// </summary>
        public string MergeHashB64
        {
            get { return mergeHashB64; }
        }
        /// <summary>
        /// Once this is non-empty, SignMergeInfo returns at once and keeps it; LoadMergeByXML fills
        /// it from signContent, so a loaded result is not recomputed.
        /// </summary>
        public string MergeSignResult
        {
            get { return mergeSignResult; }
            set { mergeSignResult = value; }
        }

        /// <summary>
        /// After any loader this is 0 or 1, because other parsed values fall back to 0; ToXMLString
        /// and GetMergeXMLString echo it.
        /// </summary>
        private int isCloud;
      

        /// <summary>
        /// Default stamp: single type, page "1", position (100, 100), SM3/SM2 and posType 1, which
        /// GetSealArea treats like any value other than 2 or 3, as a centre point. The seal stays
        /// empty until a loader fills it.
        /// </summary>
        public Signature()
        {
            this.signType = BaseTool.SIGN_TYPE_SINGLE;
            this.posPage = "1";
            this.posX = 100;
            this.posY = 100;
            this.signatureAlgorithm = "SGD_SM3_SM2";
            this.seal = new SESSeal();
            this.posType = 1;
          
            
        }

        /// <summary>
        /// Leaves posType at 0, which GetSealArea handles the same as 1, and leaves the certificate
        /// and seal data unset.
        /// </summary>
        public Signature(int signType, string posPage, float posX, float posY)
        {
            this.signType = signType;
            this.posPage = posPage;
            this.posX = posX;
            this.posY = posY;
            this.signatureAlgorithm = "SGD_SM3_SM2";
            this.seal = new SESSeal();
        }
        
        /// <param name="posX">左下角坐标X</param>
        /// <param name="posY">左下角Y坐标</param>
        public  Signature(int signType, int algType, string posPage,int posType, float posX, float posY,
            string cert64, string certid, string sealData, string sid)
        {
            // posType decides how GetSealArea reads posX and posY: 2 is the top-left corner, 3 is
            // a centre measured from the page top, and anything else is a centre. The seal is
            // parsed at once from the Base64 sealData with no watermark and isBlock 0, the same
            // defaults the XML loaders use when those elements are absent.
            this.signType = signType;
            this.algType = algType;
            this.posPage = posPage;
            this.posType = posType;
            this.posX = posX;
            this.posY = posY;
            this.certB64 = cert64;
            this.sealData = sealData;
            this.sid = sid;
            this.certId = certid;
            this.signatureAlgorithm = "SGD_SM3_SM2";
            this.seal = new SESSeal();
            this.seal.LoadByBase64XML(sealData, null, 0);
        }

        /// <summary>
        /// Forwards the flag to the seal's picture info, so the seal must already be loaded.
        /// </summary>
        public void SetProjectFlag(int nFlag)
        {
            seal.GetSealInfo().GetPictureInfo().SetProjectFlag(nFlag);
        }

        /// <summary>
        /// 加载签章信息（签章基本信息）
        /// 与写接口LoadByXML区别：增加了验签状态、签章服务器的信息
        /// </summary>
        public int LoadSignedByXML(string xmlInfo)
        {
            // Reads the form that ToXMLString writes: unlike LoadByXML, it takes the seal from the
            // inner XML of the nested seal element rather than from the Base64 sealData element.
            // Optional elements keep the current value when missing or empty. A missing sid or
            // certB64 returns 1, and a missing or unloadable seal returns 2, by which point
            // earlier fields are already overwritten.
            try
            {
                XmlDocument docDoc = new XmlDocument();
                docDoc.LoadXml(xmlInfo);
                XmlElement documentElement = docDoc.DocumentElement;

                //signType
                String signTypeStr = XmlUtil.GetElementText(documentElement, "signType");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    signType = Convert.ToInt32(signTypeStr);
                }

                // The string variable is reused for the next two elements; each one is parsed only
                // when present.
                signTypeStr = XmlUtil.GetElementText(documentElement, "signServerType");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    signServerType = Convert.ToInt32(signTypeStr);
                }

                signTypeStr = XmlUtil.GetElementText(documentElement, "verifyStatus");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    verifyStatus = Convert.ToBoolean(signTypeStr);
                }

                //algType
                String algTypeStr = XmlUtil.GetElementText(documentElement, "algType");
                // Only the value 2 has an effect: it sets the SM3/SM2 name, which also switches
                // back a signature that LoadMergeByXML had set to RSA. Other values leave
                // signatureAlgorithm as it was.
                if (string.IsNullOrEmpty(algTypeStr) == false)
                {
                    int m_algType = Convert.ToInt32(algTypeStr);
                
                    //m_algType= 1  SESeal 1.4 RSA PKCS1
                    //m_algType= 2  SESeal 2.3  SM2
                    if (m_algType == 2)
                    {
                        signatureAlgorithm = "SGD_SM3_SM2";
                    }
                }

                //signDate
                String signDateStr = XmlUtil.GetElementText(documentElement, "signDate");
                if (string.IsNullOrEmpty(signDateStr) == false)
                {
                    signDate = signDateStr;
                }
                String signServerDateStr = XmlUtil.GetElementText(documentElement, "signServerDate");
                if (string.IsNullOrEmpty(signServerDateStr) == false)
                {
                    signServerDate = signServerDateStr;
                }

                //sid
                string sIDStr = XmlUtil.GetElementText(documentElement, "sid");
                if (string.IsNullOrEmpty(sIDStr))
                {
                    return 1;
                }
                sid = sIDStr;

                //cert
                string certStr = XmlUtil.GetElementText(documentElement, "certB64");
                if (string.IsNullOrEmpty(certStr))
                {
                    return 1;
                }
                certB64 = certStr;

                //posPage
                string posPageStr = XmlUtil.GetElementText(documentElement, "posPage");
                if (string.IsNullOrEmpty(posPageStr) == false)
                {
                    posPage = posPageStr;
                }

                //posType
                string posTypeStr = XmlUtil.GetElementText(documentElement, "posType");
                // posType is read here as Int16 and again below as Int32 from the same element; a
                // value outside the Int16 range throws here and the method returns 9.
                if (string.IsNullOrEmpty(posTypeStr) == false)
                {
                    posType = Convert.ToInt16(posTypeStr);
                }

                //posX
                string posXStr = XmlUtil.GetElementText(documentElement, "posX");
                if (string.IsNullOrEmpty(posXStr) == false)
                {
                    posX = Convert.ToSingle(posXStr);
                }

                //posY
                string posYStr = XmlUtil.GetElementText(documentElement, "posY");
                if (string.IsNullOrEmpty(posYStr) == false)
                {
                    posY = Convert.ToSingle(posYStr);
                }

                //posType
                string postTypeStr = XmlUtil.GetElementText(documentElement, "posType");
                if (string.IsNullOrEmpty(postTypeStr) == false)
                {
                    posType = Convert.ToInt32(postTypeStr);
                }

                //isBlock
                int isBlock = 0;
                string isBlockStr = XmlUtil.GetElementText(documentElement, "isBlock");
                if (string.IsNullOrEmpty(isBlockStr) == false)
                {
                    isBlock = Convert.ToInt32(isBlockStr);
                }

                // 解析seal  构建印章信息
                System.Xml.XmlElement seal = XmlUtil.GetElement(documentElement, "seal");
                // A missing seal element returns 2, the same code as a seal whose LoadByXML
                // returns a value above 0.
                if (seal == null)
                {
                    return 2;
                }
                System.Xml.XmlElement waterMark = XmlUtil.GetElement(documentElement, "waterMark");
                if (this.seal.LoadByXML(seal.InnerXml, waterMark, isBlock) > 0)
                {
                    return 2;
                }
                string isCloudStr = XmlUtil.GetElementText(documentElement, "isCloud");
                if (string.IsNullOrEmpty(isCloudStr) == false)
                {
                    isCloud = Convert.ToInt32(isCloudStr);
                }

                // Limits isCloud to 0 or 1 for the XML output; a missing isCloud element keeps the
                // previous value.
                if (isCloud != 1 && isCloud != 0)
                {
                    isCloud = 0;
                }
               
            }
            catch (Exception exp)
            {
                // Bad XML, non-numeric number text and unrecognised boolean text all end here; the
                // message is logged and 9 is returned.
                MyLog.WritLog(exp.Message);
                return 9;
            }
            return 0;
        }


        /// <summary>
        /// 从XML字符串加载印章信息
        /// </summary>
        public int LoadByXML(string xmlInfo)
        {
            // Handles elements the same way as LoadSignedByXML, except that the seal comes from
            // the sealData element, which is required (an empty value returns 1). This overload
            // does not update the sealData field.
            try
            {                
                //////////获取印章信息
                XmlDocument docDoc = new XmlDocument();
                docDoc.LoadXml(xmlInfo);
                XmlElement documentElement = docDoc.DocumentElement;

                //signType
                String signTypeStr = XmlUtil.GetElementText(documentElement, "signType");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    signType = Convert.ToInt32(signTypeStr);
                }

                signTypeStr = XmlUtil.GetElementText(documentElement, "signServerType");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    signServerType = Convert.ToInt32(signTypeStr);
                }

                signTypeStr = XmlUtil.GetElementText(documentElement, "verifyStatus");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    verifyStatus = Convert.ToBoolean(signTypeStr);
                }

                //algType
                String algTypeStr = XmlUtil.GetElementText(documentElement, "algType");
                if (string.IsNullOrEmpty(algTypeStr) == false)
                {
                    int m_algType = Convert.ToInt32(algTypeStr);
                    //m_algType= 1  SESeal 1.4 RSA PKCS1
                    //m_algType= 2  SESeal 2.3  SM2
                    if (m_algType == 2)
                    {
                        signatureAlgorithm = "SGD_SM3_SM2";
                    }
                }

                //signDate
                String signDateStr = XmlUtil.GetElementText(documentElement, "signDate");
                if (string.IsNullOrEmpty(signDateStr) == false)
                {
                    signDate = signDateStr;
                }
                String signServerDateStr = XmlUtil.GetElementText(documentElement, "signServerDate");
                if (string.IsNullOrEmpty(signServerDateStr) == false)
                {
                    signServerDate = signServerDateStr;
                }

                //sid
                string sIDStr = XmlUtil.GetElementText(documentElement, "sid");
                if (string.IsNullOrEmpty(sIDStr))
                {
                    return 1;
                }
                sid = sIDStr;

                //cert
                string certStr = XmlUtil.GetElementText(documentElement, "certB64");
                if (string.IsNullOrEmpty(certStr))
                {
                    return 1;
                }
                certB64 = certStr;

                //posPage
                string posPageStr = XmlUtil.GetElementText(documentElement, "posPage");
                if (string.IsNullOrEmpty(posPageStr) == false)
                {
                    posPage = posPageStr;
                }

                //posType
                string posTypeStr = XmlUtil.GetElementText(documentElement, "posType");
                if (string.IsNullOrEmpty(posTypeStr) == false)
                {
                    posType = Convert.ToInt16(posTypeStr);
                }

                //posX
                string posXStr = XmlUtil.GetElementText(documentElement, "posX");
                if (string.IsNullOrEmpty(posXStr) == false)
                {
                    posX = Convert.ToSingle(posXStr);
                }

                //posY
                string posYStr = XmlUtil.GetElementText(documentElement, "posY");
                if (string.IsNullOrEmpty(posYStr) == false)
                {
                    posY = Convert.ToSingle(posYStr);
                }

                //posType
                string postTypeStr = XmlUtil.GetElementText(documentElement, "posType");
                if (string.IsNullOrEmpty(postTypeStr) == false)
                {
                    posType = Convert.ToInt32(postTypeStr);
                }

                //isBlock
                int isBlock = 0; // 默认为0 
                string isBlockStr = XmlUtil.GetElementText(documentElement, "isBlock");
                if (string.IsNullOrEmpty(isBlockStr) == false)
                {
                    isBlock = Convert.ToInt32(isBlockStr);
                }

                // 这里要把bas64解码，如果解码不成功，则已原来的值，如果解码成功的话，采用新的值
                string sealStr = XmlUtil.GetElementText(documentElement, "sealData");
                if (string.IsNullOrEmpty(sealStr))
                {
                    return 1;
                }
                // If sealStr is valid Base64, the decoded bytes are read as UTF-8; otherwise the
                // FormatException is logged and the raw text is passed on as seal XML. For
                // example, the Base64 of "<a/>" decodes back to "<a/>", while plain "<a/>" fails
                // to decode and is used as is.
                string sealStrDecode = sealStr;
                try
                {
                    Byte[] bytes = Convert.FromBase64String(sealStr);
                    sealStrDecode = Encoding.UTF8.GetString(bytes);
                }
                catch (Exception exp)
                {
                    MyLog.WritLog(exp.Message);
                }

                 // 构建印章信息
                System.Xml.XmlElement waterMark = XmlUtil.GetElement(documentElement, "waterMark");
                if (this.seal.LoadByXML(sealStrDecode, waterMark, isBlock) > 0)
                {
                    return 2;
                }
                string isCloudStr = XmlUtil.GetElementText(documentElement, "isCloud");
                if (string.IsNullOrEmpty(isCloudStr) == false)
                {
                    isCloud = Convert.ToInt32(isCloudStr);
                }

                if (isCloud != 1 && isCloud != 0)
                {
                    isCloud = 0;
                }

            }
            catch (Exception exp)
            {
                MyLog.WritLog(exp.Message);
                return 9;
            }
            return 0;
        }


        /// <summary>
        /// 从 XML获取印章信息
        /// </summary>
        public int LoadByXML(XmlElement documentElement)
        {
            // Works on an element already inside a larger document. It differs from
            // LoadByXML(string) mainly in storing the raw sealData text in the sealData field, so
            // that ToXMLString and ToSignXMLString can write it back unchanged.
            try
            {
                //signType
                String signTypeStr = XmlUtil.GetElementText(documentElement, "signType");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    signType = Convert.ToInt32(signTypeStr);
                }

                signTypeStr = XmlUtil.GetElementText(documentElement, "verifyStatus");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    verifyStatus = Convert.ToBoolean(signTypeStr);
                }

                signTypeStr = XmlUtil.GetElementText(documentElement, "signServerType");
                if (string.IsNullOrEmpty(signTypeStr) == false)
                {
                    signServerType = Convert.ToInt32(signTypeStr);
                }

                //algType
                String algTypeStr = XmlUtil.GetElementText(documentElement, "algType");
                if (string.IsNullOrEmpty(algTypeStr) == false)
                {
                    int m_algType = Convert.ToInt32(algTypeStr);
                    //m_algType= 1  SESeal 1.4 RSA PKCS1
                    //m_algType= 2  SESeal 2.3  SM2
                    if (m_algType == 2)
                    {
                        signatureAlgorithm = "SGD_SM3_SM2";
                    }
                }

                //sid
                string sIDStr = XmlUtil.GetElementText(documentElement, "sid");
                if (string.IsNullOrEmpty(sIDStr))
                {
                    return 1;
                }
                sid = sIDStr;

                //cert
                string certStr = XmlUtil.GetElementText(documentElement, "certB64");
                if (string.IsNullOrEmpty(certStr))
                {
                    return 1;
                }
                certB64 = certStr;

                //signDate
                string signDateStr = XmlUtil.GetElementText(documentElement, "signDate");
                if (string.IsNullOrEmpty(signDateStr) == false)
                {
                    signDate = signDateStr;
                }

                string signServerDateStr = XmlUtil.GetElementText(documentElement, "signServerDate");
                if (string.IsNullOrEmpty(signServerDateStr) == false)
                {
                    signServerDate = signServerDateStr;
                }

                //posPage
                string posPageStr = XmlUtil.GetElementText(documentElement, "posPage");
                if (string.IsNullOrEmpty(posPageStr) == false)
                {
                    posPage = posPageStr;
                }

                //posType
                string posTypeStr = XmlUtil.GetElementText(documentElement, "posType");
                if (string.IsNullOrEmpty(posTypeStr) == false)
                {
                    posType = Convert.ToInt16(posTypeStr);
                }

                //posX
                string posXStr = XmlUtil.GetElementText(documentElement, "posX");
                if (string.IsNullOrEmpty(posXStr) == false)
                {
                    posX = Convert.ToSingle(posXStr);
                }

                //posY
                string posYStr = XmlUtil.GetElementText(documentElement, "posY");
                if (string.IsNullOrEmpty(posYStr) == false)
                {
                    posY = Convert.ToSingle(posYStr);
                }

                //posType
                string postTypeStr = XmlUtil.GetElementText(documentElement, "posType");
                if (string.IsNullOrEmpty(postTypeStr) == false)
                {
                    posType = Convert.ToInt32(postTypeStr);
                }


                int isBlock = 0; // 默认为0 
                string isBlockStr = XmlUtil.GetElementText(documentElement, "isBlock");
                if (string.IsNullOrEmpty(isBlockStr) == false)
                {
                    isBlock = Convert.ToInt32(isBlockStr);
                }

                // 这里要把bas64解码，如果解码不成功，则已原来的值，如果解码成功的话，采用新的值
                string sealStr = XmlUtil.GetElementText(documentElement, "sealData");
                if (string.IsNullOrEmpty(sealStr))
                {
                    return 1;
                }
                sealData = sealStr;
                string sealStrDecode = sealStr;
                try
                {
                    Byte[] bytes = Convert.FromBase64String(sealStr);
                    sealStrDecode = Encoding.UTF8.GetString(bytes);
                }
                catch (Exception exp)
                {
                    MyLog.WritLog(exp.Message);
                }
                
                System.Xml.XmlElement waterMark = XmlUtil.GetElement(documentElement, "waterMark");
                if (this.seal.LoadByXML(sealStrDecode, waterMark, isBlock) > 0)
                {
                    return 2;
                }



                string isCloudStr = XmlUtil.GetElementText(documentElement, "isCloud");
                if (string.IsNullOrEmpty(isCloudStr) == false)
                {
                    isCloud = Convert.ToInt32(isCloudStr);
                }

                if (isCloud != 1 && isCloud != 0)
                {
                    isCloud = 0;
                }

            }
            catch (Exception exp)
            {
                MyLog.WritLog(exp.Message);
                return 9;
            }
            return 0;
        }

        /// <summary>
        /// 获取签名者证书
        /// </summary>
        public Org.BouncyCastle.X509.X509Certificate GetSignCertX509()
        {
            // Returns null for an empty certB64 and for Base64 or certificate data that cannot be
            // parsed (logged). Otherwise it returns a BouncyCastle certificate built from the raw
            // DER that X509Certificate2 accepted.
            if (this.certB64 == null || this.certB64.Equals(""))
            {
                return null;
            }

            Org.BouncyCastle.X509.X509Certificate x509 = null;
            try
            {
                Byte[] cert = Convert.FromBase64String(this.certB64);
                X509Certificate2 certificate = new X509Certificate2(cert);
                if (certificate == null)
                {
                    return null;
                }
                X509CertificateParser parserCert = new X509CertificateParser();
                x509 = parserCert.ReadCertificate(certificate.RawData);
                    
            }
            catch (Exception exp)
            {
                MyLog.WritLog(exp.Message);
                return null;
            }
            return x509;        // 返回证书
        }

        /// <summary>
        /// 获取印章区域
        /// </summary>
        private iTextSharp.text.Rectangle GetSealArea()
        {
            // Width and height come from the seal picture. With width 40, height 40, posX 100 and
            // posY 100: posType 2 gives left 100, bottom 60, right 140, top 100, and other values
            // give 80 to 120 on both axes. For posType 3 on a page 842 high, the Y bounds become
            // 762 and 722, so the centre sits 100 units down from the top.
            float width = this.seal.GetSealInfo().GetPictureInfo().GetWidth();
            float height = this.seal.GetSealInfo().GetPictureInfo().GetHeight();

            iTextSharp.text.Rectangle area;
            if (this.posType == 2)
            {
                area = new iTextSharp.text.Rectangle(posX, posY - height,
               posX + width, posY);
            }
            else if(this.posType == 3)      // 中心坐标
            {
                // CreateSignStamper sets curPageHeight from the target page before calling here;
                // while it is still 0, posType 3 falls back to a centre in bottom-up PDF
                // coordinates.
                if (curPageHeight > 0)
                {
                    area = new iTextSharp.text.Rectangle(posX - width / 2, curPageHeight - posY + height / 2,
                    posX + width / 2, curPageHeight - posY - height / 2);
                }
                else
                    area = new iTextSharp.text.Rectangle(posX - width / 2, posY - height / 2,
                   posX + width / 2, posY + height / 2);
            }
            else
            {
                area = new iTextSharp.text.Rectangle(posX - width / 2, posY - height / 2,
                   posX + width / 2, posY + height / 2);
            }
            return area;
        }

        /// <summary>
        /// 骑缝章圆区域
        /// </summary>
        private iTextSharp.text.Rectangle GetSealArea(PdfReader reader, int pageNum, int sealNum)
        {
            // Builds one slice of a seal cut across pages. The slice width is the seal width
            // rounded up and divided by sealNum, and the slice height is the seal height rounded
            // up. For example, width 40.5, height 40 and sealNum 13 give a slice about 41/13 ≈
            // 3.15 wide and 40 high, centred on posY.
            float width = this.seal.GetSealInfo().GetPictureInfo().GetWidth();
            float height = this.seal.GetSealInfo().GetPictureInfo().GetHeight();
            //横坐标均匀增加
            float newWidth = (float)(int)System.Math.Ceiling(width) / sealNum;
            float lly1 = (float)System.Math.Ceiling(height);

            iTextSharp.text.Rectangle area;
            iTextSharp.text.Rectangle oldarea = reader.GetCropBox(pageNum);
            // (rotation - 90) % 360 == 0 holds for a page rotated by 90 (and also by 450 or -270).
            // The slice then lies along the top edge of the crop box, spanning posY ± height/2
            // horizontally and reaching newWidth down from the top.
            if ((((reader.GetPageRotation(pageNum) - 90) % 360) == 0))
            {
                area = new iTextSharp.text.Rectangle(posY - lly1 / 2, oldarea.Top - newWidth,
                 posY + lly1 / 2, oldarea.Top);
            }
            else
            {
                // On other pages posX acts only as a switch: exactly 0 puts the slice flush with
                // the left edge of the crop box, and any other value puts it flush with the right
                // edge.
                if (posX == 0)
                {
                    area = new iTextSharp.text.Rectangle(oldarea.Left, posY - lly1 / 2,
                    oldarea.Left + newWidth, posY + lly1 / 2);
                }
                else
                {
                    area = new iTextSharp.text.Rectangle(oldarea.Right - newWidth, posY - lly1 / 2,
                        oldarea.Right, posY + lly1 / 2);
                }
            }
            return area; 
        }

        /// <summary>
        /// 单页获取签章
        /// </summary>
        private int GetPosPage()
        {
            // Returns 0, after logging the error, when posPage is not a single integer, for
            // example "3-5" or "1,2".
            int pageNum = 0;
            try
            {
                pageNum = Convert.ToInt32(this.posPage);
            }
            catch (Exception ex)
            {
                MyLog.WritLog(ex.Message);
            }
            return pageNum;
        }

        /// <summary>
        /// 获取证书的主题行
        /// </summary>
        public string GetCertCN(Org.BouncyCastle.X509.X509Certificate cert)
        {
            // Takes the value after the first "CN=" in BouncyCastle's subject text, up to the next
            // comma. Example: "C=CN,O=Org,CN=Demo,OU=Unit" becomes "CN=Demo,OU=Unit" after the
            // first Substring; the comma is then at 7, and Substring(3, 4) returns "Demo". A
            // subject without CN gives an empty string.
            string subject = cert.SubjectDN.ToString();

            int index = subject.IndexOf("CN=");
            if (index == -1)
                return "";

            subject = subject.Substring(index);
            string str;
            if (subject.IndexOf(",") > 0)
            {
                str = subject.Substring(subject.IndexOf("CN=") + 3, subject.IndexOf(",") - 3);
            }
            else
            {
                str = subject.Substring(subject.IndexOf("CN=") + 3);
            }
            return str;
        }

        /// <summary>
        /// 获取证书的USN
        /// </summary>
        public string GetCertSN(Org.BouncyCastle.X509.X509Certificate cert)
        {
            // Applies the same cutting rule as GetCertCN to the first "SN=" in the subject text,
            // so it reads a subject attribute, not the certificate serial number that ToXMLString
            // writes as certSN.
            string subject = cert.SubjectDN.ToString();

            int index = subject.IndexOf("SN=");
            if (index == -1)
                return "";

            subject = subject.Substring(index);
            string str;
            if (subject.IndexOf(",") > 0)
            {
                str = subject.Substring(subject.IndexOf("SN=") + 3, subject.IndexOf(",") - 3);
            }
            else
            {
                str = subject.Substring(subject.IndexOf("SN=") + 3);
            }
            return str;
        }


        /// <summary>
        /// 转换成签名信息转换成xmlstring
        /// </summary>
        public string ToXMLString()
        {
            // Full description that LoadSignedByXML reads back. It nests the seal's own XML in the
            // seal element and adds the certificate serial number and CN, both empty when the
            // certificate cannot be parsed. posX and posY are formatted in the current culture,
            // which Convert.ToSingle in the loaders also uses.
            Org.BouncyCastle.X509.X509Certificate certSign = GetSignCertX509();
            StringBuilder buf = new StringBuilder();
            buf.Append("<Signature>");
            buf.Append("<verifyStatus>").Append(this.verifyStatus).Append("</verifyStatus>");
            buf.Append("<signType>").Append(this.signType).Append("</signType>");
            buf.Append("<signServerType>").Append(this.signServerType).Append("</signServerType>");
            buf.Append("<algType>").Append(this.algType).Append("</algType>");
            buf.Append("<isCloud>").Append(this.isCloud).Append("</isCloud>");
            buf.Append("<sid>").Append(this.sid).Append("</sid>");
            buf.Append("<seal>").Append(seal.ToXMLString()).Append("</seal>");
            buf.Append("<sealData>").Append(this.sealData).Append("</sealData>");
            buf.Append("<signDate>").Append(this.signDate).Append("</signDate>");
            buf.Append("<signServerDate>").Append(this.signServerDate).Append("</signServerDate>");
            buf.Append("<posPage>").Append(this.posPage).Append("</posPage>");
            buf.Append("<posType>").Append(this.posType).Append("</posType>");
            buf.Append("<posX>").Append(this.posX).Append("</posX>");
            buf.Append("<posY>").Append(this.posY).Append("</posY>");
            buf.Append("<hash>").Append(this.hashB64).Append("</hash>");
            // For a null certificate the null-conditional yields null and Append writes nothing;
            // otherwise the serial number appears as hex digits.
            buf.Append("<certSN>").Append(certSign?.SerialNumber.ToString(16)).Append("</certSN>");
            buf.Append("<certCN>").Append(certSign == null ? "" : GetCertCN(certSign)).Append("</certCN>");
            buf.Append("<certB64>").Append(this.certB64).Append("</certB64>");
            buf.Append("<signatureAlgorithm>").Append(this.signatureAlgorithm).Append("</signatureAlgorithm>");
            buf.Append("<signResult>").Append(this.signResult).Append("</signResult>");
            buf.Append("</Signature>");

            return buf.ToString();
        }

        /// <summary>
        /// Shorter form without the seal XML, the certificate name fields, the algorithm or the
        /// result. It keeps the sealData, sid and certB64 elements that LoadByXML requires, so
        /// LoadByXML(string) can read it back.
        /// </summary>
        public string ToSignXMLString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("<Signature>");
            buf.Append("<verifyStatus>").Append(this.verifyStatus).Append("</verifyStatus>");
            buf.Append("<signType>").Append(this.signType).Append("</signType>");
            buf.Append("<signServerType>").Append(this.signServerType).Append("</signServerType>");
            buf.Append("<algType>").Append(this.algType).Append("</algType>");
            buf.Append("<signDate>").Append(this.signDate).Append("</signDate>");
            buf.Append("<signServerDate>").Append(this.signServerDate).Append("</signServerDate>");
            buf.Append("<sid>").Append(this.sid).Append("</sid>");
            buf.Append("<posPage>").Append(this.posPage).Append("</posPage>");
            buf.Append("<posType>").Append(this.posType).Append("</posType>");
            buf.Append("<posX>").Append(this.posX).Append("</posX>");
            buf.Append("<posY>").Append(this.posY).Append("</posY>");
            buf.Append("<hash>").Append(this.hashB64).Append("</hash>");
            buf.Append("<certB64>").Append(this.certB64).Append("</certB64>");
            buf.Append("<sealData>").Append(this.sealData).Append("</sealData>");
            buf.Append("</Signature>");
            return buf.ToString();
        }
       

        /// <summary>
        /// 返回签章页码
        /// </summary>
        public int[] GetPageNums(int totolePageNum)
        {
            // "0" (after trimming) expands to 1..totolePageNum. Otherwise each comma-separated
            // part is a page or an "a-b" range; pages above the total and repeats are dropped, and
            // the list is sorted. Example with 6 pages: "5,1-3,2,9" gives [1,2,3,5]. A reversed
            // range such as "4-2" adds nothing, and a non-numeric part throws FormatException to
            // the caller.
            List<int> listNum;
            if (this.posPage.Trim().CompareTo("0") == 0)
            {
                int[] totalNum = new int[totolePageNum];
                for (int i = 0; i < totolePageNum; i++)
                {
                    totalNum[i] = i + 1;
                } return totalNum;
            }
            else
            {
                listNum = new List<int>();
                string[] arrBuf = posPage.Split(new char[] { ',' });
                for (int i = 0; i < arrBuf.Length; i++)
                {
                    string strBuf = arrBuf[i];
                    string[] arrInts = strBuf.Split(new char[] { '-' });
                    int firstPage = int.Parse(arrInts[0]);
                    int lastPage = int.Parse(arrInts[arrInts.Length - 1]);
                    for (int index = firstPage; index <= lastPage; index++)
                    {
                        if (listNum.Contains(index))
                            continue;
                        if (index > totolePageNum)
                            continue;
                        listNum.Add(index);
                    }
                }

                listNum.Sort();

                return listNum.ToArray();
            }
        }


        /// <summary>
        /// 签名属性，用于制作sap
        /// </summary>
        private void SetSignAppearance(PdfSignatureAppearance sap, int pageStart, Org.BouncyCastle.X509.X509Certificate cert, Rectangle area, iTextSharp.text.Image sealImage)
        {
            //设置签署域外观
            sap.SignatureGraphic = sealImage;
            // The graphic is pinned to the lower-left corner of the area. The date is filled
            // before the contact is built because ToXMLString copies signDate into the Base64 XML
            // stored as sap.Contact, which CreateSignStamper later copies into the signature
            // dictionary.
            sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
            sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
            sap.Certificate = cert;
            sap.Reason = this.sid;            
            if (string.IsNullOrEmpty(signDate))
            {
                signDate = sap.SignDate.ToString("yyyy-MM-dd HH:mm:ss");
            }
            sap.Contact = Convert.ToBase64String(Encoding.UTF8.GetBytes(ToXMLString()));
            sap.Acro6Layers = true;
            sap.Layer2Text = "";      
        }

        /// <summary>
        /// 设置签名域
        /// </summary>
        private PdfFormField SetSignatureField(PdfWriter writer, PdfIndirectReference refSig, PdfSignatureAppearance sap, Rectangle area, int currentPageNum)
        {
            // Creates an extra printable, locked widget whose V entry is the shared refSig. Slice
            // seals name it with "_QF_" plus the page number, and repeated stamps with "_DY_" plus
            // the page number; ModifySignAppearanceQF and ModifySignAppearanceMuti find these
            // fields again by those infixes.
            PdfFormField field = PdfFormField.CreateSignature(writer);
            field.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            string fname = sap.FieldName;

            // Other sign types do not set a field name here.
            if (this.signType == BaseTool.SIGN_TYPE_QUFENG)
                field.FieldName = fname + "_QF_" + currentPageNum.ToString();
            else if (this.signType == BaseTool.SIGN_TYPE_BIAOZHU)
                field.FieldName = fname + "_DY_" + currentPageNum.ToString();
            field.Put(PdfName.V, refSig);
            field.Page = currentPageNum;
            // An invisible appearance gets a zero-size widget instead of the seal area.
            if (!sap.IsInvisible())
            {
                field.SetWidget(area, null);
            }
            else
            {
                field.SetWidget(new iTextSharp.text.Rectangle(0, 0), null);
            }
            field.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());
            return field;
        }

        /// <summary>
        /// 插入签名域 //参校章
        /// </summary>
        private void SetSignAppearanceMuti(PdfSignatureAppearance sap, PdfStamper stp, int[] pageNums, iTextSharp.text.Rectangle area)
        {
            // Starts at index 1 because pageNums[0] already carries the main field placed by
            // SetVisibleSignature. Every other selected page gets a widget with the same
            // rectangle, and all of them use the one reference taken before the loop as their
            // value.
            PdfWriter writer = stp.Writer;
            PdfIndirectReference refSig = writer.PdfIndirectReference;
            for (int i = 1; i < pageNums.Length; i++)
            {
                int currentPageNum = pageNums[i];
                PdfFormField formField = SetSignatureField(writer, refSig, sap, area, currentPageNum);
                stp.AddAnnotation(formField, currentPageNum);
            }
        }

        /// <summary>
        /// 修改签名域 //参校章
        /// </summary>
        private void ModifySignAppearanceMuti(PdfSignatureAppearance sap, PdfStamper stp, int[] pageNums, iTextSharp.text.Rectangle area)
        {
            // For each form field whose name contains the main field name plus "_DY_", finds the
            // page of its first widget. When that page is in pageNums[1..], it redraws the field
            // at its stored rectangle with the gray seal image and writes the page reference and a
            // new normal appearance. The area argument is replaced for each matching field.
            string filedName = sap.FieldName;
            AcroFields acfields = stp.AcroFields;
            IList<PrAcroForm.FieldInformation> fs2 = stp.Reader.AcroForm.Fields;
            iTextSharp.text.Image sealImage = this.seal.GetSealInfo().GetPictureInfo().GetGrayImage();
            for (int k = 0; k < fs2.Count; k++)
            {
                PrAcroForm.FieldInformation inf = fs2[k];
                int num = ((PdfIndirectReference)inf.Ref).Number;
                string name = inf.Name;
                IList<FieldPosition> thisSign = acfields.GetFieldPositionList(name);
                if (name.Contains(filedName + "_DY_"))
                {
                    for (int i = 1; i < pageNums.Length; i++)
                    {
                        // A field on pageNums[0] or on a page outside the selection is left
                        // unchanged.
                        if (pageNums[i] == thisSign[0].page)
                        {
                            area = new iTextSharp.text.Rectangle(thisSign[0].position);
                            sap.SetPageRect(area);
                            sap.SignatureGraphic = sealImage;
                            sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                            sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                            AcroFields.Item item = acfields.GetFieldItem(name);
                            item.MarkUsed(acfields, AcroFields.Item.WRITE_WIDGET);

                            item.WriteToAll(PdfName.P, stp.Writer.GetPageReference(thisSign[0].page), AcroFields.Item.WRITE_WIDGET);
                            PdfDictionary n = new PdfDictionary();
                            n.Put(PdfName.N, sap.GetReAppearance().IndirectReference);
                            item.WriteToAll(PdfName.AP, n, AcroFields.Item.WRITE_WIDGET);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// 计算渐进签章的数量
        /// </summary>
        private void GetQFSealNum(int pageCount)
        {
            // Splits the selected pages into one group per seal, each with at most 20 pages.
            // pageCount / per is integer division, so 45 pages give sealNum 2, remainder 5, three
            // seals, trueAverageNum (20 - 5) / 3 = 5, and 15 pages per seal. 25 pages give two
            // seals and (20 - 5) / 2 = 7, so 13 per seal, with 12 left for the last. Fewer than 20
            // pages form one group; exact multiples of 20 give 20 each.
            int per = 20;
            double sealNum = pageCount / per;

            int sealCount;
            int perSealNum;

            if (sealNum < 1)
            {
                sealCount = 1;
                perSealNum = pageCount;
            }
            else
            {
                int remainder = pageCount % per;
                //印章的数量
                sealCount = (int)sealNum;

                if (remainder > 0)
                {
                    sealCount += 1;
                    int trueAverageNum = (per - remainder) / sealCount;
                    double variance = (per - remainder) / sealCount * 1.0;
                    if (variance - trueAverageNum >= 0.5)
                    {
                        trueAverageNum += 1;
                    }
                    perSealNum = per - trueAverageNum;
                }
                else
                    perSealNum = per;

            }

            this.qfSealCount = sealCount;
            this.qfPerSealNum = perSealNum;
        }

        /// <summary>
        /// Results of GetQFSealNum, read by SetSignAppearanceQF and ModifySignAppearanceQF, so
        /// GetQFSealNum must run before either of them.
        /// </summary>
        int qfSealCount; // 渐进骑缝章印章数量
        int qfPerSealNum;
        int posType; // 印章位置的类型定义，左下角坐标，中心坐标
        /// <summary>
        /// Height of the target page, set by CreateSignStamper before GetSealArea is called; 0
        /// until then.
        /// </summary>
        float curPageHeight;

        /// <summary>
        /// 插入签名域 (验证路径不能为电子印章。验证骑缝章的意义不大，还能验证整个章。) // 渐进骑缝章 
        /// </summary>
        private int SetSignAppearanceQF(PdfSignatureAppearance sap, PdfStamper stp, int[] pageNums, List<iTextSharp.text.Image> sealImages)
        {
            // Walks pageNums once with cursor x, one group per seal. The first group starts at
            // slice 1 because slice 0 sits on pageNums[0] in the main field; later groups start at
            // slice 0, and the last group gets a fresh image list with one slice per page. With 25
            // pages and 13 per seal, the first group fills indexes 1..12 with slices 1..12 and the
            // second fills 13..24 with slices 0..11, so x stops exactly at the end of the array.
            PdfReader reader = stp.Reader;
            PdfWriter writer = stp.Writer;
            PdfIndirectReference refSig = writer.PdfIndirectReference;

            int x = 1;
            int length = pageNums.Length;
            for (int i = 1; i <= this.qfSealCount; i++)
            {
                int k = 0;
                
                if (i == 1)
                {
                    k = 1;
                   
                }

                int per = this.qfPerSealNum;
                if (i == this.qfSealCount)  // 最后一个签名域
                {
                    int remainder = length - this.qfPerSealNum * (i - 1); //有几个参校页面
                    sealImages = this.seal.GetSealInfo().GetPictureInfo().GetImage(remainder);
                    per = remainder;
                }

                for (int j = k; j < per; j++)
                {
                    int currentPageNum = pageNums[x++];
                    // The group size is passed as the slice count, so each slice width matches the
                    // number of images in the current list.
                    iTextSharp.text.Rectangle area = GetSealArea(reader, currentPageNum, per); // 位置坐标
                    sap.SetVisibleSignature(area, currentPageNum, null);
                    // sealImages[j] is the j-th slice of the current group's list, so the list
                    // must hold at least per images.
                    sap.SignatureGraphic = sealImages[j];
                    sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                    PdfFormField formField = SetSignatureField(writer, refSig, sap, area, currentPageNum);
                    stp.AddAnnotation(formField, currentPageNum);
                }

                
            }
            return 0;
        }

        /// <summary>
        /// 修改签名域
        /// </summary>
        private int ModifySignAppearanceQF(PdfSignatureAppearance sap, PdfStamper stp, int[] pageNums, List<iTextSharp.text.Image> sealImages)
        {
            // For each form field whose name contains the main name plus "_QF_", replays the page
            // walk of SetSignAppearanceQF to find which slice index belongs to that field's page,
            // then redraws the field at its stored rectangle with the matching gray slice. The
            // walk depends on the same qfSealCount and qfPerSealNum that were used at signing
            // time.
            string filedName = sap.FieldName;
            AcroFields acfields = stp.AcroFields;
            IList<PrAcroForm.FieldInformation> fs2 = stp.Reader.AcroForm.Fields;

            for (int k = 0; k < fs2.Count; k++)
            {
                PrAcroForm.FieldInformation inf = fs2[k];
                int num = ((PdfIndirectReference)inf.Ref).Number;
                string name = inf.Name;
                IList<FieldPosition> thisSign = acfields.GetFieldPositionList(name);
                if (name.Contains(filedName + "_QF_"))
                {

                    int x = 1;
                    int length = pageNums.Length;
                    for (int i = 1; i <= this.qfSealCount; i++)
                    {
                        int t = 0;
                       
                        if (i == 1)
                        {
                            t = 1;

                        }

                        int per = this.qfPerSealNum;
                        List<iTextSharp.text.Image> images = sealImages;
                        if (i == this.qfSealCount)  // 最后一个签名域
                        {
                            int remainder = length - this.qfPerSealNum * (i - 1); //有几个参校页面
                            images = this.seal.GetSealInfo().GetPictureInfo().GetGrayImage(remainder);
                            per = remainder;
                        }

                        for (int j = t; j < per; j++)
                        {
                            int currentPageNum = pageNums[x++];
                            // Only the slice whose page equals the field's page is redrawn; the
                            // walk still runs through every group.
                            if (currentPageNum == thisSign[0].page)
                            {
                                iTextSharp.text.Rectangle area = new iTextSharp.text.Rectangle(thisSign[0].position);
                                sap.SetPageRect(area);
                                sap.SignatureGraphic = images[j];
                                sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                                AcroFields.Item item = acfields.GetFieldItem(name);
                                item.MarkUsed(acfields, AcroFields.Item.WRITE_WIDGET);

                                item.WriteToAll(PdfName.P, stp.Writer.GetPageReference(thisSign[0].page), AcroFields.Item.WRITE_WIDGET);
                                PdfDictionary n = new PdfDictionary();
                                n.Put(PdfName.N, sap.GetReAppearance().IndirectReference);
                                item.WriteToAll(PdfName.AP, n, AcroFields.Item.WRITE_WIDGET);
                            }
                        }


                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// Redraws an existing signature field with gray images, following the same three signType
        /// branches as CreateSignStamper. It then writes the final appearance to the main widget
        /// and replaces ContactInfo with fresh ToXMLString output, which carries the current
        /// verifyStatus. fieldName is taken from sap as given, with no "_SM2" suffix added. Returns
        /// 0 or a BaseTool error code when an image or the page selection is missing.
        /// </summary>
        public int ModifySignStamper(PdfSignatureAppearance sap, PdfStamper stp)
        {           
            fieldName = sap.FieldName;
            AcroFields acfields = stp.AcroFields;
            IList<FieldPosition> thisSign = acfields.GetFieldPositionList(fieldName);

            // 规避itextsharp2.1.5存在的bug 问题现象，Signnama的数量少一个
            AcroFields.Item item = acfields.GetFieldItem(fieldName);
            item.MarkUsed(acfields, AcroFields.Item.WRITE_WIDGET);

            // Points the widget's P entry at the page reported by the field's first position.
            item.WriteToAll(PdfName.P, stp.Writer.GetPageReference(thisSign[0].page), AcroFields.Item.WRITE_WIDGET);


            if (this.signType == BaseTool.SIGN_TYPE_SINGLE)
            {   //单章
                iTextSharp.text.Image sealImage;
                // Without a gray image this returns ERROR_SealImage_NULL before sap is touched.
                if ((sealImage = this.seal.GetSealInfo().GetPictureInfo().GetGrayImage()) == null)
                {
                    return BaseTool.ERROR_SealImage_NULL;
                }

                iTextSharp.text.Rectangle area = new iTextSharp.text.Rectangle(thisSign[0].position);
                sap.SetPageRect(area);

                sap.Contact = Convert.ToBase64String(Encoding.UTF8.GetBytes(ToXMLString()));

                sap.SignatureGraphic = sealImage;
                sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;

                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                
            }
            else if (this.signType == BaseTool.SIGN_TYPE_BIAOZHU)
            {
                ///在单章的基础上制作多页图片        

                iTextSharp.text.Image sealImage;
                if ((sealImage = this.seal.GetSealInfo().GetPictureInfo().GetGrayImage()) == null)
                {
                    return BaseTool.ERROR_SealImage_NULL;
                }

                int[] pageNums;
                if ((pageNums = GetPageNums(stp.Reader.NumberOfPages)) == null)
                {
                    return BaseTool.ERROR_SelectPage_NULL;
                }


                int sealPageBegin = pageNums[0];
                iTextSharp.text.Rectangle area = new iTextSharp.text.Rectangle(thisSign[0].position);
                sap.SetPageRect(area);

                sap.Contact = Convert.ToBase64String(Encoding.UTF8.GetBytes(ToXMLString()));

                sap.SignatureGraphic = sealImage;
                sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;

                sap.Acro6Layers = true;
                sap.Layer2Text = "";
               
                ModifySignAppearanceMuti(sap, stp, pageNums, area);
            }
            else if (this.signType == BaseTool.SIGN_TYPE_QUFENG)
            {
                ///骑缝章         

                int[] pageNums;
                if ((pageNums = GetPageNums(stp.Reader.NumberOfPages)) == null)
                {
                    return BaseTool.ERROR_SelectPage_NULL;
                }
                //插入签名域
                GetQFSealNum(pageNums.Length);

                // Rejects an empty page selection, for which GetQFSealNum reports 0 pages per
                // seal.
                if (this.qfSealCount <= 0 || this.qfPerSealNum <= 0)
                {
                    return BaseTool.ERROR_SelectPage_NULL;
                }

                List<iTextSharp.text.Image> sealImages;
                // The gray images are cut into qfPerSealNum slices for the first and middle
                // groups; ModifySignAppearanceQF cuts the last group's slices itself.
                if ((sealImages = this.seal.GetSealInfo().GetPictureInfo().GetGrayImage(qfPerSealNum)) == null)
                {
                    return BaseTool.ERROR_SealImage_NULL;
                }

                int sealPageBegin = pageNums[0];
                //区域
                iTextSharp.text.Rectangle area = new iTextSharp.text.Rectangle(
                thisSign[0].position);
                sap.SetPageRect(area);
               
                sap.Contact = Convert.ToBase64String(Encoding.UTF8.GetBytes(ToXMLString()));
                
                sap.SignatureGraphic = sealImages[0];
                sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;

                sap.Acro6Layers = true;
                sap.Layer2Text = "";
                // The helper changes sap's rectangle and graphic for each slice field, so the
                // lines below restore the main rectangle and slice 0 before GetAppearance is
                // written to the main widget.
                ModifySignAppearanceQF(sap, stp, pageNums, sealImages);

                sap.SetPageRect(area);
                sap.SignatureGraphic = sealImages[0];
                sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;

                sap.Acro6Layers = true;
                sap.Layer2Text = "";                
            }

            //修改域属性

            PdfDictionary pdf = new PdfDictionary();
            // The main widget gets GetAppearance, while the helper methods give the extra widgets
            // GetReAppearance.
            pdf.Put(PdfName.N, sap.GetAppearance().IndirectReference);
            item.WriteToAll(PdfName.AP, pdf, AcroFields.Item.WRITE_WIDGET);

            // The old ContactInfo is removed before the new text is put, so the dictionary holds
            // only the XML built from the current state.
            PdfDictionary pdfDictionary = acfields.GetSignatureDictionary(fieldName);
            pdfDictionary.Remove(PdfName.CONTACTINFO);
            PdfString pdfString = new PdfString(Convert.ToBase64String(Encoding.UTF8.GetBytes(ToXMLString())), PdfObject.TEXT_UNICODE);
            pdfDictionary.Put(PdfName.CONTACTINFO, pdfString);

            return 0;
        }

        /// <summary>
        /// 签章时进行的初始设定
        /// </summary>
        public int CreateSignStamper(PdfSignatureAppearance sap, PdfStamper stp)
        {
            // Prepares sap before the signature is computed. Only "SGD_SHA1_RSA", set by
            // LoadMergeByXML, requires the signer certificate and selects a detached PKCS#7
            // subfilter; any other name keeps newalgoType 1 and the SM2 subfilter. The visible
            // field name gets "_SM2" appended for "SGD_SM3_SM2". Returns 0 or a BaseTool error
            // code.
            iTextSharp.text.pdf.PdfReader reader = stp.Reader;
            Org.BouncyCastle.X509.X509Certificate certSign = null;
            int newalgoType = 1;
            if (signatureAlgorithm.CompareTo("SGD_SHA1_RSA") == 0)
            {
                newalgoType = 0;
                if ((certSign = GetSignCertX509()) == null)
                {
                    return BaseTool.ERROR_CERT_NULL;
                }
            }
            fieldName = sap.FieldName;

            if (signatureAlgorithm.CompareTo("SGD_SM3_SM2") == 0)
            {
                fieldName = fieldName + "_SM2";
            }
            if (this.signType == BaseTool.SIGN_TYPE_SINGLE)
            {   //单章
                iTextSharp.text.Image sealImage;
                if ((sealImage = this.seal.GetSealInfo().GetPictureInfo().GetImage()) == null)
                {
                    return BaseTool.ERROR_SealImage_NULL;
                }

                int pageNum;
                // Single stamps need posPage to be one page number above 0, so "0" or "-1" returns
                // ERROR_SelectPage_NULL, and non-numeric text throws out of Convert.ToInt32.
                if ((pageNum = System.Convert.ToInt32(this.posPage)) <= 0)
                {
                    return BaseTool.ERROR_SelectPage_NULL;
                }

                ////设置PDF页面坐标
                this.curPageHeight = stp.Reader.GetPageSize(pageNum).Height;
                iTextSharp.text.Rectangle area;
                if ((area = GetSealArea()) == null)
                {
                    return BaseTool.ERROR_Position_NULL;
                }

                sap.SetVisibleSignature(area, pageNum, fieldName);
                
                SetSignAppearance(sap, pageNum, certSign,area, sealImage);
            }
            else if (this.signType == BaseTool.SIGN_TYPE_BIAOZHU)
            {
                ///在单章的基础上制作多页图片                       
                iTextSharp.text.Image sealImage;
                if ((sealImage = this.seal.GetSealInfo().GetPictureInfo().GetImage()) == null)
                {
                    return BaseTool.ERROR_SealImage_NULL;
                }

                int[] pageNums;
                if ((pageNums = GetPageNums(stp.Reader.NumberOfPages)) == null)
                {
                    return BaseTool.ERROR_SelectPage_NULL;
                }

                // The first selected page carries the main field, and its height also drives
                // posType 3 for every copied widget, because all copies reuse the same area.
                // Indexing pageNums[0] needs at least one selected page.
                int sealPageBegin = pageNums[0];

                this.curPageHeight = stp.Reader.GetPageSize(sealPageBegin).Height;
                
                iTextSharp.text.Rectangle area;
                if ((area = GetSealArea()) == null)
                {
                    return BaseTool.ERROR_Position_NULL;
                }

                sap.SetVisibleSignature(area, sealPageBegin, fieldName);

                SetSignAppearance(sap, sealPageBegin, certSign, area, sealImage);
                //插入签名域           
                SetSignAppearanceMuti(sap, stp, pageNums, area);
            }
            else if (this.signType == BaseTool.SIGN_TYPE_QUFENG)
            {
                ///骑缝章         

                int[] pageNums;
                if ((pageNums = GetPageNums(stp.Reader.NumberOfPages)) == null)
                {
                    return BaseTool.ERROR_SelectPage_NULL;
                }
                //插入签名域
                GetQFSealNum(pageNums.Length);

                if (this.qfSealCount <= 0 || this.qfPerSealNum <= 0)
                {
                    return BaseTool.ERROR_SelectPage_NULL;
                }

                List<iTextSharp.text.Image> sealImages;
                if ((sealImages = this.seal.GetSealInfo().GetPictureInfo().GetImage(qfPerSealNum)) == null)
                {
                    return BaseTool.ERROR_SealImage_NULL;
                }

                // The main field gets slice 0 on the first page, sized from qfPerSealNum like the
                // rest of the first group.
                int sealPageBegin = pageNums[0];

                iTextSharp.text.Rectangle area;
                if ((area = GetSealArea(reader, sealPageBegin, qfPerSealNum)) == null)
                {
                    return BaseTool.ERROR_Position_NULL;
                }
                // Order matters here: SetSignAppearance fills the date and contact first,
                // SetSignAppearanceQF then moves the visible rectangle to each slice page, and the
                // SetVisibleSignature call below moves it back to the first page under fieldName
                // with slice 0.
                SetSignAppearance(sap, sealPageBegin, certSign, area, sealImages[0]);
                SetSignAppearanceQF(sap, stp, pageNums, sealImages);

                //在第一个签注域的上画图               
                sap.SetVisibleSignature(area, sealPageBegin, fieldName);

                //设置成骑缝章的图片 放在第一个骑缝章的页面
                sap.SignatureGraphic = sealImages[0];
                sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
            }
            
            // SM2 signatures use ADOBE_PPKLITE with the ADBE_PKCS7_SM2_CMS subfilter.
            PdfSignature pdfSignature = null;
            if (newalgoType == 1)
                pdfSignature = new PdfSignature(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_SM2_CMS);
            else
            {
                // tempSubfilter is fixed to CMS, so the RSA path always gets ADBE_PKCS7_DETACHED
                // and adds no developer extension.
                CryptoStandard tempSubfilter = CryptoStandard.CMS;

                if (tempSubfilter == CryptoStandard.CADES)
                    sap.AddDeveloperExtension(PdfDeveloperExtension.ESIC_1_7_EXTENSIONLEVEL2);
                pdfSignature = new PdfSignature(PdfName.ADOBE_PPKLITE,
                    (tempSubfilter == CryptoStandard.CADES ? PdfName.ETSI_CADES_DETACHED
                            : PdfName.ADBE_PKCS7_DETACHED));
            }

            pdfSignature.Date = new PdfDate(sap.SignDate);

            // The dictionary's Name is the seal name from the seal's property info, not the
            // certificate subject, and SigId carries sid.
            string sealName = this.seal.GetSealInfo().GetPropertyInfo().GetName();
            pdfSignature.Name = sealName;
            
            pdfSignature.SigId = this.sid;
            if (sap.Reason != null)
                pdfSignature.Reason = sap.Reason;


            if (sap.Location != null)
                pdfSignature.Location = sap.Location;

            if (sap.Contact != null)
                pdfSignature.Contact = sap.Contact;

            //必须对cryptodictionary赋值，是密文打包的时候需要
            sap.CryptoDictionary = pdfSignature;
            return 0;
        }


        /// <summary>
        /// 用于合并普通摘要
        /// </summary>
        public byte[] ComputeHashSHA1(Stream stream)
        {
            // Feeds the stream to SHA-1 in 4096-byte reads and returns the 20-byte digest. A full
            // read goes to TransformBlock; a read that leaves the position at the stream length
            // goes to TransformFinalBlock and ends the loop; a shorter read before the end is
            // copied and hashed. Example: 10000 bytes are hashed as 4096, 4096 and a final 1808.
            // The stream must support Length and Position and start at the data to hash.
            SHA1CryptoServiceProvider Digest = new SHA1CryptoServiceProvider();
            byte[] buf = new byte[4096];
            int n;
            do
            {
                n = stream.Read(buf, 0, 4096);
                if (n == 4096)
                {
                    Digest.TransformBlock(buf, 0, n, buf, 0);
                }
                else if (stream.Length == stream.Position)
                {
                    Digest.TransformFinalBlock(buf, 0, n);
                    break;
                }
                else if (n > 0)
                {
                    byte[] buf2 = new byte[n];
                    Buffer.BlockCopy(buf, 0, buf2, 0, n);
                    Digest.TransformBlock(buf2, 0, n, buf2, 0);
                }
            } while (n > 0);
            return Digest.Hash;
        }

        /// <summary>
        /// 获取信息后摘要
        /// </summary>
        [Obsolete("该函数已经废弃，请使用 GetHashFromMergeInfo",true)]
        public void SetMergeInfo_(PdfSignatureAppearance sap, PdfStamper stp, long preMergeRange)
        {
            // The Obsolete attribute with error set to true makes any call a compile error. The
            // body stores the merge range bytes in mergeContent as Base64 instead of hashing them.
            if(signatureAlgorithm.CompareTo("SGD_SHA1_RSA")!=0)
            {
                return;
            }
            if (preMergeRange > 0)
            {
                this.mergeRange = preMergeRange;
            }
            else
                this.mergeRange = stp.Reader.FileLength - 9;

            sap.MergeRangeInfo = this.mergeRange;

            try
            {
                Stream stream = sap.GetMergeRangeStream();
                stream.Seek(0, SeekOrigin.Begin);
                byte[] byteHash = new byte[stream.Length];
                // Reads up to 2048 bytes in one call, then fills the rest of the buffer one byte
                // at a time.
                int u = stream.Read(byteHash, 0, 2048);

                while (u < stream.Length)
                    byteHash[u++] = Convert.ToByte(stream.ReadByte());

                mergeContent = Convert.ToBase64String(byteHash);
                stream.Close();
            }
            catch (Exception exp)
            {
                MyLog.WritLog(exp.Message);
            }
            return;
        }

        /// <summary>
        /// 获取信息后摘要
        /// </summary>
        public string GetHashFromMergeInfo(PdfSignatureAppearance sap, PdfStamper stp, long preMergeRange)
        {
            // Only the RSA path computes a hash; SM2 returns an empty string and leaves mergeRange
            // and sap unchanged. A positive preMergeRange is used as given, otherwise the reader's
            // file length minus 9 is used. The result is the Base64 SHA-1 of sap's merge range
            // stream, kept in mergeHashB64 for SignMergeInfo; any failure is logged and returns an
            // empty string.
            if (signatureAlgorithm.CompareTo("SGD_SHA1_RSA") != 0)
            {
                return "" ;
            }
            if (preMergeRange > 0)
            {
                this.mergeRange = preMergeRange;
            }
            else
                this.mergeRange = stp.Reader.FileLength - 9;

            sap.MergeRangeInfo = this.mergeRange;

            try
            {
                Stream stream = sap.GetMergeRangeStream();
                stream.Seek(0, SeekOrigin.Begin);

                byte[] byteHash = ComputeHashSHA1(stream);
                mergeHashB64 = Convert.ToBase64String(byteHash);
                stream.Close();
            }
            catch (Exception exp)
            {
                MyLog.WritLog(exp.Message);
                return "";
            }
            return mergeHashB64;
        }

        /// <summary>
        /// 计算信息后摘要 用于验证
        /// </summary>
        [Obsolete("该函数已经废弃，请使用 GetHashFromMergeInfo", true)]   
        public bool HashMergeInfo_()
        {
            // Also a compile error to call; it hashes the bytes kept by SetMergeInfo_ into
            // mergeHashB64.
            if (string.IsNullOrEmpty(mergeContent))
            {
                return false;
            }
            try
            {
                byte[] mergeData = Convert.FromBase64String(mergeContent); 
                HashAlgorithm Digest = new SHA1CryptoServiceProvider();
                Digest.TransformBlock(mergeData, 0, mergeData.Length, mergeData, 0);
                Digest.TransformFinalBlock(mergeData, 0, 0);
                mergeHashB64 = Convert.ToBase64String(Digest.Hash);
            }
            catch (Exception exp)
            {
                MyLog.WritLog(exp.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 合并参校章服务器签名
        /// </summary>
        public void SignMergeInfo()
        {
            // Returns at once when mergeSignResult is already set. Otherwise it signs the merge
            // hash as attached CMS content with the CurrentUser My store certificate whose serial
            // number equals that of certB64, embedding only the end certificate. If no such
            // certificate exists, signer stays null, the resulting exception is logged and
            // mergeSignResult stays empty. ComputeSignature with silent set to false lets Windows
            // prompt the user, for example for a key PIN.
            if (!string.IsNullOrEmpty(mergeSignResult))
            {
                return;
            }
            try
            {
                byte[] mergeHash = Convert.FromBase64String(mergeHashB64);
                byte[] signCert = Convert.FromBase64String(certB64);
                X509Certificate2 signme = new X509Certificate2(signCert); // 证书
                System.Security.Cryptography.Pkcs.ContentInfo contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(mergeHash);
                SignedCms signedcms = new SignedCms(contentInfo, false);
                CmsSigner signer = null;
                // The store is opened read-only and only searched; the matching certificate's
                // private key is used through CmsSigner.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 cert = enumerator.Current;
                    if (cert.SerialNumber == signme.SerialNumber)
                    {
                        signer = new CmsSigner(cert);
                        break;
                    }
                }
                store.Close();

                signer.IncludeOption = X509IncludeOption.EndCertOnly; //可能导致 maxdepth=0错误
                signedcms.ComputeSignature(signer, false);
                byte[] signedAttrByte = signedcms.Encode();
                mergeSignResult = Convert.ToBase64String(signedAttrByte);
            }
            catch (Exception exp)
            {
                MyLog.WritLog(exp.Message);
            }
        }

        //发送签章请求后的签名项
        public string GetMergeXMLString()
        {
            // Writes the exchange format that LoadMergeByXML reads back, with its own element
            // names (signCert, rect, pageNo, dateTime, signId, signContent) and a lowercase
            // signature root. The rect holds posX, posY and the seal picture's size, and
            // imageContent is the Base64 picture data.
            StringBuilder buf = new StringBuilder();
            buf.Append("<signature>");
            buf.Append("<verifyStatus>").Append(this.verifyStatus).Append("</verifyStatus>");
            buf.Append("<signType>").Append(this.signType).Append("</signType>");
            buf.Append("<signServerType>").Append(this.signServerType).Append("</signServerType>");
            buf.Append("<signCert>").Append(this.certB64).Append("</signCert>");
            buf.Append("<rect>");
            buf.Append("<x>").Append(posX).Append("</x>");
            buf.Append("<y>").Append(posY).Append("</y>");
            buf.Append("<width>").Append(this.seal.GetSealInfo().GetPictureInfo().Width).Append("</width>");
            buf.Append("<height>").Append(this.seal.GetSealInfo().GetPictureInfo().Height).Append("</height>");
            buf.Append("</rect>");
            buf.Append("<pageNo>").Append(this.posPage).Append("</pageNo>");
            buf.Append("<fieldName>").Append(this.fieldName).Append("</fieldName>");
            buf.Append("<dateTime>").Append(this.signDate).Append("</dateTime>");
            buf.Append("<signId>").Append(this.sid).Append("</signId>");

            buf.Append("<mergeRange>").Append(this.mergeRange).Append("</mergeRange>");
            buf.Append("<imageContent>").Append(Convert.ToBase64String(this.seal.GetSealInfo().GetPictureInfo().GetPicData())).Append("</imageContent>");
            buf.Append("<signContent>").Append(this.mergeSignResult).Append("</signContent>");
            buf.Append("<isCloud>").Append(this.isCloud).Append("</isCloud>");
            buf.Append("</signature>");

            return buf.ToString();
        }

        /// <summary>
        /// 解析参校章后的信息
        /// </summary>
        public int LoadMergeByXML(XmlElement merge)
        {
            // Reverses GetMergeXMLString: each present element overwrites its field, width and
            // height go back into the seal picture, and imageContent replaces its picture data. On
            // success the algorithm switches to "SGD_SHA1_RSA", which enables the RSA branches of
            // CreateSignStamper and GetHashFromMergeInfo. Any parse error returns 9 and leaves the
            // algorithm as it was.
            try
            {
                String valueStr = XmlUtil.GetElementText(merge, "signCert");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    certB64 = valueStr;
                }


                XmlElement rectEle = XmlUtil.GetElement(merge, "rect");
                valueStr = XmlUtil.GetElementText(rectEle, "x");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    posX = Convert.ToSingle(valueStr);
                }

                valueStr = XmlUtil.GetElementText(rectEle, "y");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    posY = Convert.ToSingle(valueStr);
                }

                valueStr = XmlUtil.GetElementText(rectEle, "width");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    // Width and height are parsed as Int16, so text such as "40.5" throws and the
                    // method returns 9.
                    seal.GetSealInfo().GetPictureInfo().SetWidth(Convert.ToInt16(valueStr));
                }

                valueStr = XmlUtil.GetElementText(rectEle, "height");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    seal.GetSealInfo().GetPictureInfo().SetHeight(Convert.ToInt16(valueStr));
                }


                valueStr = XmlUtil.GetElementText(merge, "pageNo");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    posPage = valueStr;
                }

                valueStr = XmlUtil.GetElementText(merge, "fieldName");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    fieldName = valueStr;
                }

                valueStr = XmlUtil.GetElementText(merge, "dateTime");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    signDate = valueStr;
                }

                valueStr = XmlUtil.GetElementText(merge, "signId");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    sid = valueStr;
                }

                valueStr = XmlUtil.GetElementText(merge, "mergeRange");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    mergeRange = Convert.ToInt32(valueStr);
                }

                valueStr = XmlUtil.GetElementText(merge, "imageContent");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    seal.GetSealInfo().GetPictureInfo().SetPicData(Convert.FromBase64String(valueStr));
                }

                valueStr = XmlUtil.GetElementText(merge, "signContent");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    mergeSignResult = valueStr;
                }

                valueStr = XmlUtil.GetElementText(merge, "signType");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    signType = Convert.ToInt32(valueStr);
                }


                //isCloud
                valueStr = XmlUtil.GetElementText(merge, "isCloud");
                if (string.IsNullOrEmpty(valueStr) == false)
                {
                    isCloud = Convert.ToInt32(valueStr);
                }

                signatureAlgorithm = "SGD_SHA1_RSA";
            }
            catch (Exception e)
            {
                MyLog.WritLog(e.Message);
                return 9;
            }
            return 0;
        }
    }
}
