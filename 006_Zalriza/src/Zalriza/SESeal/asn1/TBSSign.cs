using System;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Zalriza.Common;

namespace Zalriza.SESeal.asn1
{
    /// <summary>
    /// 待签名的签章信息
    /// TBS_Sign ::= SEQUENCE {
    ///     version            INTEGER,
    ///     eseal              SESeal,
    ///     timeInfo           BIT STRING,   -- "yyyy-MM-dd HH:mm:ss"
    ///     dataHash           BIT STRING,
    ///     propertyInfo       IA5String,
    ///     cert               OCTET STRING,
    ///     signatureAlgorithm OBJECT IDENTIFIER
    /// }
    /// XML: &lt;toSign&gt;&lt;version/&gt;&lt;eseal/&gt;&lt;timeInfo/&gt;&lt;dataHash/&gt;(Base64)&lt;propertyInfo/&gt;&lt;cert/&gt;(Base64)&lt;signatureAlgorithm/&gt;&lt;/toSign&gt;
    /// </summary>
    [Serializable]
    public class TBSSign : Asn1Encodable
    {
        /// <summary>
        /// The declaration order here is also the encoding order in ToAsn1Object.
        /// </summary>
        private DerInteger version;
        private SESSeal eseal;
        private DerBitString timeInfo;
        private DerBitString dataHash;
        private DerIA5String propertyInfo;
        private DerOctetString cert;
        private DerObjectIdentifier signatureAlgorithm;

        public TBSSign()
        {
            // An empty SESSeal lets LoadByXML fill it in place. The other fields stay null until
            // loaded.
            this.eseal = new SESSeal();
        }
        public TBSSign(int version, SESSeal eseal, DateTime time, byte[] dataHash, string propertyInfo, byte[] cert, string signatureAlgorithm)
        {
            this.version = new DerInteger(version);
            this.eseal = eseal;
            // The time is kept as UTF-8 text in a BIT STRING with no time zone. ToXML and
            // LoadByXML read it back as the same text.
            this.timeInfo = new DerBitString(Encoding.UTF8.GetBytes(time.ToString("yyyy-MM-dd HH:mm:ss")));
            this.dataHash = new DerBitString(dataHash);
            this.propertyInfo = new DerIA5String(propertyInfo);
            this.cert = new DerOctetString(cert);
            this.signatureAlgorithm = new DerObjectIdentifier(signatureAlgorithm);
        }
        private TBSSign(Asn1Sequence seq)
        {
            // Exactly seven elements, in the order ToAsn1Object writes them; any other count
            // throws.
            if (seq.Count != 7)
            {
                throw new ArgumentException("Bad sequence size: " + seq.Count);
            }
            version = DerInteger.GetInstance(seq[0]);
            eseal = SESSeal.GetInstance(seq[1]);
            timeInfo = DerBitString.GetInstance(seq[2]);
            dataHash = DerBitString.GetInstance(seq[3]);
            propertyInfo = DerIA5String.GetInstance(seq[4]);
            cert = (DerOctetString)Asn1OctetString.GetInstance(seq[5]);
            signatureAlgorithm = DerObjectIdentifier.GetInstance(seq[6]);
        }
        public static TBSSign GetInstance(object obj)
        {
            if (obj is TBSSign)
                return (TBSSign)obj;
            if (obj == null)
                return null;
            return new TBSSign(Asn1Sequence.GetInstance(obj));
        }
        public override Asn1Object ToAsn1Object()
        {
            return new DerSequence(version, eseal, timeInfo, dataHash, propertyInfo, cert, signatureAlgorithm);
        }
        /// <summary>
        /// 从xml结构中获取信息：2 没有toSign结点，3 印章错误，1 异常
        /// （取toSign的直接子结点：印章signInfo中也有cert、signatureAlgorithm）
        /// </summary>
        public int LoadByXML(XmlElement root, XmlElement wmEle, int isBlock)
        {
            try
            {
                XmlElement node = XmlUtil.GetElement(root, "toSign");
                if (node == null)
                {
                    return 2;
                }
                // The indexer takes the first direct child of that name. A missing child gives
                // null, and the exception ends up as result 1.
                this.version = new DerInteger(Convert.ToInt32(node["version"].InnerText));
                // version is already replaced at this point. A positive seal result returns 3 and
                // leaves the later fields with their earlier values.
                if (this.eseal.LoadByXML(node, wmEle, isBlock) > 0)
                {
                    return 3;
                }
                this.timeInfo = new DerBitString(Encoding.UTF8.GetBytes(node["timeInfo"].InnerText));
                // dataHash and cert must be valid Base64, otherwise the load returns 1.
                this.dataHash = new DerBitString(Convert.FromBase64String(node["dataHash"].InnerText));
                this.propertyInfo = new DerIA5String(node["propertyInfo"].InnerText);
                this.cert = new DerOctetString(Convert.FromBase64String(node["cert"].InnerText));
                // This needs dotted OID text such as GMOid.sm2sign_with_sm3; anything else throws
                // and gives 1.
                this.signatureAlgorithm = new DerObjectIdentifier(node["signatureAlgorithm"].InnerText);
            }
            catch (Exception ex)
            {
                MyLog.WritLog("TBSSign类中,函数LoadByXML异常:" + ex.Message);
                return 1;
            }
            return 0;
        }
        public XmlElement ToXML(XmlDocument xmlDoc)
        {
            XmlElement xmlEle = xmlDoc.CreateElement("toSign");
            // All fields must be set; on an instance that was never loaded or constructed with
            // values this throws and is not caught here.
            AddText(xmlDoc, xmlEle, "version", version.Value.ToString());
            xmlEle.AppendChild(eseal.ToXML(xmlDoc));
            // Decoded with UTF-8, the same encoding used when storing, so the text round-trips.
            AddText(xmlDoc, xmlEle, "timeInfo", Encoding.UTF8.GetString(timeInfo.GetOctets()));
            AddText(xmlDoc, xmlEle, "dataHash", Convert.ToBase64String(dataHash.GetOctets()));
            AddText(xmlDoc, xmlEle, "propertyInfo", propertyInfo.GetString());
            AddText(xmlDoc, xmlEle, "cert", Convert.ToBase64String(cert.GetOctets()));
            AddText(xmlDoc, xmlEle, "signatureAlgorithm", signatureAlgorithm.Id);
            return xmlEle;
        }
        private static void AddText(XmlDocument xmlDoc, XmlElement parent, string name, string text)
        {
            XmlElement ele = xmlDoc.CreateElement(name);
            ele.InnerText = text;
            parent.AppendChild(ele);
        }
    }
}
