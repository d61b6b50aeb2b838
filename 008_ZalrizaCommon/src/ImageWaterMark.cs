/*
 * Renders a three-line contact card (name, email, mobile) either onto a blank canvas of a set size
 * and background color or onto a copy of a background image file, then writes it as JPEG to
 * ResultImage. Callers set the properties, many of them write-only, and then call Create, which
 * draws everything in one pass and reports success as a bool instead of throwing. Create changes
 * instance state: it can shrink the font size and it overwrites the draw position, so later calls
 * see those values.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
namespace Zalriza.Common
{
    /// <summary>
    /// 影象添加文字水印类【用类：创建图片对象；绘图工具；画刷；字体；字体样式；过滤图形属性类】
    /// </summary>
    public class ImageWaterMark
    {
        private int _width;                 //生成图片的宽度
        private int _height;                //生成图像的高度
        private string _fontFamily;         //字体
        private int _fontSize;              //字体大小
        /// <summary>
        /// When true, Create lowers _fontSize one point at a time until _text fits the canvas
        /// width, and the smaller size stays in this field.
        /// </summary>
        private bool _adaptable;            //图片尺寸自适应
        private FontStyle _fontStyle;       //字体样式
        private bool _shadow;               //是否包含阴影
        private string _backgroundImage;    //背景图片
        private Color _bgColor;             //背景色
        /// <summary>
        /// Caller-set Left and Top position only the shadow; Create overwrites _left and _top
        /// before drawing the three lines.
        /// </summary>
        private int _left;                  //绘制图片的开始位置x
        private string _resultImage;        //生成图像的路径
        private string _text;               //要绘制的图片内容
        private int _top;                   //绘制图片的开始位置y
        /// <summary>
        /// Alpha and the three color parts are combined with Color.FromArgb, which throws for any
        /// value outside 0..255; Create then returns false.
        /// </summary>
        private int _alpha;                 //透明度
        private int _red;                   //red(0,255)
        private int _green;                 //green(0,255)
        private int _blue;                  //blue(0,255)
        private long _quality;              //生成图片的质量(0~100)
        private string _name;               //用户名称
        private string _email;              //邮箱
        private string _mobile;             //手机号

        /// <summary>
        /// 用户名称
        /// </summary>
        public string Name
        {
            // Write-only; the value is used only in the name line that Create draws.
            set { _name = value; }
        }
        /// <summary>
        /// 邮箱
        /// </summary>
        public string Email
        {
            set { _email = value; }
        }
        /// <summary>
        /// 手机号
        /// </summary>
        public string Mobile 
        {
            set { _mobile = value; }
        }   
        
        

        /// <summary>
        /// 构造函数【set default】
        /// </summary>
        public ImageWaterMark()
        {
            _width = 300;
            _height = 100;                
            _fontFamily = "宋体";
            _fontSize = 14;
            _fontStyle = FontStyle.Regular;
            _adaptable = true;
            _shadow = false;
            _left = 0;
            _top = 0;
            _alpha = 255;
            _red = 0;
            _green = 0;
            _blue = 0;
            // An empty or whitespace-only path makes Create draw on a blank canvas; _text and
            // _resultImage get no default and stay null until set.
            _backgroundImage = "";              
            _quality = 100;   
            // Opaque white canvas background.
            _bgColor = Color.FromArgb(255, 255, 255, 255);  
        }

        /// <summary>
        /// 字体
        /// </summary>
        public string FontFamily
        {
            set { _fontFamily = value; }
        }
        /// <summary>
        /// 字体大小
        /// </summary>
        public int FontSize
        {
            set { _fontSize = value; }
        }       
        /// <summary>
        /// 字体样式
        /// </summary>
        public FontStyle FontStyle
        {
            get { return _fontStyle; }
            set { _fontStyle = value; }
        }       
        /// <summary>
        /// 透明度
        /// </summary>
        public int Alpha
        { 
            get { return _alpha; }
            set { _alpha = value; }
        }
        /// <summary>
        /// 是否包含阴影
        /// </summary>
        public bool Shadow
        {
            get{return _shadow;}
            set{ _shadow = value;}
        }
       
  
        /// <summary>
        /// red(0,255)
        /// </summary>
        public int Red
        {
            get { return _red; }
            set { _red = value; }
        }
        /// <summary>
        /// green(0,255)
        /// </summary>
        public int Green
        {
            get { return _green; }
            set { _green = value; }
        }
        /// <summary>
        /// blue(0,255)
        /// </summary>
        public int Blue
        {
            get { return _blue; }
            set { _blue = value; }
        }

        /// <summary>
        /// 背景图片
        /// </summary>
        public string BackgroundImage
        {
            set{_backgroundImage = value;}
        }
       
        /// <summary>
        /// 绘制图片的开始位置x
        /// </summary>
        public int Left
        {
            set { _left = value; }
        }       
        /// <summary>
        /// 绘制图片的开始位置y
        /// </summary>
        public int Top
        {
            set { _top = value; }
        }      
        /// <summary>
        /// 生成图像的路径
        /// </summary>
        public string ResultImage
        {
            set { _resultImage = value; }
            get { return _resultImage; }
        }    
        /// <summary>
        /// 要绘制的图片内容
        /// </summary>
        public string Text
        {
            set { _text = value; }
        }      
        /// <summary>
        /// 生成图片的宽度
        /// </summary>
        public int Width
        {
            set { _width = value; }
            get { return _width; }
        }    
        /// <summary>
        /// 生成图像的高度
        /// </summary>
        public int Height
        {
            set { _height = value; }
            get { return _height; }
        }      
        /// <summary>
        /// 是否自适应
        /// </summary>
        public bool Adaptable 
        {
            set { _adaptable = value; }
            get { return _adaptable; }
        }
        /// <summary>
        /// 图片背景色
        /// </summary>
        public Color BgColor
        {
            set { _bgColor = value; }
            get { return _bgColor; }
        }  
        /// <summary>
        /// 生成质量
        /// </summary>
        public long Quality
        {
            set { _quality = value; }
            get { return _quality; }
        }
        /// <summary>
        /// 生成图片
        /// </summary>
        /// <returns>bool</returns>
        public bool Create()
        {            
            try
            {
                Bitmap image;
                Graphics graph;
                // Trim means a path of only spaces also selects the blank canvas.
                if (_backgroundImage.Trim() == "")
                {
                    // Canvas size comes from Width and Height; a zero or negative size makes the
                    // Bitmap constructor throw, so Create returns false.
                    image = new Bitmap(_width, _height, PixelFormat.Format32bppArgb);
                    graph = Graphics.FromImage(image);
                    graph.Clear(_bgColor);
                }
                else
                {
                    // The copy gives a 32-bit bitmap that Graphics.FromImage can draw on even when
                    // the file uses an indexed pixel format; the canvas takes the file's size, and
                    // Width and Height are not used.
                    image = new Bitmap(Image.FromFile(_backgroundImage)); 
                    graph = Graphics.FromImage(image);
                }

                //设置画布的描绘质量
                graph.SmoothingMode = SmoothingMode.HighQuality;
                //设置插值模式
                graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graph.CompositingQuality = CompositingQuality.HighQuality;                 
                Font f = new Font(_fontFamily, _fontSize, _fontStyle);//a new font

                SizeF sizef = graph.MeasureString(_text, f);
                // Example: at size 14, _text measuring 340 px on a 300 px canvas tries 13, 12 and
                // so on until it measures 300 px or less. Text that never fits drives the size to
                // 0, the Font constructor throws, and Create returns false. Only _text is
                // measured, not the three lines that are drawn.
                while (_adaptable && sizef.Width > image.Width)
                {
                    _fontSize--;
                    f = new Font(_fontFamily, _fontSize, _fontStyle);
                    sizef = graph.MeasureString(_text, f);
                }
                Brush penColor = new SolidBrush(Color.FromArgb(_alpha, _red, _green, _blue)); 
               
                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Near; 
                if (_shadow)
                {
                    // The shadow is drawn 2 px right and 1 px down from the caller's Left and Top,
                    // in black at alpha 90, before those positions are reset.
                    Brush blackBrush = new SolidBrush(Color.FromArgb(90, 0, 0, 0));    //创建阴影画刷
                    graph.DrawString(_text, f, blackBrush, _left + 2, _top + 1);       //绘制阴影
                }
                 // The lines always start at x 10 and y 10, 40 and 70, a fixed 30 px apart
                 // whatever the font size; on the default 100 px canvas the mobile line starts 30
                 // px above the bottom edge.
                 _left = 10;
                _top = 10;
                graph.DrawString("姓名：" + _name, f, penColor, new PointF(_left, _top), sf); 
                _top = 40;
                graph.DrawString("Email：" + _email, f, penColor, new PointF(_left, _top), sf); 
                _top = 70;
                graph.DrawString("手机号：" + _mobile, f, penColor, new PointF(_left, _top), sf);    

                // Always JPEG, whatever the extension of _resultImage.
                image.Save(_resultImage, ImageFormat.Jpeg);
                image.Dispose();
                graph.Dispose();
                return true;
            }
            catch
            {
                // Every failure, from a missing background file to an out-of-range color or an
                // unwritable path, ends here as false with no detail.
                return false;
            }
        }
    }
}
