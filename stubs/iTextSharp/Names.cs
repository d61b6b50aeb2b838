// Stand-in for iTextSharp 5's upper-case names and members that the 4.1.6 port
// (iTextSharp.LGPLv2.Core) lacks: C# 14 extension members handing on to the port.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace iTextSharp.text
{
    public static class BaseColorNames
    {
        extension(BaseColor)
        {
            public static BaseColor LIGHT_GRAY => BaseColor.LightGray;
            public static BaseColor GRAY => BaseColor.Gray;
            public static BaseColor DARK_GRAY => BaseColor.DarkGray;
            public static BaseColor BLACK => BaseColor.Black;
            public static BaseColor RED => BaseColor.Red;
            public static BaseColor PINK => BaseColor.Pink;
            public static BaseColor ORANGE => BaseColor.Orange;
            public static BaseColor YELLOW => BaseColor.Yellow;
            public static BaseColor GREEN => BaseColor.Green;
            public static BaseColor MAGENTA => BaseColor.Magenta;
            public static BaseColor CYAN => BaseColor.Cyan;
            public static BaseColor BLUE => BaseColor.Blue;
            public static BaseColor WHITE => BaseColor.White;
        }
    }

    public static class ImageExtensions
    {
        extension(Image)
        {
            // 按给定格式编码后交给移植版读取
            public static Image GetInstance(Bitmap image, ImageFormat format)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, format);
                    return Image.GetInstance(ms.ToArray());
                }
            }
        }
    }
}
