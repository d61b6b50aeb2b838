/*
 * Holds the three-field header of the seal structure, an IA5 identifier, an integer version and an
 * IA5 maker id, and moves it between DER, properties and a "header" XML element. GetInstance
 * parses a three-element SEQUENCE in the order ToAsn1Object writes it. LoadByXML reads the same
 * three values by element name, and ToXML/ToXMLString write them back under those names.
 */
using Org.BouncyCastle.Asn1;
using System;
using System.Xml;

namespace Zalriza.SESeal.asn1
{
    [Serializable]
    public class SESHeader : Asn1Encodable
    {
        /// <summary>
        /// Field order is the encoding order, indices 0, 1 and 2.
        /// </summary>
        private DerIA5String sesID;
        private DerInteger version;
        private DerIA5String makerid;
        /// <summary>
        /// 固定值："ses-header"
        /// </summary>
        public string SesID
        {
            get
            {
                if (sesID != null)
                {
                    return sesID.GetString();
                }
                return "";
            }
            set
            {
                sesID = new DerIA5String(value);
            }
        }
        /// <summary>
        /// 固定值：1
        /// </summary>
        public int Version
        {
            get
            {
                // An unset version reads as 1, while the string properties read as "".
                if (version != null) return version.Value.IntValue;
                return 1;
            }
            set
            {
                version = new DerInteger(value);
            }
        }
        /// <summary>
        /// 固定值：default
        /// </summary>
        public string Makerid
        {
            get
            {
                if (makerid != null)
                {
                    return makerid.GetString();
                }
                return "";
            }
            set
            {
                makerid = new DerIA5String(value);
            }
        }
        public SESHeader()
        {

        }
        public override Asn1Object ToAsn1Object()
        {
            // Elements are written in the order the sequence constructor reads them, so encoding
            // and GetInstance round-trip.
            return new DerSequence(sesID, version, makerid);
        }

        public static SESHeader GetInstance(Asn1TaggedObject obj, bool explicitly)
        {
            return GetInstance(Asn1Sequence.GetInstance(obj, explicitly));
        }
        public static SESHeader GetInstance(object obj)
        {
            if (obj is SESHeader)
                return (SESHeader)obj;
            // An existing instance is returned as is, null gives null, and anything else must
            // convert to an Asn1Sequence.
            if (obj == null)
                return null;
            return new SESHeader(Asn1Sequence.GetInstance(obj));
        }
        private SESHeader(Asn1Sequence seq)
        {

            // Exactly three elements are required, checked before any field is set.
            if (seq.Count != 3)
            {
                throw new System.ArgumentException("Bad sequence size: "
                   + seq.Count);
            }
            sesID = DerIA5String.GetInstance(seq[0]);
            version = DerInteger.GetInstance(seq[1]);
            makerid = DerIA5String.GetInstance(seq[2]);
        }
        public SESHeader(DerIA5String sesID, DerInteger version, DerIA5String makerid)
        {
            this.sesID = sesID;
            this.version = version;
            this.makerid = makerid;
        }
        public SESHeader(string sesID, int version, string makerid)
        {
            this.sesID = new DerIA5String(sesID);
            this.version = new DerInteger(version);
            this.makerid = new DerIA5String(makerid);
        }
        /// <summary>
        /// 从xml结构中获取信息
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public int LoadByXML(XmlElement root)
        {
            try
            {
                // Returns 2 when the header element or any of its three children is missing or
                // empty, 1 when a step throws, and 0 when all three are set. Fields set before a
                // missing later value keep their new values.
                XmlElement xmlHeader = Zalriza.Common.XmlUtil.GetElement(root, "header");
                if (xmlHeader == null)
                {
                    return 2;
                }
                string temp = Zalriza.Common.XmlUtil.GetElementText(xmlHeader, "sesID");
                if (string.IsNullOrEmpty(temp))
                {
                    return 2;
                }
                this.sesID = new DerIA5String(temp);
                temp = Zalriza.Common.XmlUtil.GetElementText(xmlHeader, "version");
                if (string.IsNullOrEmpty(temp))
                {
                    return 2;
                }
                // Convert.ToInt16 accepts only -32768 to 32767, so a version such as "70000"
                // throws and the method returns 1, while "1" becomes INTEGER 1.
                this.version = new DerInteger(Convert.ToInt16(temp));
                temp = Zalriza.Common.XmlUtil.GetElementText(xmlHeader, "makerid");
                if (string.IsNullOrEmpty(temp))
                {
                    return 2;
                }
                this.makerid = new DerIA5String(temp);
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog("SESHeader类中,函数LoadByXML异常:" + ex.Message);
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// 将对象转换为xml字符串
        /// 返回的xml格式如下:
        ///     <header>
        ///         <sesID>Fixed value:"ses-header"</sesID>
        ///         <version>Fixed value:1</version>
        ///         <makerid>Fixed value:"default"</makerid>
        ///     </header>
        /// </summary>
        /// <returns></returns>
        public string ToXMLString(XmlDocument xmlDoc)
        {
            XmlElement xmlEle = xmlDoc.CreateElement("header");
            XmlElement sesidEle = xmlDoc.CreateElement("sesID");
            // All three fields must be set, since no defaults are applied here as they are in the
            // properties.
            sesidEle.InnerText = this.sesID.GetString();
            xmlEle.AppendChild(sesidEle);
            XmlElement versionEle = xmlDoc.CreateElement("version");
            versionEle.InnerText = this.version.Value.IntValue.ToString();
            xmlEle.AppendChild(versionEle);
            XmlElement makeridEle = xmlDoc.CreateElement("makerid");
            makeridEle.InnerText = this.makerid.GetString();
            xmlEle.AppendChild(makeridEle);
            // The element is not attached to xmlDoc; its children are serialized and wrapped in
            // literal header tags.
            return "<header>" + xmlEle.InnerXml + "</header>";
        }
        /// <summary>
        /// 将对象转换为xml结点
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public XmlElement ToXML(XmlDocument xmlDoc)
        {
            // Returns the same element unattached, for the caller to append.
            XmlElement xmlEle = xmlDoc.CreateElement("header");
            XmlElement sesidEle = xmlDoc.CreateElement("sesID");
            sesidEle.InnerText = this.sesID.GetString();
            xmlEle.AppendChild(sesidEle);
            XmlElement versionEle = xmlDoc.CreateElement("version");
            versionEle.InnerText = this.version.Value.IntValue.ToString();
            xmlEle.AppendChild(versionEle);
            XmlElement makeridEle = xmlDoc.CreateElement("makerid");
            makeridEle.InnerText = this.makerid.GetString();
            xmlEle.AppendChild(makeridEle);
            return xmlEle;
        }
    }
}
