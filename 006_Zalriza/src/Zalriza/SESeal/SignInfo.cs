/*
 * Holds the parameters of one PDF signature seal: signature id, base64 certificate, dates,
 * algorithm name, placement, and an SESSeal object built from embedded seal XML. LoadSignedByXML
 * and LoadByXML(string) parse an XML string and stop with code 1 unless sid and certB64 are
 * present. They differ in where the seal XML comes from: a <seal> element or base64 <sealData>
 * text. LoadByXML(XmlElement) reads an already parsed element in which every tag is optional.
 * ToXMLString and ToSignXMLString write the fields back as a <Signature> element. Helpers decode
 * the certificate, derive seal rectangles from the seal picture size, and SHA-1 hash a stream.
 */
using Org.BouncyCastle.X509;
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using iTextSharp.text.pdf;
using System.Data;
using iTextSharp.text;

using Zalriza.Common;
using Zalriza.SESeal.asn1;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Zalriza.SESeal
{
    /// <summary>
    /// 签名信息
    /// </summary>
    public class SignInfo
    {
        /// <summary>
        /// Set through the SealType property or by the sealType tag in LoadByXML(XmlElement);
        /// neither XML builder writes it out.
        /// </summary>
        private int sealType;
        private int signType;
        private string certcn;
        private string certsn;
        private int pageno;
        private string sealName;
        /// <summary>
        /// Written out by ToXMLString and ToSignXMLString, but no loader assigns it: they only turn
        /// an algType of 2 into signatureAlgorithm.
        /// </summary>
        private int algType;
        private string xrefId;
        private string sid;                     // 签名唯一性标识
        private string certB64;                 // 签名证书
        /// <summary>
        /// Page number kept as text; GetPosPage converts it and falls back to 0.
        /// </summary>
        private string posPage;
        private float posX;                     // 签章左下角x坐标
        private float posY;                     // 签章左下角y坐标
        /// <summary>
        /// Written into the sealData tag by both XML builders. The loaders pass incoming sealData
        /// to the seal object and do not store it here.
        /// </summary>
        private string sealData;                // 网页签章时需要的原始印章数据

        /// <summary>
        /// Starts true, so a signature loaded from XML that has neither a verify nor a verifyStatus
        /// tag keeps reporting verified.
        /// </summary>
        private bool verifyStatus = true;

        private SESSeal seal;
        private string sealId;
        private string certId;
        private string hashB64;                 // 签名时的原文hash
        private string signName;                // 签名人姓名
        private string signDate;                // 签名日期
        private string signServerDate;          // 签名服务器的时间信息
        private string signedAttrB64;           // 签名值信息
        private string signResult;              // 签名结果
        /// <summary>
        /// Set to SGD_SM3_SM2 when algType is 2. In LoadByXML(XmlElement) an explicit
        /// signatureAlgorithm tag replaces that value, because it is read afterwards.
        /// </summary>
        private string signatureAlgorithm;

        private int signServerType = 0;         // 签名服务器类型，0--默认，1--cop
        private string fieldName;
        private long mergeRange;                // 签名签章区域
        private string mergeContent;            // 签名时的签名签章区域数据的base64字符串
        private string mergeHashB64;            // 签名时的签名签章区域原文的hash
        private string mergeSignResult;         // 签名结果

        private int qfSealCount;                // 骑缝章枚数
        private int qfPerSealNum;               // 每枚骑缝章的宽度比
        private int posType;                    // 签章定位类型: 1--页码定位，2--文档坐标定位，3--PDF坐标定位(左上角为坐标原点，单位为像素)
        /// <summary>
        /// Only the posType 3 branch of GetSealArea reads this. When it is positive, posY is taken
        /// as measured from the page top and is flipped into bottom-up PDF coordinates.
        /// </summary>
        private float curPageHeight;            // 当前PDF页的高度
        /// <summary>
        /// The loaders force any value other than 0 or 1 to 0, so the field stays a two-state flag.
        /// </summary>
        private int isCloud;                    // 是否云签名
        /// <summary>
        /// 签名验证状态
        /// </summary>
        public bool VerifyStatus
        {
            get { return this.verifyStatus; }
            set { this.verifyStatus = value; }
        }
        /// <summary>
        /// 签名服务器类型，0--默认，1--cop
        /// </summary>
        public int SignServerType
        {
            get { return this.signServerType; }
            set { this.signServerType = value; }
        }
        /// <summary>
        /// 设置 签章类型,0--普通印章签章，1--骑缝章签章,2--电子印章签章
        /// </summary>
        public int SealType
        {
            set { this.sealType = value; }
        }
        /// <summary>
        /// 签名类型 1--UKEY签章，11--服务器签名，12--在线服务器签名，13--in2012 ukey服务器签名，14--平台ukey服务器签名
        /// </summary>
        public int SignType
        {
            set { this.signType = value; }
        }
        /// <summary>
        /// 读取签名证书CN
        /// </summary>
        public string Certcn
        {
            get { return this.certcn; }
            set { this.certcn = value; }
        }
        /// <summary>
        /// 读取签名证书SN
        /// </summary>
        public string Certsn
        {
            get { return this.certsn; }
            set { this.certsn = value; }
        }
        /// <summary>
        /// 设置签章页码
        /// </summary>
        public int Pageno
        {
            get { return this.pageno; }
            set { this.pageno = value; }
        }
        /// <summary>
        /// 签章印章名称
        /// </summary>
        public string SealName
        {
            get { return this.sealName; }
            set { this.sealName = value; }
        }
        /// <summary>
        /// 算法类型
        /// </summary>
        public int AlgType
        {
            get { return this.algType; }
            set { this.algType = value; }
        }
        /// <summary>
        /// 设置 数据ID
        /// </summary>
        public string XrefId
        {
            get { return this.xrefId; }
            set { this.xrefId = value; }
        }
        /// <summary>
        /// 设置 签名唯一性标识
        /// </summary>
        public string Sid
        {
            get { return this.sid; }
            set { this.sid = value; }
        }
        /// <summary>
        /// 签名证书X509数据的base64编码格式
        /// </summary>
        public string CertB64
        {
            get { return this.certB64; }
            set { this.certB64 = value; }
        }
        /// <summary>
        /// 设置 签章所在页码
        /// </summary>
        public string PosPage
        {
            set { this.posPage = value; }
        }
        /// <summary>
        /// 设置 签章左下角x坐标
        /// </summary>
        public float PosX
        {
            set { this.posX = value; }
        }
        /// <summary>
        /// 设置 签章左下角y坐标
        /// </summary>
        public float PosY
        {
            set { this.posY = value; }
        }
        /// <summary>
        /// 获取ukey印章对象
        /// </summary>
        public SESSeal SESSeal
        {
            // Returns the same instance the loaders fill, so changes made through it show up in
            // ToXMLString.
            get { return this.seal; }
        }
        /// <summary>
        /// 当前印章的唯一性编号
        /// </summary>
        public string SealId
        {
            get { return this.sealId; }
        }
        /// <summary>
        /// 获取当前签章的 证书id
        /// </summary>
        public string CertId
        {
            get
            {
                return this.certId;
            }
        }
        /// <summary>
        /// 签名时的原文hash
        /// </summary>
        public string HashB64
        {
            get { return this.hashB64; }
            set { this.hashB64 = value; }
        }
        /// <summary>
        /// 签章名
        /// </summary>
        public string SignName
        {
            get { return this.signName; }
            set { this.signName = value; }
        }
        /// <summary>
        /// 签名日期 格式: yyyy-MM-dd HH:mm:ss
        /// </summary>
        public string SignDate
        {
            get { return this.signDate; }
            set { this.signDate = value; }
        }
        /// <summary>
        /// 签名服务器的时间信息
        /// </summary>
        public string SignServerDate
        {
            get { return this.signServerDate; }
            set { this.signServerDate = value; }
        }
        /// <summary>
        /// 签名签章区域原文的hash
        /// </summary>
        public string SignedAttrB64
        {
            get { return this.signedAttrB64; }
            set { this.signedAttrB64 = value; }
        }
        /// <summary>
        /// 签名结果
        /// </summary>
        public string SignResult
        {
            get { return this.signResult; }
            set { this.signResult = value; }
        }

        public string FieldName
        {
            get { return this.fieldName; }
        }
        /// <summary>
        /// 签章当前 文件范围
        /// </summary>
        public long MergeRange
        {
            get { return this.mergeRange; }
        }
        /// <summary>
        /// 第二次签名签章区域原文的hash
        /// </summary>
        public string MergeHashB64
        {
            get { return this.mergeHashB64; }
        }
        /// <summary>
        /// 第二次签名结果
        /// </summary>
        public string MergeSignResult
        {
            get { return this.mergeSignResult; }
            set { this.mergeSignResult = value; }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public SignInfo()
        {
            // The seal exists from construction, so the loaders and ToXMLString can call into it
            // without a null check; each load fills this same instance.
            seal = new SESSeal();
        }

        /// <summary>
        /// 根据前端返回的xml生成签名对象 <see cref="SignedPdf"/>将自动建立可视的签章信息
        /// </summary>
        /// <param name="xmlInfo">参考： <see cref="ToSignXMLString"/> </param>
        /// <returns> 0 - 成功,1 - 签名证书与印章证书不是同一张证书,2 - 加载签章XML数据出错,
        /// 3 - 未安装ukey驱动或未安装服务器密码设备密码设备驱动程序,4 - 签名认证失败,
        /// 5 - 登录验证失败,9 - 其他失败原因 </returns>
        public int LoadSignedByXML(string xmlInfo)
        {
            // 记录签名印章的参数信息
            try
            {
                // Malformed XML throws here and becomes code 9 in the catch below. Fields are
                // assigned one at a time, so an early return leaves the fields read so far already
                // changed on this object.
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xmlInfo);
                XmlElement documentElement = xmldoc.DocumentElement;
                
                string xText = XmlUtil.GetElementText(documentElement, "signType");
                if (!string.IsNullOrEmpty(xText))
                {
                    // Convert.ToInt32 throws on text such as "abc". That ends the whole load with
                    // code 9 rather than skipping the one field.
                    this.signType = Convert.ToInt32(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "signServerType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signServerType = Convert.ToInt32(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "verifyStatus");
                if (!string.IsNullOrEmpty(xText))
                {
                    // Convert.ToBoolean accepts "True" or "false" in any case, which matches the
                    // True/False that ToXMLString writes; text such as "1" throws and gives code
                    // 9.
                    this.verifyStatus = Convert.ToBoolean(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "algType");
                if (!string.IsNullOrEmpty(xText))
                {
                    // Only 2 changes anything. The algType field itself keeps its value, and other
                    // numbers leave signatureAlgorithm as it was.
                    int alg = Convert.ToInt32(xText);
                    if (alg == 2)
                    {
                        this.signatureAlgorithm = "SGD_SM3_SM2";
                    }
                }
                xText = XmlUtil.GetElementText(documentElement, "signDate");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signDate = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "signServerDate");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signServerDate = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "sid");
                // sid and certB64 are the only mandatory scalar tags here. If either is missing or
                // empty, the method returns 1 before placement or seal data are read.
                if (String.IsNullOrEmpty(xText))
                {
                    return 1;
                }
                this.sid = xText;
                xText = XmlUtil.GetElementText(documentElement, "certB64");
                if (String.IsNullOrEmpty(xText))
                {
                    return 1;
                }
                this.certB64 = xText;

                // Placement tags are optional. When absent, the fields keep their earlier values,
                // which for a new object are null and 0.
                xText = XmlUtil.GetElementText(documentElement, "posPage");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posPage = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "posType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posType = Convert.ToInt16(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posX");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posX = Convert.ToSingle(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posY");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posY = Convert.ToSingle(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posType = Convert.ToInt32(xText);
                }
                // isBlock defaults to 0 and is handed to the seal loader together with the
                // optional waterMark element, which may be null.
                int isBlock = 0;
                xText = XmlUtil.GetElementText(documentElement, "isBlock");
                if (!string.IsNullOrEmpty(xText))
                {
                    isBlock = Convert.ToInt32(xText);
                }
                
                #region 读取非云签名印章相关信息
                // The seal XML is the inner XML of a <seal> child. With no such element the result
                // is 2, and any positive result from the seal's own loader is also reported as 2.
                XmlElement sealElement = XmlUtil.GetElement(documentElement, "seal");
                if (sealElement == null)
                {
                    return 2;
                }
                XmlElement waterMarkElement = XmlUtil.GetElement(documentElement, "waterMark");
                if (seal.LoadByXML(sealElement.InnerXml, waterMarkElement, isBlock) > 0)
                {
                    return 2;
                }
                #endregion

                #region 读取云签名印章相关信息
                // isCloud is read only after the seal has loaded, so a seal failure returns before
                // it changes; when the tag is absent it keeps its previous value.
                xText = XmlUtil.GetElementText(documentElement, "isCloud");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.isCloud = Convert.ToInt32(xText);
                }
                if (this.isCloud != 1 && this.isCloud != 0)
                {
                    this.isCloud = 0;
                }


                #endregion
            }
            catch (Exception ex)
            {
                // Every exception inside the try, from malformed XML to unparsable numbers, is
                // logged by message only and mapped to 9.
                Zalriza.Common.MyLog.WritLog(ex.Message);
                return 9;
            }
            return 0;
        }

        /// <summary>
        /// 根据前端返回的xml生成签名对象 <see cref="SignedPdf"/>将自动建立可视的签章信息
        /// </summary>
        /// <param name="xmlInfo">参考： <see cref="ToSignXMLString"/> </param>
        /// <returns> 0 - 成功,1 - 签名证书与印章证书不是同一张证书,2 - 加载签章XML数据出错,
        /// 3 - 未安装ukey驱动或未安装服务器密码设备密码设备驱动程序,4 - 签名认证失败,
        /// 5 - 登录验证失败,9 - 其他失败原因 </returns>
        public int LoadByXML(string xmlInfo)
        {
            // 记录签名印章的参数信息
            string xmlStr = string.Empty;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // Fields are handled the same way as in LoadSignedByXML, including the mandatory
                // sid and certB64; only the source of the seal XML differs.
                xmldoc.LoadXml(xmlInfo);
                XmlElement documentElement = xmldoc.DocumentElement;

                string xText = XmlUtil.GetElementText(documentElement, "signType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signType = Convert.ToInt32(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "signServerType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signServerType = Convert.ToInt32(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "verifyStatus");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.verifyStatus = Convert.ToBoolean(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "algType");
                if (!string.IsNullOrEmpty(xText))
                {
                    int alg = Convert.ToInt32(xText);
                    if (alg == 2)
                    {
                        this.signatureAlgorithm = "SGD_SM3_SM2";
                    }
                }
                xText = XmlUtil.GetElementText(documentElement, "signDate");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signDate = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "signServerDate");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signServerDate = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "sid");
                if (String.IsNullOrEmpty(xText))
                {
                    return 1;
                }
                this.sid = xText;
                xText = XmlUtil.GetElementText(documentElement, "certB64");
                if (String.IsNullOrEmpty(xText))
                {
                    return 1;
                }
                this.certB64 = xText;

                xText = XmlUtil.GetElementText(documentElement, "posPage");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posPage = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "posType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posType = Convert.ToInt16(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posX");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posX = Convert.ToSingle(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posY");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posY = Convert.ToSingle(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posType = Convert.ToInt32(xText);
                }
                int isBlock = 0;
                xText = XmlUtil.GetElementText(documentElement, "isBlock");
                if (!string.IsNullOrEmpty(xText))
                {
                    isBlock = Convert.ToInt32(xText);
                }

                #region 读取非云签名印章相关信息
                // Here a missing sealData tag returns 1, not 2.
                xText = XmlUtil.GetElementText(documentElement, "sealData");
                if (String.IsNullOrEmpty(xText))
                {
                    return 1; // 加载签章XML数据出错
                }

                xmlStr = xText;
                // sealData is expected to be base64 of UTF-8 seal XML. If it is not valid base64,
                // the error is only logged and the raw text is used as the XML. Example: base64 of
                // "<x/>" decodes to "<x/>", while "<x/>" itself fails to decode and is passed on
                // unchanged.
                try
                {
                    byte[] sealDataByte = Convert.FromBase64String(xText);
                    xmlStr = System.Text.Encoding.UTF8.GetString(sealDataByte);
                }
                catch (Exception ex)
                {
                    Zalriza.Common.MyLog.WritLog(ex.Message);
                } // parse sealDataB64
                XmlElement waterMarkElement = XmlUtil.GetElement(documentElement, "waterMark");
                if (seal.LoadByXML(xmlStr, waterMarkElement, isBlock) > 0)
                {
                    return 2; // 作废签章的印章信息格式
                }
                #endregion

                #region 读取云签名印章相关信息
                xText = XmlUtil.GetElementText(documentElement, "isCloud");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.isCloud = Convert.ToInt32(xText);
                }
                if (this.isCloud != 1 && this.isCloud != 0)
                {
                    this.isCloud = 0;
                }


                #endregion
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog(ex.Message);
                return 9;
            }
            return 0;
        }

        /// <summary>
        /// Reads an already parsed element in which every tag is optional, so only fields that are
        /// present are overwritten; it returns only 0, 2 or 9, never 1. It also reads tags the
        /// string loaders ignore, such as xrefId, sealType, sealName, certcn, certsn and pageno.
        /// </summary>
        public int LoadByXML(XmlElement documentElement)
        {
            // 记录签名印章的参数信息
            string xmlStr = string.Empty;
            try
            {
                // 加载签章XML
                #region 读取签名的相关信息
                string xText = XmlUtil.GetElementText(documentElement, "xrefId");
                if (!String.IsNullOrEmpty(xText)) this.xrefId = xText;
                xText = XmlUtil.GetElementText(documentElement, "signType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signType = Convert.ToInt32(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "sealType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.sealType = Convert.ToInt32(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "sealName");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.sealName = xText;
                }
                // "1" gives true and any other non-empty text gives false. A verifyStatus tag,
                // read next, overrides this.
                xText = XmlUtil.GetElementText(documentElement, "verify");
                if (!string.IsNullOrEmpty(xText))
                {
                    if (xText == "1") this.verifyStatus = true;
                    else this.verifyStatus = false;
                }
                xText = XmlUtil.GetElementText(documentElement, "verifyStatus");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.verifyStatus = Convert.ToBoolean(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "certcn");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.certcn = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "certsn");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.certsn = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "pageno");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.pageno = Convert.ToInt32(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "signServerType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signServerType = Convert.ToInt32(xText);
                }

                xText = XmlUtil.GetElementText(documentElement, "algType");
                if (!string.IsNullOrEmpty(xText))
                {
                    int alg = Convert.ToInt32(xText);
                    if (alg == 2)
                    {
                        this.signatureAlgorithm = "SGD_SM3_SM2";
                    }
                }

                // Read after algType, so an explicit algorithm name replaces the SGD_SM3_SM2 set
                // from algType 2.
                string signAlgorithm = XmlUtil.GetElementText(documentElement, "signatureAlgorithm");
                if (!string.IsNullOrEmpty(signAlgorithm))
                {
                    this.signatureAlgorithm = signAlgorithm;
                }
                string signTempName = XmlUtil.GetElementText(documentElement, "name");
                if (!string.IsNullOrEmpty(signTempName))
                {
                    this.signName = signTempName;
                }
                // signId is a fallback. A non-empty sid tag read next replaces it, so signId A
                // together with sid B leaves sid = B.
                string signIdKey = XmlUtil.GetElementText(documentElement, "signId");
                if (!string.IsNullOrEmpty(signIdKey))
                {
                    this.sid = signIdKey;
                }
                xText = XmlUtil.GetElementText(documentElement, "sid");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.sid = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "certB64");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.certB64 = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "signDate");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signDate = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "signServerDate");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.signServerDate = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "posPage");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posPage = xText;
                }
                xText = XmlUtil.GetElementText(documentElement, "posType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posType = Convert.ToInt16(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posX");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posX = Convert.ToSingle(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posY");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posY = Convert.ToSingle(xText);
                }
                xText = XmlUtil.GetElementText(documentElement, "posType");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.posType = Convert.ToInt32(xText);
                }
                
                int isBlock = 0;
                xText = XmlUtil.GetElementText(documentElement, "isBlock");
                if (!string.IsNullOrEmpty(xText))
                {
                    isBlock = Convert.ToInt32(xText);
                }
                #endregion

                #region 读取非云签名印章相关信息
                // Without sealData the seal object is left as it was and the load still succeeds;
                // when present, it is decoded as in LoadByXML(string).
                xText = XmlUtil.GetElementText(documentElement, "sealData");
                if (!string.IsNullOrEmpty(xText))
                {
                    xmlStr = xText;
                    try
                    {
                        byte[] sealDataByte = Convert.FromBase64String(xText);
                        xmlStr = System.Text.Encoding.UTF8.GetString(sealDataByte);
                    }
                    catch (Exception ex)
                    {
                        Zalriza.Common.MyLog.WritLog(ex.Message);
                    } // parse sealDataB64
                    XmlElement waterMarkElement = XmlUtil.GetElement(documentElement, "waterMark");
                    if (seal.LoadByXML(xmlStr, waterMarkElement, isBlock) > 0)
                    {
                        return 2; // 作废签章的印章信息格式
                    }
                }
                #endregion

                #region 读取云签名印章相关信息
                xText = XmlUtil.GetElementText(documentElement, "isCloud");
                if (!string.IsNullOrEmpty(xText))
                {
                    this.isCloud = Convert.ToInt32(xText);
                }
                if (this.isCloud != 1 && this.isCloud != 0)
                {
                    this.isCloud = 0;
                }


                #endregion
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog(ex.Message);
                return 9;
            }
            return 0;
        }

        /// <summary>
        ///  从签名证书数据中读取X509对象
        /// </summary>
        /// <returns>X509对象</returns>
        public X509Certificate GetSignCertX509()
        {
            // Returns null for a missing certificate or one that fails to decode or parse.
            if (this.certB64 == null || this.certB64.Equals(""))
            {
                return null;
            }

            X509Certificate cert = null;
            // Invalid base64 throws FormatException inside this try and so also leads to null.
            try
            {
                // 从证书文件中读取证书
                Byte[] certData = Convert.FromBase64String(this.certB64);

                // The .NET certificate class loads the bytes, and its RawData (the DER encoding)
                // is re-read by the BouncyCastle parser. That object exposes SubjectDN and a
                // BigInteger serial, which GetCertCN and ToXMLString use.
                X509Certificate2 xcert2 = new X509Certificate2(certData);
                if (xcert2 == null)
                {
                    return null;
                }
                X509CertificateParser certParser = new X509CertificateParser();
                cert = certParser.ReadCertificate(xcert2.RawData);
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog(ex.Message);
                return null;
            }

            return cert;
        }

        /// <summary>
        /// 根据签章数据计算出签章区域值
        /// </summary>
        /// <returns> 签章区域的iTextSharp.text.Rectangle </returns>
        private Rectangle GetSealArea()
        {
            // Width and height come from the seal picture and are mixed directly with posX and
            // posY. Each rectangle is built as (llx, lly, urx, ury).
            float width  = seal.GetSealInfo().GetPictureInfo().GetWidth();
            float height = seal.GetSealInfo().GetPictureInfo().GetHeight();

            Rectangle rect;
            // posType 2 treats (posX, posY) as the top-left corner. posX 100, posY 500 and a 40 by
            // 40 picture give (100, 460)-(140, 500).
            if(this.posType == 2) {
                rect = new Rectangle(this.posX, this.posY - height,
                        this.posX + width, this.posY);
            }
            else if (this.posType == 3)
            {
                // With a known page height, posY counts down from the top and is flipped. Height
                // 842, posY 100 and picture height 40 give a centre y of 742, with the y bounds
                // passed as 762 then 722.
                if (this.curPageHeight > 0) {
                    rect = new Rectangle(this.posX - width / 2.0F, this.curPageHeight - this.posY + height / 2.0F,
                            this.posX + width / 2.0F, this.curPageHeight - this.posY - height / 2.0F);
                }
                else
                    rect = new Rectangle(this.posX - width / 2.0F, this.posY - height / 2.0F, this.posX + width / 2.0F, this.posY + height / 2.0F);
            }
            else {
                // Any other posType, including 1, centres the picture on (posX, posY). posX 100,
                // posY 500 and a 40 by 40 picture give (80, 480)-(120, 520).
                rect = new Rectangle(this.posX - width / 2.0F, this.posY - height / 2.0F,
                        this.posX + width / 2.0F, this.posY + height / 2.0F);
            }
            return rect;
        }

        /// <summary>
        /// 根据签章数据计算出骑缝章签章区域值
        /// </summary>
        /// <param name="reader"> <see cref="PdfReader"/> </param>
        /// <param name="pageNum"> 当前页 </param>
        /// <param name="sealNum"> 骑缝章当前枚数 </param>
        /// <returns> 当前骑缝章签章区域的iTextSharp.text.Rectangle </returns>
        private Rectangle GetSealArea(PdfReader reader, int pageNum, int sealNum)
        {
            // The seal width is rounded up and split into sealNum slices, one per page: width 40.3
            // with sealNum 4 gives 41 / 4 = 10.25. This is float division, so a sealNum of 0
            // yields an infinite width rather than an exception. The height is rounded up but not
            // divided.
            float x = (float)((int)Math.Ceiling(this.seal.GetSealInfo().GetPictureInfo().GetWidth())) / (float)sealNum;
            float y = (int)Math.Ceiling(this.seal.GetSealInfo().GetPictureInfo().GetHeight());

            Rectangle rect = reader.GetCropBox(pageNum);
            Rectangle retRect;
            // Only a rotation congruent to 90 modulo 360 takes this branch. It lays the slice
            // along the top of the crop box, with posY as its horizontal centre; rotations 0, 180
            // and 270 use the side edges instead.
            if ((reader.GetPageRotation(pageNum) - 90) % 360 == 0)
            {
                retRect = new Rectangle(this.posY - y / 2.0F, rect.Top - x,
                        this.posY + y / 2.0F, rect.Top);
            }
            else
            {
                // posX only selects the side here: exactly 0 puts the slice against the crop box's
                // left edge, and any other value against the right edge. In both cases the slice
                // is centred vertically on posY.
                if (this.posX == 0)
                {
                    retRect = new Rectangle(rect.Left, this.posY - y / 2.0F,
                           rect.Left + x, this.posY + y / 2.0F);
                }
                else
                {
                    retRect = new Rectangle(rect.Right - x, this.posY - y / 2.0F,
                           rect.Right, this.posY + y / 2.0F);
                }
            }
            return retRect;
        }
        private int GetPosPage()
        {
            // A null posPage converts to 0 without an error. Non-numeric or empty text is logged
            // and also gives 0, so 0 means no usable page.
            int pageNo = 0;
            try
            {
                pageNo = Convert.ToInt32(this.posPage);
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog(ex.Message);
            }
            return pageNo;
        }

        /// <summary>
        /// 从签名证书的subject中获取CN名称
        /// </summary>
        /// <param name="cert"> 从签名证书的subject中获取CN名称 </param>
        /// <returns> 用户名称 </returns>
        public string GetCertCN(X509Certificate cert)
        {
            // The name is the text after the first CN= up to the first comma that follows it. For
            // "CN=Test,O=Org" the comma at index 7 gives Substring(3, 4) = "Test". With no comma
            // the rest of the string is returned, with no CN= the result is empty, and a null cert
            // throws.
            string prinName = cert.SubjectDN.ToString();
            int ind = prinName.IndexOf("CN=");
            if (ind == -1) return "";
            prinName = prinName.Substring(ind);
            string name;
            if (prinName.IndexOf(",") > 0)
            {
                name = prinName.Substring(prinName.IndexOf("CN=") + 3, prinName.IndexOf(",") - 3);
            }
            else
            {
                name = prinName.Substring(prinName.IndexOf("CN=") + 3);
            }
            return name;
        }

        /// <summary>
        /// 返回签名信息的XML格式
        /// </summary>
        /// <returns> 签名信息的XML格式 </returns>
        public string ToXMLString()
        {
            // certSN and certCN are left empty when certB64 is empty or unreadable.
            X509Certificate cert = this.GetSignCertX509();
            // Values are appended as they are, without XML escaping. The bool prints as True or
            // False and the serial is written in base 16.
            StringBuilder XMLStr = new StringBuilder();
            XMLStr.Append("<Signature>");

            XMLStr.Append("<verifyStatus>").Append(this.verifyStatus)
                    .Append("</verifyStatus>");
            XMLStr.Append("<signType>").Append(this.signType).Append("</signType>");
            XMLStr.Append("<signServerType>").Append(this.signServerType)
                    .Append("</signServerType>");
            XMLStr.Append("<algType>").Append(this.algType).Append("</algType>");
            XMLStr.Append("<isCloud>").Append(this.isCloud).Append("</isCloud>");
            XMLStr.Append("<sid>").Append(this.sid).Append("</sid>");
            // The seal's own XML goes inside <seal>, which is the element LoadSignedByXML reads
            // back as inner XML.
            XMLStr.Append("<seal>").Append(this.seal.ToXMLString())
                    .Append("</seal>");
            XMLStr.Append("<sealData>").Append(this.sealData).Append("</sealData>");
            XMLStr.Append("<signDate>").Append(this.signDate).Append("</signDate>");
            XMLStr.Append("<signServerDate>").Append(this.signServerDate)
                    .Append("</signServerDate>");
            XMLStr.Append("<posPage>").Append(this.posPage).Append("</posPage>");
            XMLStr.Append("<posType>").Append(this.posType).Append("</posType>");
            XMLStr.Append("<posX>").Append(this.posX).Append("</posX>");
            XMLStr.Append("<posY>").Append(this.posY).Append("</posY>");
            XMLStr.Append("<hash>").Append(this.hashB64).Append("</hash>");
            XMLStr.Append("<certSN>").Append(cert?.SerialNumber.ToString(16))
                    .Append("</certSN>");
            XMLStr.Append("<certCN>").Append(cert == null ? "" : this.GetCertCN(cert)).Append("</certCN>");
            XMLStr.Append("<certB64>").Append(this.certB64).Append("</certB64>");
            XMLStr.Append("<signatureAlgorithm>").Append(this.signatureAlgorithm)
                    .Append("</signatureAlgorithm>");
            XMLStr.Append("<signResult>").Append(this.signResult).Append("</signResult>");

            XMLStr.Append("</Signature>");
            return XMLStr.ToString();
        }

        /// <summary>
        /// 返回签名信息的XML格式
        /// </summary>
        /// <returns> 签名信息的XML格式 </returns>
        public string ToSignXMLString()
        {
            // A reduced form with no seal XML, certificate serial or name, algorithm name or
            // result. Its sid, certB64 and sealData tags are the ones LoadByXML(string) requires.
            StringBuilder XMLStr = new StringBuilder();
            XMLStr.Append("<Signature>");
            XMLStr.Append("<verifyStatus>").Append(this.verifyStatus)
                    .Append("</verifyStatus>");
            XMLStr.Append("<signType>").Append(this.signType).Append("</signType>");
            XMLStr.Append("<signServerType>").Append(this.signServerType)
                    .Append("</signServerType>");
            XMLStr.Append("<algType>").Append(this.algType).Append("</algType>");
            XMLStr.Append("<signDate>").Append(this.signDate).Append("</signDate>");
            XMLStr.Append("<signServerDate>").Append(this.signServerDate)
                    .Append("</signServerDate>");
            XMLStr.Append("<sid>").Append(this.sid).Append("</sid>");
            XMLStr.Append("<posPage>").Append(this.posPage).Append("</posPage>");
            XMLStr.Append("<posType>").Append(this.posType).Append("</posType>");
            XMLStr.Append("<posX>").Append(this.posX).Append("</posX>");
            XMLStr.Append("<posY>").Append(this.posY).Append("</posY>");
            XMLStr.Append("<hash>").Append(this.hashB64).Append("</hash>");
            XMLStr.Append("<certB64>").Append(this.certB64).Append("</certB64>");
            XMLStr.Append("<sealData>").Append(this.sealData).Append("</sealData>");
            XMLStr.Append("</Signature>");
            return XMLStr.ToString();
        }

        /// <summary>
        /// 使用SHA1计算文件的hash值
        /// </summary>
        /// <param name="stream"> 输入文件的stream </param>
        /// <returns> 文件hash值 </returns>
        public byte[] ComputeHashSHA1(Stream stream)
        {
            // The stream must support Length and Position, because the end-of-data test compares
            // them.
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            byte[] buf = new byte[4096];
            int rd;
            do
            {
                rd = stream.Read(buf, 0, 4096);
                // A full 4096-byte read is hashed as an intermediate block. A read that leaves
                // Position at Length finishes the hash, even with 0 bytes after an exact multiple.
                // Example: a 5000-byte stream gives one 4096 block, then 904 bytes as the final
                // block.
                if (rd == 4096)
                {
                    sha1.TransformBlock(buf, 0, rd, buf, 0);
                }
                else if (stream.Length == stream.Position)
                {
                    sha1.TransformFinalBlock(buf, 0, rd);
                    break;
                }
                else if (rd > 0)
                {
                    // A short read before the end is copied into an exact-size buffer and hashed
                    // as an intermediate block, and then reading continues.
                    Byte[] buf2 = new byte[rd];
                    System.Buffer.BlockCopy(buf, 0, buf2, 0, rd);
                    sha1.TransformBlock(buf2, 0, rd, buf2, 0);
                }
            } while (rd > 0);

            // Hash is available only after TransformFinalBlock has run in the loop.
            return sha1.Hash;
        }
    }
}
