/*
 * Turns a numeric colour code from a template attribute into an iTextSharp BaseColor for table,
 * row and cell backgrounds. TemplateTR and TemplateTD create one only when a bgcolor attribute is
 * given and load it at once, while TemplateTable always starts with a white one.
 */
using iTextSharp.text;

namespace PdfSignLib.pdfsign.template
{
    /// <summary>
    /// 背景颜色
    /// </summary>
    class TemplateBgColor
    {
        private BaseColor bgColor;
        public BaseColor BgColor
        {
            get
            {
                return bgColor;
            }
        }
        public TemplateBgColor()
        {
            // Stays null until LoadBgInt is called.
            this.bgColor = null;
        }
        public TemplateBgColor(BaseColor color)
        {
            this.bgColor = color;
        }
        public int LoadBgInt(int color)
        {
            // Codes 1 to 12 pick the colours below in order, from light grey to blue. Zero,
            // negative numbers and anything above 12 give white, so a bgcolor of 0 paints the cell
            // white rather than inheriting the parent's colour.
            switch (color)
            {
                case 1:
                    this.bgColor = BaseColor.LIGHT_GRAY;
                    break;
                case 2:
                    this.bgColor = BaseColor.GRAY;
                    break;
                case 3:
                    this.bgColor = BaseColor.DARK_GRAY;
                    break;
                case 4:
                    this.bgColor = BaseColor.BLACK;
                    break;
                case 5:
                    this.bgColor = BaseColor.RED;
                    break;
                case 6:
                    this.bgColor = BaseColor.PINK;
                    break;
                case 7:
                    this.bgColor = BaseColor.ORANGE;
                    break;
                case 8:
                    this.bgColor = BaseColor.YELLOW;
                    break;
                case 9:
                    this.bgColor = BaseColor.GREEN;
                    break;
                case 10:
                    this.bgColor = BaseColor.MAGENTA;
                    break;
                case 11:
                    this.bgColor = BaseColor.CYAN;
                    break;
                case 12:
                    this.bgColor = BaseColor.BLUE;
                    break;
                default:
                    this.bgColor = BaseColor.WHITE;
                    break;
            }
            return 0;
        }

    }
}
