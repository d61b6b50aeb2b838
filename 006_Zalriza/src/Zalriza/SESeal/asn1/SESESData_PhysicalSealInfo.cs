/*
 * Holds nine text fields that describe a physical seal and converts them to and from XML.
 * LoadByXML accepts an element in one of three shapes: it has a PhysicalSealInfo child, it has the
 * field elements directly under it, or its text is the whole record encoded as Base64. The Base64
 * shape is passed to LoadByXMLStringBase64. Both loaders log any exception and return a nonzero
 * code, and return 0 on success. ToXML and ToXMLString write the same nine child elements in the
 * same order; one returns the element and the other returns markup text.
 */
using System;
using System.Xml;
using System.Text;
using Zalriza.Common;

namespace Zalriza.SESeal.asn1
{
    [Serializable()]
    public class SESESData_PhysicalSealInfo
    {
        public String phySealCode;	//电子印章制作系统按照约定的编码规则生成的合法授权印章唯一标识码。
        public String phySealName;	//实物印章名称。
        public String phyApprDept;	//批准印章制发的单位。
        public String phyApprDate;	//批准印章制发时间。
        public String enterprise;		//印章归属单位。
        public String orgCodeCert;	//印章归属单位统一社会信用代码。
        public String legalPerson;	//印章归属单位法定代表人姓名。
        public String sealWidth;		//印章水平部分长度。
        public String sealHeight;	//印章垂直部分长度。

        /// <summary>
        /// These properties are read-only, but the fields behind them are public, so callers can
        /// still assign values through the fields.
        /// </summary>
        public String PhySealCode
        {
            get { return phySealCode; }
        }
        public String PhySealName
        {
            get { return phySealName; }
        }
        public String PhyApprDept
        {
            get { return phyApprDept; }
        }
        public String PhyApprDate
        {
            get { return phyApprDate; }
        }
        public String Enterprise
        {
            get { return enterprise; }
        }
        public String OrgCodeCert
        {
            get { return orgCodeCert; }
        }
        public String LegalPerson
        {
            get { return legalPerson; }
        }
        public String SealWidth
        {
            get { return sealWidth; }
        }
        public String SealHeight
        {
            get { return sealHeight; }
        }

        /// <summary>
        /// Decodes the Base64 argument to text, parses it as an XML document, and reads each field
        /// from a child of the document element. Any exception is caught, logged and reported as 1.
        /// Fields assigned before the failing step keep their new values. Unlike LoadByXML, this
        /// method stores phyApprDate exactly as written, without parsing or reformatting it.
        /// </summary>
        public int LoadByXMLStringBase64(String physealinfo)
        {
            try
            {
                // Encoding.Unicode decodes the bytes as UTF-16 little-endian, so the encoded
                // payload must use that encoding. Bytes in UTF-8 would not decode into the
                // intended markup.
                String xmlStr = System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(physealinfo));
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xmlStr);
                XmlElement root = xmldoc.DocumentElement;
                phySealCode = XmlUtil.GetElementText(root, "phySealCode");
                phySealName = XmlUtil.GetElementText(root, "phySealName");
                phyApprDept = XmlUtil.GetElementText(root, "phyApprDept");
                phyApprDate = XmlUtil.GetElementText(root, "phyApprDate");
                enterprise = XmlUtil.GetElementText(root, "enterprise");
                orgCodeCert = XmlUtil.GetElementText(root, "orgCodeCert");
                legalPerson = XmlUtil.GetElementText(root, "legalPerson");
                sealWidth = XmlUtil.GetElementText(root, "sealWidth");
                sealHeight = XmlUtil.GetElementText(root, "sealHeight");
            }
            catch (Exception e)
            {
                MyLog.WritLog("SESESData_PhysicalSealInfo,加载xml异常:" + e.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 on success. It returns 1 when this method catches an exception. It returns 2
        /// when the Base64 path fails; in that case the inner method has already caught and logged
        /// the error, so no exception reaches the catch block here.
        /// </summary>
        public int LoadByXML(XmlElement root)
        {
            try
            {
                XmlElement ele = XmlUtil.GetElement(root, "PhysicalSealInfo");
                if (ele == null)
                {
                    // If there is neither a PhysicalSealInfo child nor a phySealCode child, the
                    // whole text content of root is treated as a Base64-encoded record. If that
                    // child does exist, root itself is used as the container for the fields.
                    if (XmlUtil.GetElement(root, "phySealCode") == null)
                    {
                        string physealinfo = root.InnerText;
                        if (LoadByXMLStringBase64(physealinfo) > 0)
                        {
                            return 2;
                        }
                        // Successful Base64 loading returns here, which skips the field-by-field
                        // reads below.
                        return 0;
                    }
                    else
                        ele = root;
                }

                String str = XmlUtil.GetElementText(ele, "phySealCode");
                phySealCode = str;
                str = XmlUtil.GetElementText(ele, "phySealName");
                phySealName = str;
                str = XmlUtil.GetElementText(ele, "phyApprDept");
                phyApprDept = str;

                DateTime date;
                // phyApprDate is assigned only when the text parses as a date. If the element is
                // missing or unparseable, the field keeps its earlier value, which is null on a
                // fresh object. A parsed value is rewritten with ToShortDateString, so the stored
                // form follows the current culture's short date pattern and may differ from the
                // source text.
                str = XmlUtil.GetElementText(ele, "phyApprDate");
                if (DateTime.TryParse(str, out date))
                    phyApprDate = date.ToShortDateString();

                str = XmlUtil.GetElementText(ele, "enterprise");
                enterprise = str;
                str = XmlUtil.GetElementText(ele, "orgCodeCert");
                orgCodeCert = str;
                str = XmlUtil.GetElementText(ele, "legalPerson");
                legalPerson = str;
                str = XmlUtil.GetElementText(ele, "sealWidth");
                sealWidth = str;
                str = XmlUtil.GetElementText(ele, "sealHeight");
                sealHeight = str;

            }
            catch (Exception e)
            {
                MyLog.WritLog("SESESData_PhysicalSealInfo,加载xml异常:" + e.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Builds the same element tree as ToXML, then returns text instead of the element.
        /// InnerXml contains only the children, so the PhysicalSealInfo wrapper tags are added
        /// around it by hand. The element is created by xmlDoc but never appended anywhere, so the
        /// document itself is left unchanged.
        /// </summary>
        public String ToXMLString(XmlDocument xmlDoc)
        {
            XmlElement ele = xmlDoc.CreateElement("PhysicalSealInfo");
            XmlElement ele_phySealCode = xmlDoc.CreateElement("phySealCode");
            ele_phySealCode.InnerText = phySealCode;
            ele.AppendChild(ele_phySealCode);
            XmlElement ele_phySealName = xmlDoc.CreateElement("phySealName");
            ele_phySealName.InnerText = phySealName;
            ele.AppendChild(ele_phySealName);
            XmlElement ele_phyApprDept = xmlDoc.CreateElement("phyApprDept");
            ele_phyApprDept.InnerText = phyApprDept;
            ele.AppendChild(ele_phyApprDept);
            XmlElement ele_phyApprDate = xmlDoc.CreateElement("phyApprDate");
            ele_phyApprDate.InnerText = phyApprDate;
            ele.AppendChild(ele_phyApprDate);
            XmlElement ele_enterprise = xmlDoc.CreateElement("enterprise");
            ele_enterprise.InnerText = enterprise;
            ele.AppendChild(ele_enterprise);
            XmlElement ele_orgCodeCert = xmlDoc.CreateElement("orgCodeCert");
            ele_orgCodeCert.InnerText = orgCodeCert;
            ele.AppendChild(ele_orgCodeCert);
            XmlElement ele_legalPerson = xmlDoc.CreateElement("legalPerson");
            ele_legalPerson.InnerText = legalPerson;
            ele.AppendChild(ele_legalPerson);
            XmlElement ele_sealWidth = xmlDoc.CreateElement("sealWidth");
            ele_sealWidth.InnerText = sealWidth;
            ele.AppendChild(ele_sealWidth);
            XmlElement ele_sealHeight = xmlDoc.CreateElement("sealHeight");
            ele_sealHeight.InnerText = sealHeight;
            ele.AppendChild(ele_sealHeight);

            return "<PhysicalSealInfo>" + ele.InnerXml + "</PhysicalSealInfo>";
        }
        /// <summary>
        /// Returns an element owned by xmlDoc but not attached to it, so the caller must append it
        /// where it belongs. The child names match the ones LoadByXML reads. Reading the element
        /// back through that method changes phyApprDate into the culture-dependent short date form.
        /// </summary>
        public XmlElement ToXML(XmlDocument xmlDoc)
        {
            XmlElement ele = xmlDoc.CreateElement("PhysicalSealInfo");
            XmlElement ele_phySealCode = xmlDoc.CreateElement("phySealCode");
            ele_phySealCode.InnerText = phySealCode;
            ele.AppendChild(ele_phySealCode);
            XmlElement ele_phySealName = xmlDoc.CreateElement("phySealName");
            ele_phySealName.InnerText = phySealName;
            ele.AppendChild(ele_phySealName);
            XmlElement ele_phyApprDept = xmlDoc.CreateElement("phyApprDept");
            ele_phyApprDept.InnerText = phyApprDept;
            ele.AppendChild(ele_phyApprDept);
            XmlElement ele_phyApprDate = xmlDoc.CreateElement("phyApprDate");
            ele_phyApprDate.InnerText = phyApprDate;
            ele.AppendChild(ele_phyApprDate);
            XmlElement ele_enterprise = xmlDoc.CreateElement("enterprise");
            ele_enterprise.InnerText = enterprise;
            ele.AppendChild(ele_enterprise);
            XmlElement ele_orgCodeCert = xmlDoc.CreateElement("orgCodeCert");
            ele_orgCodeCert.InnerText = orgCodeCert;
            ele.AppendChild(ele_orgCodeCert);
            XmlElement ele_legalPerson = xmlDoc.CreateElement("legalPerson");
            ele_legalPerson.InnerText = legalPerson;
            ele.AppendChild(ele_legalPerson);
            XmlElement ele_sealWidth = xmlDoc.CreateElement("sealWidth");
            ele_sealWidth.InnerText = sealWidth;
            ele.AppendChild(ele_sealWidth);
            XmlElement ele_sealHeight = xmlDoc.CreateElement("sealHeight");
            ele_sealHeight.InnerText = sealHeight;
            ele.AppendChild(ele_sealHeight);

            return ele;
        }
    }
}
