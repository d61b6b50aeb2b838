/*
 * Holds a seal's property record as BouncyCastle ASN.1 objects and converts it between DER, plain
 * .NET values and XML. The record has a type number, a name, a list of user certificates and three
 * UTC times. Each field holds the ASN.1 object itself: the properties and constructors wrap values
 * on the way in and unwrap them on the way out, and GetInstance parses a six-element SEQUENCE in
 * fixed order. LoadByXML fills the fields from an XML element, and ToXML/ToXMLString write them
 * back under the element names LoadByXML looks for first. The properties give defaults for unset
 * fields, but the Get methods and the XML writers read the fields directly and need them set.
 */
using Org.BouncyCastle.Asn1;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Zalriza.SESeal.asn1
{
    /// <summary>
    /// 印章属性信息
    /// </summary>
    [Serializable]
    public class SESESPropertyInfo : Asn1Encodable
    {
        /// <summary>
        /// Field order matches the encoding order in ToAsn1Object and the index order, 0 through 5,
        /// that the sequence constructor reads.
        /// </summary>
        private DerInteger type;
        private DerUtf8String name;
        /// <summary>
        /// SEQUENCE of OCTET STRINGs, each holding one certificate's bytes; the readers below cast
        /// every element to DerOctetString, so an element of any other kind throws.
        /// </summary>
        private Asn1Sequence certList;
        /// <summary>
        /// All three times are UTCTime, which stores only two year digits; ToAdjustedDateTime puts
        /// the century back when they are read.
        /// </summary>
        private Asn1UtcTime createDate;
        private Asn1UtcTime validStart;
        private Asn1UtcTime validEnd;

        /// <summary>
        /// 印章类型
        /// </summary>
        public int Type
        {
            get
            {
                // An unset type reads as 0 instead of throwing; IntValue keeps only the low 32
                // bits of a larger value.
                if (type != null)
                {
                    return type.Value.IntValue;
                }
                return 0;
            }
            set
            {
                type = new DerInteger(value);
            }
        }
        /// <summary>
        /// 印章名称
        /// </summary>
        public string Name
        {
            get
            {
                if (name != null)
                {
                    return name.GetString();
                }
                return "";
            }
            set
            {
                name = new DerUtf8String(value);
            }
        }
        /// <summary>
        /// 使用人证书，Base64编码
        /// </summary>
        public List<string> CertList
        {
            get
            {
                // A missing list and an empty list both return null, never an empty list, so
                // callers must check for null.
                if (certList != null && certList.Count > 0)
                {
                    List<string> list = new List<string>();
                    for (int i = 0; i < certList.Count; i++)
                    {
                        DerOctetString s = (DerOctetString)certList[i];
                        // Each certificate comes back as Base64 of the stored bytes, the same text
                        // the setter accepts, so reading and then setting keeps the bytes
                        // unchanged.
                        list.Add(Convert.ToBase64String(s.GetOctets()));
                    }
                    return list;
                }
                return null;
            }
            set
            {
                // Null clears the list; a non-null list, even an empty one, becomes a SEQUENCE,
                // which the getter then reports as null.
                if (value != null)
                {
                    Asn1EncodableVector vec = new Asn1EncodableVector();
                    for (int i = 0; i < value.Count; i++)
                    {
                        string item = value[i];
                        // Each string must be valid Base64 or FromBase64String throws; the field
                        // keeps its old value in that case because it is assigned only after the
                        // loop.
                        vec.Add(new DerOctetString(Convert.FromBase64String(item)));
                    }
                    certList = new DerSequence(vec);
                }
                else
                {
                    certList = null;
                }
            }
        }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateDate
        {
            get
            {
                if (createDate != null)
                {
                    return createDate.ToAdjustedDateTime();
                }
                // An unset date reads as 1 January 1900, not DateTime.MinValue; ValidStart and
                // ValidEnd use the same default.
                return new DateTime(1900, 1, 1);
            }
            set
            {
                // UTCTime keeps two year digits, and the second argument sets the last year of the
                // hundred-year window the value is placed in.
                createDate = new DerUtcTime(value, 2049);
            }
        }
        /// <summary>
        /// 有效期开始时间
        /// </summary>
        public DateTime ValidStart
        {
            get
            {
                if (validStart != null)
                {
                    return validStart.ToAdjustedDateTime();
                }
                return new DateTime(1900, 1, 1);
            }
            set
            {
                validStart = new DerUtcTime(value, 2049);
            }
        }
        /// <summary>
        /// 有效期结束时间
        /// </summary>
        public DateTime ValidEnd
        {
            get
            {
                if (validEnd != null)
                {
                    return validEnd.ToAdjustedDateTime();
                }
                return new DateTime(1900, 1, 1);
            }
            set
            {
                validEnd = new DerUtcTime(value, 2049);
            }
        }
        /// <summary>
        /// 实现asn1编码
        /// </summary>
        /// <returns></returns>
        public override Asn1Object ToAsn1Object()
        {
            // Elements are written in the order the private sequence constructor reads them, so
            // encoding and then calling GetInstance gives the same fields back.
            return new DerSequence(type, name, certList, createDate, validStart, validEnd);
        }
        public static SESESPropertyInfo GetInstance(Asn1TaggedObject obj, bool explicitly)
        {
            // The tagged form unwraps the sequence, explicitly or implicitly tagged as the flag
            // says, and then goes through the object overload.
            return GetInstance(Asn1Sequence.GetInstance(obj, explicitly));
        }
        public static SESESPropertyInfo GetInstance(object obj)
        {
            // An existing instance is returned as is, null gives null, and anything else must
            // convert to an Asn1Sequence.
            if (obj is SESESPropertyInfo)
                return (SESESPropertyInfo)obj;
            if (obj == null)
                return null;
            return new SESESPropertyInfo(Asn1Sequence.GetInstance(obj));
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public SESESPropertyInfo()
        {
        }
        private SESESPropertyInfo(Asn1Sequence seq)
        {

            // Exactly six elements are required because no field is optional, so a wrong count is
            // rejected before any field is set.
            if (seq.Count != 6)
            {
                throw new System.ArgumentException("Bad sequence size: "
                   + seq.Count);
            }
            // Each GetInstance call throws if its element is not of the expected ASN.1 type.
            type = DerInteger.GetInstance(seq[0]);
            name = DerUtf8String.GetInstance(seq[1]);
            certList = Asn1Sequence.GetInstance(seq[2]);
            createDate = DerUtcTime.GetInstance(seq[3]);
            validStart = DerUtcTime.GetInstance(seq[4]);
            validEnd = DerUtcTime.GetInstance(seq[5]);
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="type">印章类型</param>
        /// <param name="name">印章名称</param>
        /// <param name="certList">使用人证书list</param>
        /// <param name="createDate">创建时间</param>
        /// <param name="validStart">有效期开始时间</param>
        /// <param name="validEnd">有效期结束时间</param>
        public SESESPropertyInfo(DerInteger type, DerUtf8String name, Asn1Sequence certList, DerUtcTime createDate, DerUtcTime validStart, DerUtcTime validEnd)
        {
            this.type = type;
            this.name = name;
            this.certList = certList;
            this.createDate = createDate;
            this.validStart = validStart;
            this.validEnd = validEnd;
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="type">印章类型</param>
        /// <param name="name">印章名称</param>
        /// <param name="certList">使用人证书list</param>
        /// <param name="createDate">创建时间</param>
        /// <param name="validStart">有效期开始时间</param>
        /// <param name="validEnd">有效期结束时间</param>
        public SESESPropertyInfo(int type, string name, byte[][] certList, DateTime createDate, DateTime validStart, DateTime validEnd)
        {
            // certList must be non-null because its Length is read; every entry is wrapped as one
            // OCTET STRING without checking that it is a certificate.
            Asn1EncodableVector vec = new Asn1EncodableVector();
            for (int i = 0; i != certList.Length; i++)
            {
                vec.Add(new DerOctetString(certList[i]));
            }
            this.type = new DerInteger(type);
            this.name = new DerUtf8String(name);
            this.certList = new DerSequence(vec);
            // The dates use the same two-digit year window as the property setters.
            this.createDate = new DerUtcTime(createDate, 2049);
            this.validStart = new DerUtcTime(validStart, 2049);
            this.validEnd = new DerUtcTime(validEnd, 2049);
        }
        /// <summary>
        /// 获取CERT证书列表
        /// </summary>
        /// <returns></returns>
        public List<X509Certificate2> GetCertList()
        {
            try
            {
                // Returns null both when there are no certificates and when any entry fails to
                // parse, because the catch drops the whole list instead of skipping the bad entry.
                if (this.certList != null && this.certList.Count > 0)
                {
                    List<X509Certificate2> list = new List<X509Certificate2>();
                    for (int i = 0; i < this.certList.Count; i++)
                    {
                        DerOctetString s = (DerOctetString)this.certList[i];
                        list.Add(new X509Certificate2(s.GetOctets()));
                    }
                    return list;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// 获取证书列表
        /// </summary>
        /// <returns></returns>
        public byte[][] GetCertByteList()
        {
            if (this.certList != null && this.certList.Count > 0)
            {
                // Uses the same null-for-empty rule as CertList, but the bytes come back raw, and
                // a non-octet-string element throws here instead of producing null.
                byte[][] list = new byte[this.certList.Count][];
                for (int i = 0; i < this.certList.Count; i++)
                {
                    DerOctetString s = (DerOctetString)this.certList[i];
                    list[i] = s.GetOctets();
                }
                return list;
            }
            return null;
        }
        /// <summary>
        /// 获取印章类型
        /// </summary>
        /// <returns></returns>
        public long GetPropertyType()
        {
            // Unlike the Type property, this has no default, so an unset type throws
            // NullReferenceException; the same holds for the other Get methods below.
            return type.Value.LongValue;
        }
        /// <summary>
        /// 获取印章名称
        /// </summary>
        /// <returns></returns>
        public string GetName()
        {
            return name.GetString();
        }
        /// <summary>
        /// 获取创建时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetCreateDate()
        {
            // ToAdjustedDateTime widens the two-digit year: for example, a stored "240131000000Z"
            // reads back as 31 January 2024 00:00:00.
            return createDate.ToAdjustedDateTime();
        }
        /// <summary>
        /// 获取有效期开始时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetValidStart()
        {
            return validStart.ToAdjustedDateTime();
        }
        /// <summary>
        /// 获取有效期结束时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetValidEnd()
        {
            return validEnd.ToAdjustedDateTime();
        }
        /// <summary>
        /// 加载XML 格式 1
        /// xmlElement
        ///     property
        ///         type
        ///         name
        ///         certList
        ///         createDate
        ///         validStart
        ///         validEnd
        /// </summary>
        /// <param name="sealInfo"></param>
        /// <returns></returns>
        public int LoadByXML(XmlElement sealInfo)
        {
            // Returns 2 when the property element, its type or its name is missing, 1 when a value
            // does not parse, and 0 otherwise. Fields assigned before a later step stops keep their new values.
            try
            {
                //获取属性
                XmlElement xmlSESESPropertyInfo = Zalriza.Common.XmlUtil.GetElement(sealInfo, "property");//印章属性信息
                // The element name "property" is tried first, and "SESESPropertyInfo" is tried
                // only when it is absent.
                if (xmlSESESPropertyInfo == null)
                {
                    xmlSESESPropertyInfo = Zalriza.Common.XmlUtil.GetElement(sealInfo, "SESESPropertyInfo");//印章属性信息
                    if (xmlSESESPropertyInfo == null)
                    {
                        return 2;
                    }
                }
                // Type and name each accept a second element name, and an empty element counts as
                // missing.
                string temp = Zalriza.Common.XmlUtil.GetElementText(xmlSESESPropertyInfo, "type");
                if (string.IsNullOrEmpty(temp))
                {
                    temp = Zalriza.Common.XmlUtil.GetElementText(xmlSESESPropertyInfo, "sealType");
                    if (string.IsNullOrEmpty(temp))
                    {
                        return 2;
                    }
                }
                // Non-numeric text or a value outside the int range makes int.Parse throw, so the
                // method returns 1 with type unchanged.
                this.type = new DerInteger(int.Parse(temp));
                temp = Zalriza.Common.XmlUtil.GetElementText(xmlSESESPropertyInfo, "name");
                if (string.IsNullOrEmpty(temp))
                {
                    temp = Zalriza.Common.XmlUtil.GetElementText(xmlSESESPropertyInfo, "sealName");
                    if (string.IsNullOrEmpty(temp))
                    {
                        return 2;
                    }
                }
                this.name = new DerUtf8String(temp);


                //长效印章含有使用人证书节点
                XmlElement xmlCertList = Zalriza.Common.XmlUtil.GetElement(xmlSESESPropertyInfo, "certList");
                // Without a certList element the existing list is kept; with one, the list is
                // replaced even when no certificate inside survives.
                if (xmlCertList != null)
                {
                    ArrayList xmlList = new ArrayList();
                    foreach (XmlNode xn in xmlCertList.ChildNodes)
                    {
                        // Any child node with text counts, whatever its name, and empty ones are
                        // skipped.
                        if (!string.IsNullOrEmpty(xn.InnerText))
                        {
                            xmlList.Add(xn.InnerText);
                        }
                    }

                    Asn1EncodableVector vec = new Asn1EncodableVector();
                    for (int i = 0; i != xmlList.Count; i++)
                    {
                        string certString = (string)xmlList[i];
                        try
                        {
                            // Each entry is decoded from Base64 and parsed as a certificate, and
                            // the stored bytes are the parsed certificate's RawData.
                            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certString));
                            vec.Add(new DerOctetString(cert.RawData));
                        }
                        catch (Exception eww)
                        {
                            // A bad entry is logged and skipped so the rest still load: three
                            // entries with one corrupt give a two-element list, and the method
                            // still returns 0.
                            Common.MyLog.WritLog("SESESPropertyInfo类中,函数LoadByXML, 解析证书异常:" + eww.Message);
                        }
                    }
                    this.certList = new DerSequence(vec);
                }
                temp = Zalriza.Common.XmlUtil.GetElementText(xmlSESESPropertyInfo, "createDate");
                // A missing date keeps its current value.
                if (!string.IsNullOrEmpty(temp))
                {
                    // TryParse uses the current culture, so the "2024-01-31 10:20:30" text written
                    // by ToXML reads back here. If TryParse rejects "20240131", ParseExact gives
                    // 2024-01-31 00:00:00, which is encoded as "240131000000Z". The clock value is
                    // written with a Z suffix and no conversion to UTC.
                    bool b = DateTime.TryParse(temp, out DateTime time);
                    // GA3 cards give "YYYYMMDD"; other text that does not parse throws, caught below.
                    if (!b) time = DateTime.ParseExact(temp, "yyyyMMdd", null);
                    // Encoded from text as BouncyCastle 1.8 did: 2.x refuses a DateTime outside 1950-2029.
                    this.createDate = new DerUtcTime(time.ToString("yyMMddHHmmss") + "Z");
                }
                temp = Zalriza.Common.XmlUtil.GetElementText(xmlSESESPropertyInfo, "validStart");

                if (!string.IsNullOrEmpty(temp))
                {
                    bool b = DateTime.TryParse(temp, out DateTime time);
                    // Uses the same parse and encoding as createDate.
                    if (!b) time = DateTime.ParseExact(temp, "yyyyMMdd", null);
                    this.validStart = new DerUtcTime(time.ToString("yyMMddHHmmss") + "Z");
                }
                temp = Zalriza.Common.XmlUtil.GetElementText(xmlSESESPropertyInfo, "validEnd");

                if (!string.IsNullOrEmpty(temp))
                {
                    bool b = DateTime.TryParse(temp, out DateTime time);
                    if (!b) time = DateTime.ParseExact(temp, "yyyyMMdd", null);
                    this.validEnd = new DerUtcTime(time.ToString("yyMMddHHmmss") + "Z");
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled per certificate ends here, including a date that
                // neither parse accepts.
                Zalriza.Common.MyLog.WritLog("SESESPropertyInfo类中,函数LoadByXML异常:" + ex.Message);
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// 转换为XML字符串
        /// </summary>
        /// <returns></returns>
        public string ToXMLString(XmlDocument xmlDoc)
        {

            // The element is created by xmlDoc but never attached to it; only its markup is used.
            XmlElement xmlEle = xmlDoc.CreateElement("property");
            XmlElement typeEle = xmlDoc.CreateElement("type");
            // BigInteger.ToString gives decimal text, which LoadByXML reads back with int.Parse.
            typeEle.InnerText = type.Value.ToString();
            xmlEle.AppendChild(typeEle);
            XmlElement nameEle = xmlDoc.CreateElement("name");
            nameEle.InnerText = this.name.GetString();
            xmlEle.AppendChild(nameEle);
            XmlElement certsEle = xmlDoc.CreateElement("certList");
            // certList must be set here; each entry becomes a cert element holding Base64 text,
            // which LoadByXML accepts because it ignores child names.
            for (int i = 0; i < certList.Count; i++)
            {
                XmlElement certEle = xmlDoc.CreateElement("cert");
                DerOctetString s = (DerOctetString)this.certList[i];
                certEle.InnerText = Convert.ToBase64String(s.GetOctets());
                certsEle.AppendChild(certEle);
            }
            xmlEle.AppendChild(certsEle);
            XmlElement createDateEle = xmlDoc.CreateElement("createDate");
            // Dates are written as "yyyy-MM-dd HH:mm:ss" after the century is restored, for
            // example 2024-01-31 10:20:30.
            createDateEle.InnerText = createDate.ToAdjustedDateTime().ToString("yyyy-MM-dd HH:mm:ss");
            xmlEle.AppendChild(createDateEle);
            XmlElement validStartEle = xmlDoc.CreateElement("validStart");
            validStartEle.InnerText = validStart.ToAdjustedDateTime().ToString("yyyy-MM-dd HH:mm:ss");
            xmlEle.AppendChild(validStartEle);
            XmlElement validEndEle = xmlDoc.CreateElement("validEnd");
            validEndEle.InnerText = validEnd.ToAdjustedDateTime().ToString("yyyy-MM-dd HH:mm:ss");
            xmlEle.AppendChild(validEndEle);

            // The wrapping tags are added as literal text around InnerXml; the element carries no
            // attributes, so nothing is lost.
            return "<property>" + xmlEle.InnerXml + "</property>";
        }
        /// <summary>
        /// 转换XML
        /// 返回的Xml格式如下：
        ///             <property>
        ///                 <type>签章类型</type>
        ///                 <name>签章名称</name>
        ///                 <certList>
        ///                     <cert>证书1(base64)</cert>
        ///                     <cert>证书2(base64)</cert>
        ///                 </certList>
        ///                 <createDate>创建时间，格式"yyyy-MM-dd HH:mm:ss"</createDate>
        ///                 <validStart>有效期开始时间</validStart>
        ///                 <validEnd>有效期结束时间</validEnd>
        ///             </property>
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public XmlElement ToXML(XmlDocument xmlDoc)
        {
            // Builds the same content as ToXMLString but returns the element unattached, for the
            // caller to append within xmlDoc.
            XmlElement xmlEle = xmlDoc.CreateElement("property");
            XmlElement typeEle = xmlDoc.CreateElement("type");
            typeEle.InnerText = type.Value.ToString();
            xmlEle.AppendChild(typeEle);
            XmlElement nameEle = xmlDoc.CreateElement("name");
            nameEle.InnerText = this.name.GetString();
            xmlEle.AppendChild(nameEle);
            XmlElement certsEle = xmlDoc.CreateElement("certList");
            for (int i = 0; i < certList.Count; i++)
            {
                XmlElement certEle = xmlDoc.CreateElement("cert");
                DerOctetString s = (DerOctetString)this.certList[i];
                certEle.InnerText = Convert.ToBase64String(s.GetOctets());
                certsEle.AppendChild(certEle);
            }
            xmlEle.AppendChild(certsEle);
            XmlElement createDateEle = xmlDoc.CreateElement("createDate");
            createDateEle.InnerText = createDate.ToAdjustedDateTime().ToString("yyyy-MM-dd HH:mm:ss");
            xmlEle.AppendChild(createDateEle);
            XmlElement validStartEle = xmlDoc.CreateElement("validStart");
            validStartEle.InnerText = validStart.ToAdjustedDateTime().ToString("yyyy-MM-dd HH:mm:ss");
            xmlEle.AppendChild(validStartEle);
            XmlElement validEndEle = xmlDoc.CreateElement("validEnd");
            validEndEle.InnerText = validEnd.ToAdjustedDateTime().ToString("yyyy-MM-dd HH:mm:ss");
            xmlEle.AppendChild(validEndEle);
            return xmlEle;
        }

    }
}
