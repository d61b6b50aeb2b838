/*
 * Builds a PDF from an XML template and JSON data, then stamps images onto it. LoadByXML must
 * succeed first: it reads the page size and base font from info, a required list of tables and an
 * optional list of images, and each table and image parses its own element. CreatePDFJSON decodes
 * the JSON, lays out every table in order with the base font as fallback and closes the file.
 * AddImage then reopens the file and stamps the images through a temporary copy. Failures come
 * back as numeric codes rather than exceptions.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PdfSignLib.pdfsign.template
{
    class Template
    {
        /// <summary>
        /// Set only by LoadInfo after an info element is read; CreatePDFJSON refuses to run while
        /// it is false.
        /// </summary>
        private bool init;
        private Rectangle pageSize;
        private TemplateFont baseFont;
        private List<TemplateTable> tables;
        private List<TemplateImage> images;

        public Template()
        {
            // A4 stays the page size when the template has no page_size.
            this.pageSize = iTextSharp.text.PageSize.A4;
            this.baseFont = new TemplateFont();
        }

        private XmlDocument GetTemplateFile(string templatePath)
        {
            if (server.util.StringUtil.IsNull(templatePath))
            {
                return null;
            }
            XmlDocument xdoc = new XmlDocument();
            try
            {
                xdoc.Load(templatePath);
            }
            catch (Exception)
            {

            }
            return xdoc;
        }

        /// <summary>
        /// PDF文件大小
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        private int LoadPageSize(int size)
        {
            // Index n selects A-n. The value 4, and any value outside 0 to 10, falls to the
            // default, so 4, -1 and 11 all give A4. The method always returns 0.
            switch (size)
            {
                case 0:
                    this.pageSize = iTextSharp.text.PageSize.A0;
                    break;
                case 1:
                    this.pageSize = iTextSharp.text.PageSize.A1;
                    break;
                case 2:
                    this.pageSize = iTextSharp.text.PageSize.A2;
                    break;
                case 3:
                    this.pageSize = iTextSharp.text.PageSize.A3;
                    break;
                case 5:
                    this.pageSize = iTextSharp.text.PageSize.A5;
                    break;
                case 6:
                    this.pageSize = iTextSharp.text.PageSize.A6;
                    break;
                case 7:
                    this.pageSize = iTextSharp.text.PageSize.A7;
                    break;
                case 8:
                    this.pageSize = iTextSharp.text.PageSize.A8;
                    break;
                case 9:
                    this.pageSize = iTextSharp.text.PageSize.A9;
                    break;
                case 10:
                    this.pageSize = iTextSharp.text.PageSize.A10;
                    break;
                default:
                    this.pageSize = iTextSharp.text.PageSize.A4;
                    break;
            }
            return 0;
        }

        private int LoadInfo(XmlElement root)
        {
            try
            {
                // A template with no info element returns 0 here without setting init, so loading
                // still succeeds but CreatePDFJSON later returns 5011.
                XmlElement info = Zalriza.Common.XmlUtil.GetElement(root, "info");
                if(info == null)
                {
                    return 0;
                }
                XmlElement pageSize = Zalriza.Common.XmlUtil.GetElement(info, "page_size");
                if (pageSize != null)
                {
                    this.LoadPageSize(Convert.ToInt32(pageSize.InnerText));
                }
                XmlElement font = Zalriza.Common.XmlUtil.GetElement(info, "font");
                if (font != null)
                {
                    string size = font.GetAttribute("size");
                    if (!server.util.StringUtil.IsNull(size))
                    {
                        // A non-numeric size or style throws, and the catch turns that into 1,
                        // which LoadByXML reports as 5003.
                        this.baseFont.Size = Convert.ToSingle(size);
                    }
                    string style = font.GetAttribute("style");
                    if (!server.util.StringUtil.IsNull(style))
                    {
                        this.baseFont.Style = Convert.ToInt32(style);
                    }
                }
            }
            catch (Exception)
            {
                return 1;
            }
            this.init = true;
            return 0;
        }

        private int LoadTables(XmlElement root)
        {
            // Tables are required: a missing tables element, or one with no table inside, returns
            // 1, which becomes 5004. GetElementsByTagName matches table elements at any depth
            // below tables.
            XmlElement tables = Zalriza.Common.XmlUtil.GetElement(root, "tables");
            if (tables == null)
            {
                return 1;
            }
            XmlNodeList tableList = tables.GetElementsByTagName("table");
            if (tableList == null || tableList.Count <= 0)
            {
                return 1;
            }
            this.tables = new List<TemplateTable>();
            for (int i = 0; i < tableList.Count; i++)
            {
                TemplateTable table = new TemplateTable();
                // A table that fails to parse stops the load, and the tables parsed before it stay
                // in the list.
                if (table.LoadByXML((XmlElement)tableList.Item(i)) > 0)
                {
                    return 2;
                }
                this.tables.Add(table);
            }
            return 0;
        }

        private int LoadImages(XmlElement root)
        {
            XmlElement images = Zalriza.Common.XmlUtil.GetElement(root, "images");
            // Images are optional, so unlike tables their absence returns 0.
            if (images == null)
            {
                return 0;
            }
            XmlNodeList imageList = images.GetElementsByTagName("image");
            if (imageList == null || imageList.Count <= 0)
            {
                return 0;
            }
            this.images = new List<TemplateImage>();
            for (int i = 0; i < imageList.Count; i++)
            {
                TemplateImage image = new TemplateImage();
                if (image.LoadByXML((XmlElement)imageList.Item(i)) > 0)
                {
                    return 2;
                }
                this.images.Add(image);
            }
            return 0;
        }

        /// <summary>
        /// Returns 0, or 5000 when the file cannot be loaded, or 5003, 5004 or 5005 when info,
        /// tables or images fail. Each step runs only if the one before it succeeded.
        /// </summary>
        public int LoadByXML(string templatePath)
        {
            XmlDocument xdoc = new XmlDocument();
            XmlElement root;
            try
            {
                xdoc.Load(templatePath);
            }
            catch (Exception)
            {
                return 5000;
            }
            if (xdoc == null)
            {
                return 5002;
            }
            root = xdoc.DocumentElement;
            if (LoadInfo(root) > 0)
            {
                return 5003;
            }
            else if (LoadTables(root) > 0)
            {
                return 5004;
            }
            else if (LoadImages(root) > 0)
            {
                return 5005;
            }
            return 0;
        }

        /// <summary>
        /// 增加印章/水印图片
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private int AddImage(string filePath)
        {
            // Returns 0 on success and 1 on any failure; filePath is overwritten only after the
            // stamped copy has been fully written.
            int returnInt = 0;
            //pdf阅读器 
            PdfReader reader = null;
            //pdf编辑器 
            PdfStamper stamper = null;
            FileStream fileOut = null;
            String tempPath = Environment.GetEnvironmentVariable("TEMP");
            // The stamped output goes to a file in the TEMP folder whose name holds the current
            // time to the second; it is then copied over filePath.
            String tempFileName = DateTime.Now.ToString("yyyyMMddHHmmss");
            String pdfpath_temp = tempPath + "\\tempstampfile" + tempFileName + ".pdf";
            try
            {
                //输出流 
                fileOut = new FileStream(pdfpath_temp, FileMode.Create);
                //输入流 
                reader = new PdfReader(filePath);
                //创建PdfStamper(stamper),把输出流和读取出的PDF文档对象相关联 
                stamper = new PdfStamper(reader, fileOut);
                int totalPage = reader.NumberOfPages;
                if (images != null)
                {
                    for (int j = 0; j < images.Count; j++)
                    {
                        TemplateImage image = images[j];
                        image.AddImage(stamper, totalPage);
                    }
                }
                // The stamper must close first so it writes the finished PDF into fileOut. Only
                // after the reader and the stream are also closed is the temporary file complete
                // and free to copy.
                stamper.Close();
                reader.Close();
                fileOut.Close();
                System.IO.File.Copy(pdfpath_temp, filePath, true);
                if (System.IO.File.Exists(pdfpath_temp))
                {
                    System.IO.File.Delete(pdfpath_temp);
                }
            }
            catch (Exception)
            {
                returnInt = 1;
            }
            finally
            {
                // These repeated closes cover the exception path. On success they act on objects
                // that are already closed, and any error they raise is ignored.
                try
                {
                    if (fileOut != null)
                    {
                        fileOut.Close();
                    }
                    if (stamper != null)
                    {
                        stamper.Close();
                    }
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
                catch (Exception)
                {

                }
            }
            return returnInt;
        }

        public int CreatePDFJSON(string filePath, string jsonData)
        {
            //检查是否初始化
            if (!this.init)
            {
                // 5011 means init was never set, so no template with an info element has been
                // loaded.
                return 5011;
            }
            //数据解析
            object jsonObj = null;
            try
            {
                // A decoding failure returns 5012 before any file is created, so filePath is left
                // untouched.
                jsonObj = server.util.JSON.JsonDecode(jsonData);
            }
            catch (Exception)
            {
                return 5012;
            }

            //生成Pdf
            FileStream pdfOut = null;
            try
            {
                Document document = new Document(this.pageSize);
                pdfOut = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                PdfWriter writer = PdfWriter.GetInstance(document, pdfOut);
                document.Open();
                if (this.tables != null)
                {
                    for (int i = 0; i < this.tables.Count; i++)
                    {
                        TemplateTable table = this.tables[i];
                        if (table != null)
                        {
                            // Every table gets the base font as its fallback and the whole decoded
                            // JSON value, and each adds itself to the document in list order.
                            table.AddTableJSON(document, this.baseFont.GetFont(), jsonObj);
                        }
                    }
                }

                //印章和水印切入
                document.Close();
                pdfOut.Close();     // 文档关闭时不关闭输出流
                // AddImage reopens filePath, so the stream must be closed before this call. A
                // stamping failure returns 5015, and the unstamped PDF remains at filePath.
                if (AddImage(filePath) > 0)
                {
                    return 5015;
                }
            }
            catch (Exception)
            {
                if (pdfOut != null) pdfOut.Close();
                // An exception during layout, such as a JSON value of the wrong shape reaching a
                // table, closes the stream if it was opened and returns 5019.
                return 5019;
            }
            return 0;
        }

    }

}
