using System;
using System.Xml;

namespace JhPdfSignLib.util
{
    class XmlUtil
    {
        /// <summary>
        /// Searches all descendants of root and returns the first match in document order, or null
        /// when there is none.
        /// </summary>
        public static XmlElement GetElement(XmlElement root, String tagName)
        {
            XmlNodeList nodeList = root.GetElementsByTagName(tagName);
            if (nodeList == null || !(nodeList.Count > 0))
            {
                return null;
            }

            return (XmlElement)nodeList.Item(0);
        }

        public static String GetElementText(XmlElement root, String tagName)
        {
            XmlNodeList nodeList = root.GetElementsByTagName(tagName);
            if (nodeList == null || !(nodeList.Count > 0))
            {
                return null;
            }

            return nodeList.Item(0).InnerText;
        }

        /// <summary>
        /// Returns null when the XPath matches nothing. InnerText joins the text of all
        /// descendants.
        /// </summary>
        public static String GetSingleNodeText(XmlDocument xmlDoc, String xpath)
        {
            XmlNode node = xmlDoc.SelectSingleNode(xpath);
            if (node == null)
            {
                return null;
            }
            return node.InnerText;
        }

        /// <summary>
        /// InnerXml holds the children's markup without the node's own tags.
        /// </summary>
        public static String GetSingleNodeInnerXml(XmlDocument xmlDoc, String xpath)
        {
            XmlNode node = xmlDoc.SelectSingleNode(xpath);
            if (node == null)
            {
                return null;
            }
            return node.InnerXml;
        }
    }
}
