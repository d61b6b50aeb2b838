/*
 * Describes one table cell read from a td element and writes it into a PdfPTable with JSON values
 * filled in. LoadByXML reads the layout attributes through LoadInfo and then the content through
 * LoadContent. AddTDJSON combines these with the values passed down from the row: alignment,
 * border, font and background fall back to the parent when the cell leaves them unset. A cell
 * shows fixed text, a value looked up by a comma-separated path into the JSON, that value placed
 * into its text, or the current date placed into its text.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections;
using System.Xml;

namespace PdfSignLib.pdfsign.template
{
    /// <summary>
    /// 表格中的某个内容格
    /// </summary>
    class TemplateTD
    {
        /// <summary>
        /// -1 means unset, so the row's value is used; the same rule holds for vAlign and border.
        /// </summary>
        private int hAlign;    //横向分布位置
        private int vAlign;     //纵向分布位置
        private TemplateFont font;      //字体
        private int rowspan;    //跨行数
        private int colspan;    //跨列数
        private float border;   //外边线
        /// <summary>
        /// The four side widths default to -1, which means the uniform border is not overridden.
        /// </summary>
        private float borderLeft;   //左边线
        private float borderRight;  //右边线
        private float borderTop;    //上边线
        private float borderBottom; //下边线
        /// <summary>
        /// 0 by default, which leaves the cell height to its content.
        /// </summary>
        private float minHeight;    //行最小高度
        private int type;   //内容：0 常规文字，1 数组参数参数，2 单值参数， 3 当前日期
        private string text;    //类型为0时，对应的文字
        private string param;   //类型为1时，展示的参数名；为2时，使用的参数名
        /// <summary>
        /// Null means the row's colour is used.
        /// </summary>
        private TemplateBgColor bgColor;   //背景色

        public TemplateTD()
        {
            this.hAlign = -1;
            this.vAlign = -1;
            this.rowspan = 1;
            this.colspan = 1;
            this.border = -1;
            this.borderLeft = -1;
            this.borderRight = -1;
            this.borderTop = -1;
            this.borderBottom = -1;
        }

        /// <summary>
        /// 表格信息
        /// </summary>
        /// <param name="td"></param>
        /// <returns></returns>
        private int LoadInfo(XmlElement td)
        {
            try
            {
                //横向分布
                string halign = td.GetAttribute("halign");
                if (!server.util.StringUtil.IsNull(halign))
                {
                    this.hAlign = Convert.ToInt32(halign);
                }
                //纵向分布
                string valign = td.GetAttribute("valign");
                if (!server.util.StringUtil.IsNull(valign))
                {
                    this.vAlign = Convert.ToInt32(valign);
                }
                //字体大小
                string font_size = td.GetAttribute("font_size");
                if (!server.util.StringUtil.IsNull(font_size))
                {
                    if (this.font == null)
                    {
                        // The font is created on the first font attribute, so a cell that sets
                        // only font_style still gets size 10, the TemplateFont default, rather
                        // than the parent's size.
                        this.font = new TemplateFont();
                    }
                    this.font.Size = Convert.ToSingle(font_size);
                }
                //样式
                string font_style = td.GetAttribute("font_style");
                if (!server.util.StringUtil.IsNull(font_style))
                {
                    if (this.font == null)
                    {
                        this.font = new TemplateFont();
                    }
                    this.font.Style = Convert.ToInt32(font_style);
                }
                //跨行数
                string rowspan = td.GetAttribute("rowspan");
                if (!server.util.StringUtil.IsNull(rowspan))
                {
                    this.rowspan = Convert.ToInt32(rowspan);
                }
                //跨列数
                string colspan = td.GetAttribute("colspan");
                if (!server.util.StringUtil.IsNull(colspan))
                {
                    this.colspan = Convert.ToInt32(colspan);
                }
                //外边线
                string border = td.GetAttribute("border");
                if (!server.util.StringUtil.IsNull(border))
                {
                    this.border = Convert.ToSingle(border);
                }
                //左边线
                string border_left = td.GetAttribute("border_left");
                if (!server.util.StringUtil.IsNull(border_left))
                {
                    this.borderLeft = Convert.ToSingle(border_left);
                }
                //右边线
                string border_right = td.GetAttribute("border_right");
                if (!server.util.StringUtil.IsNull(border_right))
                {
                    this.borderRight = Convert.ToSingle(border_right);
                }
                //上边线
                string border_top = td.GetAttribute("border_top");
                if (!server.util.StringUtil.IsNull(border_top))
                {
                    this.borderTop = Convert.ToSingle(border_top);
                }
                //下边线
                string border_bottom = td.GetAttribute("border_bottom");
                if (!server.util.StringUtil.IsNull(border_bottom))
                {
                    this.borderBottom = Convert.ToSingle(border_bottom);
                }
                //行最小高度
                string min_height = td.GetAttribute("min_height");
                if (!server.util.StringUtil.IsNull(min_height))
                {
                    this.minHeight = Convert.ToSingle(min_height);
                }
                //背景色
                string bgcolor = td.GetAttribute("bgcolor");
                if (!server.util.StringUtil.IsNull(bgcolor))
                {
                    if (this.bgColor == null)
                    {
                        this.bgColor = new TemplateBgColor();
                    }
                    // Any non-numeric attribute throws, and the catch reports the whole cell as
                    // failed with 1.
                    this.bgColor.LoadBgInt(Convert.ToInt32(bgcolor));
                }
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// 内容
        /// </summary>
        /// <param name="td"></param>
        /// <returns></returns>
        private int LoadContent(XmlElement td)
        {
            try
            {
                XmlElement typeElement = Zalriza.Common.XmlUtil.GetElement(td, "type");
                if (typeElement != null)
                {
                    // type stays 0, fixed text, when the element is missing.
                    this.type = Convert.ToInt32(typeElement.InnerText);
                }
                XmlElement textElement = Zalriza.Common.XmlUtil.GetElement(td, "text");
                if (textElement != null)
                {
                    // The template writes line breaks as a backslash followed by n, and the next
                    // step turns each one into a real newline.
                    this.text = textElement.InnerText;
                    //回车信息转义
                    this.text = this.text.Replace("\\n", "\n");
                }
                XmlElement paramElement = Zalriza.Common.XmlUtil.GetElement(td, "param");
                if (paramElement != null)
                {
                    this.param = paramElement.InnerText;
                }
                // Types 1 and 2 look a value up by param, so they fail with 2 when it is missing
                // or empty.
                if((this.type == 1 || this.type == 2) && server.util.StringUtil.IsNull(this.param))
                {
                    return 2;
                }
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns 0, 1 when the attributes fail, or 2 when the content fails; the content is read
        /// only if the attributes succeed.
        /// </summary>
        public int LoadByXML(XmlElement td)
        {
            //格信息
            if (LoadInfo(td) > 0)
            {
                return 1;
            }
            //添加表内容
            if (LoadContent(td) > 0)
            {
                return 2;
            }
            return 0;
        }

        private string GetParamText(Hashtable jsonObject)
        {
            // The path is split on commas, and every part but the last steps one level into nested
            // Hashtables. For param a,b,c the result is jsonObject["a"]["b"]["c"] cast to string.
            string[] arrParam = this.param.Split(new char[] { ',' });
            Hashtable jsonParams = jsonObject;
            for(int i=1; i<arrParam.Length; i++)
            {
                jsonParams = (Hashtable)jsonParams[arrParam[i - 1]];
            }
            return (string)jsonParams[arrParam[arrParam.Length - 1]];
        }

        private string CatParamText(string content)
        {
            // Replaces the first (tg_mk) marker in text with content, where 7 is the marker's
            // length. Text "Total: (tg_mk) yuan" with content "12" gives "Total: 12 yuan".
            int tg_mk_index = text.IndexOf("(tg_mk)");
            string textBefore = text.Substring(0, tg_mk_index);
            string textAfter = text.Substring(tg_mk_index + 7);
            return textBefore + content + textAfter;
        }

        public void AddTDJSON(PdfPTable pdfTable, iTextSharp.text.Font parentFont, int parentHAlign, int parentVAlign, float parentBorder, TemplateBgColor parentBgColor, Hashtable jsonObject)
        {
            // Each of the cell's own settings wins over the parent's: a row with hAlign 1 and a
            // cell with hAlign -1 gives 1.
            iTextSharp.text.Font tempFont = this.font == null ? parentFont : this.font.GetFont();
            int tempHAlign = this.hAlign < 0 ? parentHAlign : this.hAlign;
            int tempVAlign = this.vAlign < 0 ? parentVAlign : this.vAlign;
            TemplateBgColor tempBgColor = this.bgColor == null ? parentBgColor : this.bgColor;
            // The parent border comes straight from the table, since rows pass it through
            // unchanged.
            float tempBorder = this.border < 0 ? parentBorder : this.border;

            PdfPCell content = null;
            string tempParamValue = null;

            if (this.type == 0)
            {
                content = new PdfPCell(new Paragraph(this.text, tempFont));
            }else if (this.type == 1 || this.type == 2)
            {
                // Types 1 and 2 share this lookup; type 3 uses the date and ignores the JSON.
                tempParamValue = GetParamText(jsonObject);
            }

            if (this.type == 1)
            {
                content = new PdfPCell(new Paragraph(tempParamValue, tempFont));
            }else if (this.type == 2)
            {
                content = new PdfPCell(new Paragraph(CatParamText(tempParamValue), tempFont));
            }else if(this.type == 3)
            {
                // The date uses the short date format of the current culture.
                content = new PdfPCell(new Paragraph(CatParamText(DateTime.Now.ToShortDateString()), tempFont));
            }
            // The uniform width is applied first, and then each side value of 0 or more overrides
            // its side, so border 1 with border_top 0 draws no top line.
            content.BorderWidth = tempBorder;
            if(this.borderLeft >= 0)
            {
                content.BorderWidthLeft = this.borderLeft;
            }
            if(this.borderRight >= 0)
            {
                content.BorderWidthRight = this.borderRight;
            }
            if(this.borderTop >= 0)
            {
                content.BorderWidthTop = this.borderTop;
            }
            if(this.borderBottom >= 0)
            {
                content.BorderWidthBottom = this.borderBottom;
            }
            content.HorizontalAlignment = tempHAlign;
            content.VerticalAlignment = tempVAlign;
            content.BackgroundColor = tempBgColor.BgColor;

            // Spans count toward the table's column total when iTextSharp fills rows, so a cell
            // with colspan 2 takes two of the table's columns.
            content.Colspan = this.colspan;
            content.Rowspan = this.rowspan;
            if (this.minHeight > 0)
            {
                content.MinimumHeight = this.minHeight;
            }
            // Cells are appended in call order, and the table starts a new line once its columns
            // are filled.
            pdfTable.AddCell(content);
        }
    }
}
