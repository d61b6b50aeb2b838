/*
 * Holds the seal appearance settings read from an optional XML element that ParamSign passes in:
 * seal type, annotation text and font, box size, and seal data or id. Defaults come from the
 * constructor, and each XML element overrides one field only when it is present and non-empty.
 */
using System;
using Zalriza.Common;
using System.Xml;

namespace PdfSignLib.pdfsign.param
{   
    public class ParamSeal
    {
        /// <summary>
        /// Stays 0 when the XML omits sealType, which is none of the listed kinds.
        /// </summary>
        private int sealType;    //1:图章，2：手写，3：手写和图章，4：印章编号，6：CA动态库印章
        private string approveText;  //手写批注文字
        private int fontSize; //字体大小
        private int fontType;  //字体类型
        private float width;
        private float height;

        private string sealData;
        private string sealId;

        /// <summary>
        /// Settable after loading, so callers can replace the data or id read from XML.
        /// </summary>
        public string SealData
        { 
            get { return this.sealData; }
            set { this.sealData = value; }
        }

        public string SealId
        {
            get { return this.sealId; }
            set { this.sealId = value; }
        }

        public int SealType
        {
            get { return this.sealType; }
        }

        public string ApproveText
        {
            get { return this.approveText; }
        }

        public int FontSize
        {
            get { return this.fontSize; }
        }

        public int FontType
        {
            get { return this.fontType; }
        }

        public float Width
        {
            get { return this.width; }
        }

        public float Height
        {
            get { return this.height; }
        }

        /// <summary>
        /// Defaults used when the XML omits the matching elements: a font size of 12 and a 161 by
        /// 161 box.
        /// </summary>
        public ParamSeal()
        {
            fontSize = 12;
            width = 161;
            height = 161;
        }

        /// <summary>
        /// The elements approveFSize, approveFType, approveWidth and approveHeight feed fontSize,
        /// fontType, width and height. Returns 0, or 9 when any numeric element fails to convert;
        /// fields read before the failure keep their new values. ParamSign maps a nonzero result to
        /// 5104.
        /// </summary>
        public int LoadByXML(XmlElement parent)
        {
            try
            {
                string sTemp = XmlUtil.GetElementText(parent, "sealType");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.sealType = Convert.ToInt32(sTemp);
                }
                sTemp = XmlUtil.GetElementText(parent, "approveText");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.approveText = sTemp;
                }
                sTemp = XmlUtil.GetElementText(parent, "approveFSize");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.fontSize = Convert.ToInt32(sTemp);
                }
                sTemp = XmlUtil.GetElementText(parent, "approveFType");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.fontType = Convert.ToInt32(sTemp);
                }
                sTemp = XmlUtil.GetElementText(parent, "approveWidth");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.width = Convert.ToSingle(sTemp);
                }
                sTemp = XmlUtil.GetElementText(parent, "approveHeight");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.height = Convert.ToSingle(sTemp);
                }
                sTemp = XmlUtil.GetElementText(parent, "sealData");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    // Seal data and id are trimmed of surrounding whitespace, unlike the other
                    // text fields.
                    this.sealData = sTemp.Trim();
                }
                sTemp = XmlUtil.GetElementText(parent, "sealId");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.sealId = sTemp.Trim();
                }
            }
            catch (Exception)
            {
                return 9;
            }
            return 0;
        }
    }
}
