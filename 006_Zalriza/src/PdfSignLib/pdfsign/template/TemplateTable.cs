/*
 * Describes one table read from a table element and lays it out as an iTextSharp PdfPTable.
 * LoadInfo reads the column count, relative column widths, spacing, border, font and background,
 * and LoadTrs builds one TemplateTR per tr element. AddTableJSON then creates the table, lets each
 * row append its cells and adds the table to the document. The table's alignment, border and
 * colour are the last fallback for rows and cells that leave them unset.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Xml;

namespace PdfSignLib.pdfsign.template
{
    /// <summary>
    /// 表格
    /// </summary>
    class TemplateTable
    {
        /// <summary>
        /// Starts at 0 rather than -1, which iTextSharp reads as left alignment, so cells that set
        /// no alignment end up left-aligned.
        /// </summary>
        private int hAlign;    //横向分布位置
        private int vAlign;     //纵向分布位置
        /// <summary>
        /// 0 by default, so cells without a border setting draw no border.
        /// </summary>
        private float border;   //外框线
        private float width;   //表格宽
        private int column;    //列数
        /// <summary>
        /// Relative widths: "1,2,1" gives the middle column half of the table width.
        /// </summary>
        private float[] widths; //每列宽度
        private float spaceBefore;  //前间距
        private float spaceAfter;   //后间距
        private TemplateFont font;      //字体
        private TemplateBgColor bgColor;   //背景色
        private int trCount;    //表行数
        private List<TemplateTR> trs;   //表行

        public TemplateTable()
        {
            this.vAlign = Element.ALIGN_BOTTOM;
            this.width = 100;
            // 4 columns when the template gives no column attribute.
            this.column = 4;
            this.spaceBefore = 15;
            this.spaceAfter = 0;
            // A colour object is always present here, so the fallback chain used by rows and cells
            // never ends in null.
            this.bgColor = new TemplateBgColor(BaseColor.WHITE);
        }

        /// <summary>
        /// 表格信息
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        private int LoadInfo(XmlElement table)
        {
            try
            {
                //列宽
                string widthsStr = table.GetAttribute("widths");
                if (!server.util.StringUtil.IsNull(widthsStr))
                {
                    string[] widths = widthsStr.Split(new char[] { ',' });
                    this.widths = new float[widths.Length];
                    for (int i = 0; i < widths.Length; i++)
                    {
                        // Each entry must be a number; one bad entry throws, and the catch returns
                        // 1.
                        this.widths[i] = Convert.ToSingle(widths[i]);
                    }
                }
                //列数
                string column = table.GetAttribute("column");
                if (!server.util.StringUtil.IsNull(column))
                {
                    this.column = Convert.ToInt32(column);
                }
                if (this.widths != null && this.widths.Length > 0)
                {
                    // When widths are given, their count must equal column, so widths "1,2,1" with
                    // column 4 fails with 2. Column is read after widths, so this check uses the
                    // final value.
                    if (this.widths.Length != this.column)
                    {
                        return 2;
                    }
                }

                //横向分布
                string halign = table.GetAttribute("halign");
                if (!server.util.StringUtil.IsNull(halign))
                {
                    this.hAlign = Convert.ToInt32(halign);
                }
                //纵向分布
                string valign = table.GetAttribute("valign");
                if (!server.util.StringUtil.IsNull(valign))
                {
                    this.vAlign = Convert.ToInt32(valign);
                }
                //字体大小
                string font_size = table.GetAttribute("font_size");
                if (!server.util.StringUtil.IsNull(font_size))
                {
                    if (this.font == null)
                    {
                        this.font = new TemplateFont();
                    }
                    this.font.Size = Convert.ToSingle(font_size);
                }
                //样式
                string font_style = table.GetAttribute("font_style");
                if (!server.util.StringUtil.IsNull(font_style))
                {
                    if (this.font == null)
                    {
                        this.font = new TemplateFont();
                    }
                    this.font.Style = Convert.ToInt32(font_style);
                }
                //外边线
                string border = table.GetAttribute("border");
                if (!server.util.StringUtil.IsNull(border))
                {
                    this.border = Convert.ToSingle(border);
                }
                //表宽
                string width = table.GetAttribute("width");
                if (!server.util.StringUtil.IsNull(width))
                {
                    // A percentage of the page's usable width, 100 by default.
                    this.width = Convert.ToSingle(width);
                }
                //前间距
                string spacebefore = table.GetAttribute("spacebefore");
                if (!server.util.StringUtil.IsNull(spacebefore))
                {
                    this.spaceBefore = Convert.ToSingle(spacebefore);
                }
                //后间距
                string spaceafter = table.GetAttribute("spaceafter");
                if (!server.util.StringUtil.IsNull(spaceafter))
                {
                    this.spaceAfter = Convert.ToSingle(spaceafter);
                }
                //背景色
                string bgcolor = table.GetAttribute("bgcolor");
                if (!server.util.StringUtil.IsNull(bgcolor))
                {
                    // The code is loaded into the existing white object, so codes outside 1 to 12
                    // keep the table white.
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
        /// 表行
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        private int LoadTrs(XmlElement table)
        {
            // A table with no tr elements fails with 1.
            XmlNodeList trList = table.GetElementsByTagName("tr");
            if (trList == null || trList.Count <= 0)
            {
                return 1;
            }
            this.trCount = trList.Count;
            this.trs = new List<TemplateTR>();
            for (int i = 0; i < this.trCount; i++)
            {
                TemplateTR trObj = new TemplateTR();
                if (trObj.LoadByXML((XmlElement)trList.Item(i)) > 0)
                {
                    return 2;
                }
                this.trs.Add(trObj);

            }
            return 0;
        }

        /// <summary>
        /// Returns 0, 1 when the attributes fail, or 2 when the rows fail; rows are read only after
        /// the attributes succeed.
        /// </summary>
        public int LoadByXML(XmlElement table)
        {
            //表格信息
            if (LoadInfo(table) > 0)
            {
                return 1;
            }
            //添加表内容
            if (LoadTrs(table) > 0)
            {
                return 2;
            }
            return 0;
        }

        public void AddTableJSON(Document document, iTextSharp.text.Font parentFont, Object jsonObject)
        {
            PdfPTable table = new PdfPTable(this.column);
            table.WidthPercentage = this.width;
            if (this.widths != null)
            {
                table.SetWidths(widths);
            }
            table.SpacingBefore = this.spaceBefore;
            table.SpacingAfter = this.spaceAfter;
            // The table's own font wins; without one, the caller's base font from the template is
            // used.
            iTextSharp.text.Font tempFont = this.font == null ? parentFont : this.font.GetFont();
            for (int i = 0; i < this.trs.Count; i++)
            {
                TemplateTR tr = this.trs[i];
                if (tr != null)
                {
                    // Rows receive the table's settings as their parents, and the table's border
                    // reaches every cell unchanged.
                    tr.AddTRJSON(table, tempFont, this.hAlign, this.vAlign, this.border, this.bgColor, jsonObject);
                }
            }
            // The table is added to the document only after every row has appended its cells.
            document.Add(table);
        }
    }

}
