/*
 * Pairs a seal-info object with a sign-info object, encoding them as a two-element SEQUENCE and
 * loading or writing them as XML. The LoadByXML and LoadByBase64XML overloads parse the input,
 * pass an element to esealInfo first and signInfo second, and map failures to their own codes. The
 * codes are 2 for a missing eseal element, 3 for seal info, 4 for sign info, 9 for an exception
 * and 0 for success. The parameterless constructor creates both parts so the loaders can call into
 * them at once. seSealData keeps the text a string load succeeded with, while GetSESealData builds
 * fresh XML from the parts.
 */
using System;
using Org.BouncyCastle.Asn1;
using System.Xml;

namespace Zalriza.SESeal.asn1
{
    /// <summary>
    /// 印章信息
    /// SESeal  ::=  SEQUENCE {
    ///     esealInfo ESeal,
    ///     signInfo  SignInfo
    /// }
    /// </summary>
    [Serializable]
    public class SESSeal : Asn1Encodable
    {
        /// <summary>
        /// These are public fields, so callers can replace either part directly without the
        /// setters.
        /// </summary>
        public SESSealInfo esealInfo;
        public SESSignInfo signInfo;
        /// <summary>
        /// Set only after both parts load from a string; left unchanged on any failure.
        /// </summary>
        public string seSealData;
        /// <summary>
        /// 获取ESeal
        /// </summary>
        /// <returns></returns>
        public SESSealInfo GetSealInfo()
        {
            return this.esealInfo;
        }
        /// <summary>
        /// 设置ESeal
        /// </summary>
        /// <param name="sealInfo"></param>
        public void SetSealInfo(SESSealInfo sealInfo)
        {
            esealInfo = sealInfo;
        }
        /// <summary>
        /// 获取SignInfo
        /// </summary>
        /// <returns></returns>
        public SESSignInfo GetSignInfo()
        {
            return this.signInfo;
        }
        /// <summary>
        /// 设置signInfo
        /// </summary>
        /// <param name="signInfo"></param>
        public void SetSignInfo(SESSignInfo signInfo)
        {
            this.signInfo = signInfo;
        }
        /// <summary>
        /// 获取SES签章数据
        /// </summary>
        /// <returns></returns>
        public string GetSESealData()
        {
            // Rebuilt from the current parts on each call, so it can differ from seSealData once a
            // part changes.
            return ToXMLString();
        }

        public override Asn1Object ToAsn1Object()
        {
            // Writes esealInfo first and signInfo second, matching the order the sequence
            // constructor reads.
            return new DerSequence(esealInfo, signInfo);
        }

        public static SESSeal GetInstance(Asn1TaggedObject obj, bool explicitly)
        {
            return GetInstance(Asn1Sequence.GetInstance(obj, explicitly));
        }

        public SESSeal()
        {
            this.esealInfo = new SESSealInfo();
            this.signInfo = new SESSignInfo();
        }

        public static SESSeal GetInstance(Object obj)
        {
            if (obj is SESSeal)
                return (SESSeal)obj;
            if (obj == null)
                return null;
            // An existing instance is returned as is, null gives null, and anything else must
            // convert to an Asn1Sequence.
            return new SESSeal(Asn1Sequence.GetInstance(obj));
        }
        private SESSeal(Asn1Sequence seq)
        {

            // Exactly two elements are required.
            if (seq.Count != 2)
            {
                throw new System.ArgumentException("Bad sequence size: "
                   + seq.Count);
            }
            esealInfo = SESSealInfo.GetInstance(seq[0]);
            signInfo = SESSignInfo.GetInstance(seq[1]);
        }
        public SESSeal(SESSealInfo esealInfo, SESSignInfo signInfo)
        {
            this.esealInfo = esealInfo;
            this.signInfo = signInfo;
        }
        /// <summary>
        /// 读取XML数据
        /// </summary>
        /// <param name="sealData">XML数据</param>
        /// <returns></returns>
        public int LoadByXML(string sealData, XmlElement wmEle)
        {
            // Forwards with isBlock set to 0, and wmEle passes through unchanged to the seal-info
            // loader.
            return LoadByXML(sealData, wmEle, 0);
        }
        /// <summary>
        /// 读取XML数据
        /// </summary>
        /// <param name="sealDataBase64">Base64编码的XML数据</param>
        /// <returns></returns>
        public int LoadByBase64XML(string sealDataBase64, XmlElement wmEle, int isBlock)
        {
            try
            {
                // The input is Base64 of UTF-8 XML; bad Base64 or bad XML throws, and the method
                // returns 9.
                byte[] bytes = Convert.FromBase64String(sealDataBase64);
                //解析XML文档
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(System.Text.Encoding.UTF8.GetString(bytes));

                //个性化签章
                XmlElement documentElement = xmlDoc.DocumentElement;
                // Seal info loads before sign info: a seal-info failure returns 3 with signInfo
                // untouched, but a sign-info failure returns 4 after esealInfo has already
                // changed.
                if (esealInfo.LoadByXML(documentElement, wmEle, isBlock) > 0)
                {
                    return 3;
                }
                if (signInfo.LoadByXML(documentElement) > 0)
                {
                    return 4;
                }
                // The Base64 text is kept, not the decoded XML.
                this.seSealData = sealDataBase64;
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog("SESSeal类中,函数LoadByXML异常:" + ex.Message);
                return 9;
            }
            return 0;
        }

        /// <summary>
        /// 读取XML数据
        /// </summary>
        /// <param name="sealData">XML数据</param>
        /// <returns></returns>
        public int LoadByXML(string sealData, XmlElement wmEle, int isBlock)
        {
            try
            {
                //解析XML文档
                XmlDocument xmlDoc = new XmlDocument();
                // Follows the same flow as the Base64 loader, on raw XML text that is kept as is.
                xmlDoc.LoadXml(sealData);

                //个性化签章
                XmlElement documentElement = xmlDoc.DocumentElement;
                if (esealInfo.LoadByXML(documentElement, wmEle, isBlock) > 0)
                {
                    return 3;
                }
                if (signInfo.LoadByXML(documentElement) > 0)
                {
                    return 4;
                }
                this.seSealData = sealData;
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog("SESSeal类中,函数LoadByXML异常:" + ex.Message);
                return 9;
            }
            return 0;
        }
        /// <summary>
        /// 读取XML数据
        /// </summary>
        /// <param name="documentElement">XML数据</param>
        /// <returns></returns>
        public int LoadByXML(XmlElement documentElement, XmlElement wmEle, int isBlock)
        {
            try
            {
                //个性化签章
                XmlElement ele = Zalriza.Common.XmlUtil.GetElement(documentElement, "eseal");
                // Unlike the string loaders, which pass the document element straight to the
                // parts, this one first looks for an "eseal" child and passes that. seSealData is
                // not updated here.
                if (ele == null)
                {
                    return 2;
                }
                if (esealInfo.LoadByXML(ele, wmEle, isBlock) > 0)
                {
                    return 3;
                }
                if (signInfo.LoadByXML(ele) > 0)
                {
                    return 4;
                }
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog("SESSeal类中,函数LoadByXML异常:" + ex.Message);
                return 9;
            }
            return 0;
        }
        /// <summary>
        /// 加载旧版XML格式的印章文件
        /// </summary>
        /// <param name="xmlData"></param>
        /// <returns></returns>
        public int LoadByOldSESealXML(string xmlData)
        {
            try
            {
                //解析XML文档
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlData);
                if (esealInfo == null)
                    esealInfo = new SESSealInfo();
                if (signInfo == null)
                    signInfo = new SESSignInfo();
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog("SESSeal类中,函数LoadByXML异常:" + ex.Message);
                return 9;
            }
            return 0;
        }

        /// <summary>
        /// 将对象转换为旧版XML结构的数据
        /// </summary>
        /// <returns></returns>
        public string ToOldSESealXMLString()
        {
            return "";
        }

        /// <summary>
        /// 将对象转换为xml结构
        /// </summary>
        /// <returns></returns>
        public XmlElement ToXML()
        {
            //属性结点
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("SESeal");

            // The root is created by a document local to this call and is not appended to it.
            root.AppendChild(esealInfo.ToXML(xmlDoc));
            root.AppendChild(signInfo.ToXML(xmlDoc));

            return root;
        }
        /// <summary>
        /// 将对象转换为xml结构
        /// </summary>
        /// <returns></returns>
        public XmlElement ToXML(XmlDocument xmlDoc)
        {
            //属性结点
            XmlElement root = xmlDoc.CreateElement("eseal");

            // The root is named "eseal", the child name that the element-based LoadByXML looks
            // for, so appending it under a parent element lets that loader find it.
            root.AppendChild(esealInfo.ToXML(xmlDoc));
            root.AppendChild(signInfo.ToXML(xmlDoc));

            return root;
        }
        /// <summary>
        /// 将对象转换为xml结构的数据
        /// </summary>
        /// <returns></returns>
        public string ToXMLString()
        {
            //属性结点            
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("SESeal");
            root.AppendChild(esealInfo.ToXML(xmlDoc));
            root.AppendChild(signInfo.ToXML(xmlDoc));
            xmlDoc.AppendChild(root);
            // The SESeal tags are added as literal text around the root's InnerXml.
            return "<SESeal>" + root.InnerXml + "</SESeal>";
        }
    }
}
