/*
 * Describes one table row read from a tr element: shared layout settings plus its list of cells.
 * AddTRJSON resolves the row's font, alignment and background against the table's, then hands the
 * result to each cell. A plain row adds its cells once with the whole JSON object, while a type 1
 * row repeats all its cells once per element of a JSON array. The row itself only appends cells,
 * and the PdfPTable breaks them into lines by its column count.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace PdfSignLib.pdfsign.template
{
    /// <summary>
    /// 表格中的某行
    /// </summary>
    class TemplateTR
    {
        private int hAlign;    //横向分布位置
        private int vAlign;     //纵向分布位置
        private TemplateFont font;      //字体
        private int type;    //类型：0，常规行信息；1，需要循环的行信息
        private string param;    //类型为1时，循环的参数名
        private TemplateBgColor bgColor;   //背景色
        /// <summary>
        /// The number of td elements found, recorded by LoadTds.
        /// </summary>
        private int tdCount;    //内容个数
        private List<TemplateTD> tds;   //内容格

        public TemplateTR()
        {
            this.hAlign = -1;
            this.vAlign = -1;
        }

        /// <summary>
        /// 表格信息
        /// </summary>
        /// <param name="tr"></param>
        /// <returns></returns>
        private int LoadInfo(XmlElement tr)
        {
            try
            {
                //类型
                string type = tr.GetAttribute("type");
                if (!server.util.StringUtil.IsNull(type))
                {
                    this.type = Convert.ToInt32(type);
                }
                //循环参数名
                string param = tr.GetAttribute("param");
                if (!server.util.StringUtil.IsNull(param))
                {
                    this.param = param;
                }
                // A repeating row without a loop name fails with 2 before the other attributes are
                // read.
                if(this.type == 1 && server.util.StringUtil.IsNull(this.param))
                {
                    return 2;
                }

                //横向分布
                string halign = tr.GetAttribute("halign");
                if (!server.util.StringUtil.IsNull(halign))
                {
                    this.hAlign = Convert.ToInt32(halign);
                }
                //纵向分布
                string valign = tr.GetAttribute("valign");
                if (!server.util.StringUtil.IsNull(valign))
                {
                    this.vAlign = Convert.ToInt32(valign);
                }
                //字体大小
                string font_size = tr.GetAttribute("font_size");
                if (!server.util.StringUtil.IsNull(font_size))
                {
                    if(this.font == null)
                    {
                        // As in the cell, the first font attribute creates a TemplateFont with
                        // size 10, so font_style alone sets this row's size to 10.
                        this.font = new TemplateFont();
                    }
                    this.font.Size = Convert.ToSingle(font_size);
                }
                //样式
                string font_style = tr.GetAttribute("font_style");
                if (!server.util.StringUtil.IsNull(font_style))
                {
                    if (this.font == null)
                    {
                        this.font = new TemplateFont();
                    }
                    this.font.Style = Convert.ToInt32(font_style);
                }
                //背景色
                string bgcolor = tr.GetAttribute("bgcolor");
                if (!server.util.StringUtil.IsNull(bgcolor))
                {
                    if(this.bgColor == null)
                    {
                        this.bgColor = new TemplateBgColor();
                    }
                    this.bgColor.LoadBgInt(Convert.ToInt32(bgcolor));
                }
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }

        private int LoadTds(XmlElement tr)
        {
            // GetElementsByTagName finds td elements at any depth under the row, and a row with
            // none fails with 1.
            XmlNodeList tdList = tr.GetElementsByTagName("td");
            if (tdList == null || tdList.Count <= 0)
            {
                return 1;
            }
            this.tdCount = tdList.Count;
            this.tds = new List<TemplateTD>();
            for (int i = 0; i < this.tdCount; i++)
            {
                TemplateTD td = new TemplateTD();
                if (td.LoadByXML((XmlElement)tdList.Item(i)) > 0)
                {
                    return 2;
                }
                this.tds.Add(td);
            }
            return 0;
        }

        /// <summary>
        /// Returns 0, 1 when the attributes fail, or 2 when no cell is found or a cell fails.
        /// </summary>
        public int LoadByXML(XmlElement tr)
        {
            //行信息
            if (LoadInfo(tr) > 0)
            {
                return 1;
            }
            //添加格内容
            if (LoadTds(tr) > 0)
            {
                return 2;
            }
            return 0;
        }


        public void AddTRJSON(PdfPTable pdfTable, iTextSharp.text.Font parentFont, int parentHAlign, int parentVAlign, float parentBorder, TemplateBgColor parentBgColor, Object jsonObject)
        {
            iTextSharp.text.Font tempFont = this.font == null ? parentFont : this.font.GetFont();
            int tempHAlign = this.hAlign < 0 ? parentHAlign : this.hAlign;
            int tempVAlign = this.vAlign < 0 ? parentVAlign : this.vAlign;
            TemplateBgColor tempBgColor = this.bgColor == null ? parentBgColor : this.bgColor;
            // The JSON value must be an object at this level; for a repeating row, param names an
            // array inside that object.
            Hashtable jsonParams = (Hashtable)jsonObject;
            //检查是否需要循环
            if (this.type == 1)
            {                
                // Each array element becomes the JSON object for one pass over the cells. With 3
                // cells in a 3-column table and an array of 2 entries, 6 cells are added, filling
                // 2 lines.
                ArrayList arrayJSON = (ArrayList)jsonParams[this.param];
                for (int rowIndex = 0; rowIndex < arrayJSON.Count; rowIndex++)
                {
                    Hashtable jsonObjectRow = (Hashtable)arrayJSON[rowIndex];
                    for (int i = 0; i < this.tds.Count; i++)
                    {
                        TemplateTD td = this.tds[i];
                        if (td != null)
                        {
                            // The border is passed on as received, since rows have no border of
                            // their own.
                            td.AddTDJSON(pdfTable, tempFont, tempHAlign, tempVAlign, parentBorder, tempBgColor, jsonObjectRow);
                        }
                    }
                }
            }else
            {
                for (int i = 0; i < this.tds.Count; i++)
                {
                    TemplateTD td = this.tds[i];
                    if(td != null)
                    {
                        // A plain row gives each cell the whole JSON object, so cell param paths
                        // start at its top level.
                        td.AddTDJSON(pdfTable, tempFont, tempHAlign, tempVAlign, parentBorder, tempBgColor, jsonParams);
                    }
                }
            }

        }

    }
}
