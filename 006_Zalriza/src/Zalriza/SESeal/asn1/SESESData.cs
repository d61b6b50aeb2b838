/*
 * Wraps one physical seal information object and converts it to and from XML. LoadByXML searches
 * beneath a given element for the seal data. The string loaders parse a whole document and hand
 * its root straight to the seal info without that search. Both ToXML methods wrap the seal info's
 * element in an extDatas element.
 */
using System;
using System.Text;
using System.Xml;
using Zalriza.Common;

namespace Zalriza.SESeal.asn1
{
    /// <summary>
    /// 电子印章信息集合，遵循GM/T 0031.2
    /// </summary>
    [Serializable]
    public class SESESData
    {
        public SESESData_PhysicalSealInfo physicalSealInfo;//物理印章信息
        public SESESData_PhysicalSealInfo PhysicalSealInfo { get { return physicalSealInfo; } }
        public SESESData()
        {
            physicalSealInfo = new SESESData_PhysicalSealInfo();
        }
        public int LoadByXML(XmlElement root)
        {
            try
            {
                // Tries extDatas, then data, then PhysicalSealInfo. Returns 0 on success, 1 when
                // an exception was caught and logged, 2 when none of the elements exists, and 3
                // when the seal info's own loader returns a positive value.
                XmlElement ele = XmlUtil.GetElement(root, root, "extDatas");
                if (ele == null)
                {
                    ele = XmlUtil.GetElement(root, root, "data");
                    if (ele == null)
                    {
                        ele = XmlUtil.GetElement(root, root, "PhysicalSealInfo");
                        if (ele == null)
                        {
                            return 2;
                        }
                    }
                }
                if (physicalSealInfo.LoadByXML(ele) > 0)
                {
                    return 3;
                }
            }
            catch (Exception e)
            {
                MyLog.WritLog("SESESData加载xml失败:" + e.Message);
                return 1;
            }
            return 0;
        }
        public int LoadByXMLString(String data)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced in the XML are not fetched.
            doc.XmlResolver = null;
            // Parse errors from LoadXml are not caught here and reach the caller; a failed seal
            // info load returns 2.
            doc.LoadXml(data);
            XmlElement root = doc.DocumentElement;
            if (physicalSealInfo.LoadByXML(root) > 0)
            {
                return 2;
            }
            return 0;
        }
        public int LoadByXMLBase64String(String data)
        {
            // The input is Base64 text whose decoded bytes are UTF-8 XML.
            String xml = Encoding.UTF8.GetString(Convert.FromBase64String(data));
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            if (physicalSealInfo.LoadByXML(root) > 0)
            {
                return 2;
            }
            return 0;
        }

        public string ToXMLString(XmlDocument xmlDoc)
        {
            XmlElement root = xmlDoc.CreateElement("extDatas");
            root.AppendChild(physicalSealInfo.ToXML(xmlDoc));
            // Only the inner markup is returned, so the string lacks the extDatas wrapper. The
            // created element is never attached to xmlDoc.
            return root.InnerXml;
        }

        public XmlElement ToXML(XmlDocument xmlDoc)
        {
            XmlElement root = xmlDoc.CreateElement("extDatas");
            root.AppendChild(physicalSealInfo.ToXML(xmlDoc));
            return root;
        }
    }
}
