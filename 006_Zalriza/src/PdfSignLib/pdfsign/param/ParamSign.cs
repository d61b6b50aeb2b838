/*
 * Parses the whole signing request, given as an XML string, into one object that bundles the sign
 * options with a ParamFile, a ParamCert and a ParamSeal. LoadByXML reads the top-level options
 * first, because the sign type must be known before the file element is parsed. It then loads
 * file, cert and seal in that order and returns the first failure as a 51xx code that ErrorMsg can
 * turn into text. For server type 3 it also writes two URLs into static fields of ESealOper, which
 * affects every later use of that class.
 */
using System;
using System.IO;
using Zalriza.Common;
using System.Xml;

namespace PdfSignLib.pdfsign.param
{
    /// <summary>
    /// 签名类，参数元素。用于存储签名的属性和数据
    /// </summary>
    public class ParamSign
    {
        private int signServerType = 0;
        /// <summary>
        /// Defaults to 1 in the constructor and is passed to ParamFile.LoadByXML to choose which
        /// placement elements it requires.
        /// </summary>
        private int signType;   //签章类型,1:只签章，2：签名定位盖章,3: 同时签名和签章， 4：关键字签章
        private string skfDllFile="";
        private bool isNetSign = false; ///是否属于网上申报类签章
        private ParamFile file;
        private ParamCert cert;
        /// <summary>
        /// Null until LoadByXML reaches the seal step; once that step runs, a default ParamSeal
        /// exists even when the XML has no seal element.
        /// </summary>
        private ParamSeal seal;
        private string sId;   //硬盘签名，本机的SID
        private string signedAttrB64; // 硬盘签名用signedAttr
        private string signDate;

        public int SignServerType
        {
            get { return this.signServerType; }
        }

        public string SkfDllFile
        {
            get { return this.skfDllFile; }
        }

        public string SId
        {
            get { return this.sId; }
            set { this.sId = value; }
        }

        public string SignedAttrB64
        {
            get { return this.signedAttrB64; }
        }

        public string SignDate
        {
            get { return this.signDate; }
        }
        /// <summary>
        /// 签章类型,1:只签章，2：签字定位盖章,3: 同时签字和签章， 4：关键字签章
        /// </summary>
        public int SignType
        {
            get { return this.signType; }
        }
        public bool IsNetSign
        {
            get { return this.isNetSign; }
            set { this.isNetSign = value; }
        }
        public ParamCert Cert
        {
            get { return this.cert; }
        }
        public ParamFile File
        {
            get { return this.file; }
        }
        public ParamSeal Seal
        {
            get { return this.seal; }
        }

        /// <summary>
        /// file and cert exist from construction, so a second LoadByXML call reuses them, and
        /// fields the new XML omits keep their earlier values.
        /// </summary>
        public ParamSign()
        {
            this.signType = 1;
            this.file = new ParamFile();
            this.cert = new ParamCert();
        }

        /// <summary>
        /// Returns 0 on success and 5100 for a null or empty string. It returns 5101 for XML that
        /// does not parse or for any exception during conversion, and 5102 or 5103 when the file or
        /// cert element is missing or its loader reports failure. It returns 5104 when the seal
        /// loader fails. Example: well-formed XML without a file element returns 5102 before cert
        /// or seal is looked at.
        /// </summary>
        public int LoadByXML(string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString))
            {
                return 5100;
            }
            XmlDocument xd = new XmlDocument();
            
            try
            {
                xd.LoadXml(xmlString);
                XmlElement root = xd.DocumentElement;
                string sTemp = XmlUtil.GetElementText(root, "signType");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.signType = Convert.ToInt32(sTemp);
                }

                sTemp = XmlUtil.GetElementText(root, "signServerType");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.signServerType = Convert.ToInt32(sTemp);
                }
                sTemp = XmlUtil.GetElementText(root, "skfDllFile");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.skfDllFile = sTemp;
                }
                // Type 3 copies the verify and timestamp URLs into static fields, so they persist
                // for all later requests in the process until overwritten.
                if (this.signServerType == 3)
                {
                    sTemp = XmlUtil.GetElementText(root, "Ga3VerifyUrl");
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        Zalriza.Ga3ESeal.ESealOper.VERIFY_URL = sTemp;
                        MyLog.WritLog(Zalriza.Ga3ESeal.ESealOper.VERIFY_URL);
                    }
                    sTemp = XmlUtil.GetElementText(root, "Ga3TimeStampUrl");
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        Zalriza.Ga3ESeal.ESealOper.TIMESTAMP_URL = sTemp;
                        MyLog.WritLog(Zalriza.Ga3ESeal.ESealOper.TIMESTAMP_URL);
                    }
                }
                sTemp = XmlUtil.GetElementText(root, "isNetSign");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    // Convert.ToBoolean accepts only true or false text, ignoring case; a value
                    // such as 1 throws and the method returns 5101.
                    this.isNetSign =  Convert.ToBoolean(sTemp);
                }
                sTemp = XmlUtil.GetElementText(root, "signedAttrB64");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.signedAttrB64 = sTemp;
                }
                sTemp = XmlUtil.GetElementText(root, "signDate");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.signDate = sTemp;
                }
                sTemp = XmlUtil.GetElementText(root, "sId");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.sId = sTemp;
                }
                XmlElement parent = XmlUtil.GetElement(root, "file");
                if (parent == null)
                {
                    return 5102;
                }
                if (this.file.LoadByXML(parent,this.signType) > 0)
                {
                    return 5102;
                }

                parent = XmlUtil.GetElement(root, "cert");
                if (parent == null)
                {
                    return 5103;
                }
                if (this.cert.LoadByXML(parent) > 0)
                {
                    return 5103;
                }

                // The seal element is optional; an existing seal object is reused, so its earlier
                // values remain for elements the new XML omits.
                parent = XmlUtil.GetElement(root, "seal");
                if (parent != null)
                {
                    if (this.seal == null)
                    {
                        this.seal = new ParamSeal();
                    }
                    if (this.seal.LoadByXML(parent) > 0)
                    {
                        return 5104;
                    }
                }
                else
                    this.seal = new ParamSeal();
                
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and callers receive the single code 5101
                // whichever element failed.
                MyLog.WritLog("paramSign中，解析xml:" + e.Message);
                return 5101;
            }

            return 0;
        }

    }
}
