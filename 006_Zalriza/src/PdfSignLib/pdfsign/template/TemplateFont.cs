using System;

namespace PdfSignLib.pdfsign.template
{
    /// <summary>
    /// 字体
    /// </summary>
    class TemplateFont
    {
        private float size;    //字号
        private int style;      //样式
        public float Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }
        public int Style
        {
            get
            {
                return style;
            }
            set
            {
                style = value;
            }
        }

        public TemplateFont()
        {
            // Default is 10 points. Style 0 is Font.NORMAL. Style bits follow iTextSharp: 1 bold,
            // 2 italic, 4 underline, 8 strikethrough.
            this.size = 10;
        }

        public iTextSharp.text.Font GetFont()
        {
            iTextSharp.text.Font font = null;
            try
            {
                // ",1" picks the face at index 1 of the font collection. Identity-H with embedding
                // lets Chinese text render in any viewer. The font file must be in the system font folder.
                iTextSharp.text.pdf.BaseFont bfChieseTT = iTextSharp.text.pdf.BaseFont.CreateFont(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simsun.ttc") + ",1", iTextSharp.text.pdf.BaseFont.IDENTITY_H, iTextSharp.text.pdf.BaseFont.EMBEDDED);
                font = new iTextSharp.text.Font(bfChieseTT, this.size, this.style);
            }
            catch (Exception)
            {

            }
            // Null when the font file cannot be loaded.
            return font;
        }

    }



}
