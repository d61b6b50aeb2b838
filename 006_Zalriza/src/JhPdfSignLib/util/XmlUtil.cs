/*
 * Helpers that read the first matching element or node from XML and return null instead of
 * throwing when nothing matches. Tag lookups search the descendants of a root element with
 * GetElementsByTagName, in document order. XPath lookups run SelectSingleNode on a whole document
 * and return the node's text or inner markup.
 */
using System;
using System.Xml;

namespace Zalriza.Common
{
    public class XmlUtil
    {
        public static XmlElement GetElement(XmlElement root, String tagName)
        {
            XmlNodeList nodeList = root.GetElementsByTagName(tagName);
            // An empty list means no descendant has the tag; when several match, only the first is
            // used.
            if (nodeList == null || !(nodeList.Count > 0))
            {
                return null;
            }

            return (XmlElement)nodeList.Item(0);
        }

        /// <summary>
        /// The element itself when it has the tag name, else the first match below root.
        /// </summary>
        public static XmlElement GetElement(XmlElement root, XmlElement ele, String tagName)
        {
            return ele.Name == tagName ? ele : GetElement(root, tagName);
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

        public static String GetSingleNodeText(XmlDocument xmlDoc, String xpath)
        {
            // SelectSingleNode throws on an invalid XPath expression; only a missing node yields
            // null.
            XmlNode node = xmlDoc.SelectSingleNode(xpath);
            if (node == null)
            {
                return null;
            }
            return node.InnerText;
        }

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
