/*
 * Describes one image to stamp onto an existing PDF: its resource name, size, alignment, position
 * and target page, read from an image element. LoadByXML replaces the 100-unit defaults only for
 * attributes that are present. Template calls AddImage with a PdfStamper and the page count, and
 * AddImage draws the bitmap on the chosen page or on every page.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Xml;

namespace PdfSignLib.pdfsign.template
{
    class TemplateImage
    {
        private string name;
        private float width;
        private float height;
        private int align;
        private float posX;
        private float posY;
        /// <summary>
        /// 1 by default; 0 means every page.
        /// </summary>
        private int posPage;

        public TemplateImage()
        {
            this.width = 100;
            this.height = 100;
            this.posX = 100;
            this.posY = 100;
            this.posPage = 1;
        }

        public int LoadByXML(XmlElement image)
        {            
            try
            {
                XmlElement nameElemet = Zalriza.Common.XmlUtil.GetElement(image, "name");
                // The name element is the only required part; without it the image fails with 2.
                if (nameElemet == null)
                {
                    return 2;
                }
                this.name = nameElemet.InnerText;
                XmlElement scale = Zalriza.Common.XmlUtil.GetElement(image, "scale");
                if (scale != null)
                {
                    string width = scale.GetAttribute("width");
                    if (!server.util.StringUtil.IsNull(width))
                    {
                        // A non-numeric attribute throws, and the catch returns 1.
                        this.width = Convert.ToSingle(width);
                    }
                    string height = scale.GetAttribute("height");
                    if (!server.util.StringUtil.IsNull(height))
                    {
                        this.height = Convert.ToSingle(height);
                    }
                }
                XmlElement position = Zalriza.Common.XmlUtil.GetElement(image, "position");
                if (position != null)
                {
                    string align = position.GetAttribute("align");
                    if (!server.util.StringUtil.IsNull(align))
                    {
                        this.align = Convert.ToInt32(align);
                    }
                    string posX = position.GetAttribute("posX");
                    if (!server.util.StringUtil.IsNull(posX))
                    {
                        this.posX = Convert.ToSingle(posX);
                    }
                    string posY = position.GetAttribute("posY");
                    if (!server.util.StringUtil.IsNull(posY))
                    {
                        this.posY = Convert.ToSingle(posY);
                    }
                    string posPage = position.GetAttribute("posPage");
                    if (!server.util.StringUtil.IsNull(posPage))
                    {
                        this.posPage = Convert.ToInt32(posPage);
                    }
                }
            }
            catch (Exception)
            {
                return 1;
            }

            return 0;
        }

        private void AddSingleImage(PdfStamper stamp, int page)
        {
            // The over content layer draws above the page's existing content, so the image covers
            // whatever lies beneath it.
            PdfContentByte pcb = stamp.GetOverContent(page);

            System.Resources.ResourceManager resources = Properties.Resources.ResourceManager;
            // The extension is cut off to form the resource key, so a name of seal.png looks up
            // the embedded resource seal.
            string imgName = this.name.Substring(0, this.name.LastIndexOf('.'));
            System.Drawing.Bitmap image = ((System.Drawing.Bitmap)(resources.GetObject(imgName, Properties.Resources.Culture)));

            // The Bitmap is turned into an iTextSharp image through PNG encoding, and it is
            // disposed once that conversion is done.
            iTextSharp.text.Image iTextSharpImage = iTextSharp.text.Image.GetInstance(image, System.Drawing.Imaging.ImageFormat.Png);
            image.Dispose();
            iTextSharpImage.Alignment = this.align;
            iTextSharpImage.ScaleAbsolute(this.width, this.height);
            // Width and height are absolute sizes, and posX and posY place the lower-left corner
            // of the image in page units, so the defaults give a 100 by 100 image at 100,100.
            iTextSharpImage.SetAbsolutePosition(this.posX, this.posY); // 设置位置  
            pcb.AddImage(iTextSharpImage);
        }

        public void AddImage(PdfStamper stamp, int totlePage)
        {
            // A page number below 0 or above the page count is skipped silently. With 3 pages,
            // posPage 4 adds nothing, while 0 stamps pages 1, 2 and 3.
            if(this.posPage < 0 || this.posPage > totlePage)
            {
                return;
            }
            if(this.posPage == 0)
            {
                for(int i=1; i<=totlePage; i++)
                {
                    AddSingleImage(stamp, i);
                }
            }else
            {
                AddSingleImage(stamp, this.posPage);
            }
        }
    }
}
