using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Zalriza.Common;

namespace Zalriza.SESeal.asn1
{
    /// <summary>
    /// 印章图像信息
    /// SES_ESPictrueInfo ::= SEQUENCE {
    ///     type   IA5String,     -- 图像类型，如 png、jpg、gif、bmp
    ///     data   OCTET STRING,  -- 图像数据
    ///     width  INTEGER,       -- 显示宽度（毫米）
    ///     height INTEGER        -- 显示高度（毫米）
    /// }
    /// XML: &lt;picture&gt;&lt;type/&gt;&lt;data/&gt;(Base64)&lt;width/&gt;&lt;height/&gt;&lt;/picture&gt;
    /// </summary>
    [Serializable]
    public class SESESPictureInfo : Asn1Encodable
    {
        /// <summary>
        /// Only these four fields are DER-encoded. waterMark, isBlock and projectFlag live only in
        /// memory and are gone after an encode and decode.
        /// </summary>
        private DerIA5String type;
        private DerOctetString data;
        private DerInteger width;
        private DerInteger height;
        private SESWaterMark waterMark;  //水印，未设置时为null
        private int isBlock;             //1：印章遮挡下层内容（保留白底）；0：白色透明
        private int projectFlag;

        public string Type
        {
            // The getters yield "" or 0 for unset fields, so ToXML on a default instance writes
            // empty and zero values.
            get { return type != null ? type.GetString() : ""; }
        }
        /// <summary>
        /// 图像数据，Base64编码
        /// </summary>
        public string Data
        {
            get { return data != null ? Convert.ToBase64String(data.GetOctets()) : ""; }
        }
        public int Width
        {
            get { return width != null ? width.Value.IntValue : 0; }
        }
        public int Height
        {
            get { return height != null ? height.Value.IntValue : 0; }
        }
        public SESESPictureInfo()
        {
        }
        private SESESPictureInfo(Asn1Sequence seq)
        {
            // Exactly four elements, in the order ToAsn1Object writes them; any other count
            // throws.
            if (seq.Count != 4)
            {
                throw new ArgumentException("Bad sequence size: " + seq.Count);
            }
            type = DerIA5String.GetInstance(seq[0]);
            data = (DerOctetString)Asn1OctetString.GetInstance(seq[1]);
            width = DerInteger.GetInstance(seq[2]);
            height = DerInteger.GetInstance(seq[3]);
        }
        public static SESESPictureInfo GetInstance(object obj)
        {
            // The same instance is returned unchanged, and null passes through as null.
            if (obj is SESESPictureInfo)
                return (SESESPictureInfo)obj;
            if (obj == null)
                return null;
            return new SESESPictureInfo(Asn1Sequence.GetInstance(obj));
        }
        public override Asn1Object ToAsn1Object()
        {
            // Keep this order (type, data, width, height) in step with the parsing constructor.
            return new DerSequence(type, data, width, height);
        }
        /// <summary>
        /// 显示宽度（磅，1毫米 = 72/25.4磅）
        /// </summary>
        public float GetWidth()
        {
            // Width is whole millimetres. Example: 40 mm gives 40 * 72 / 25.4 ≈ 113.4 points.
            return Width * 72f / 25.4f;
        }
        /// <summary>
        /// 显示高度（磅）
        /// </summary>
        public float GetHeight()
        {
            return Height * 72f / 25.4f;
        }
        public void SetWidth(int width)
        {
            this.width = new DerInteger(width);
        }
        public void SetHeight(int height)
        {
            this.height = new DerInteger(height);
        }
        public byte[] GetPicData()
        {
            return data != null ? data.GetOctets() : null;
        }
        public void SetPicData(byte[] picData)
        {
            this.data = new DerOctetString(picData);
        }
        public void SetProjectFlag(int nFlag)
        {
            this.projectFlag = nFlag;
        }
        /// <summary>
        /// 从印章信息结点读取picture：2 没有picture结点或数据，1 异常
        /// </summary>
        public int LoadByXML(XmlElement sealInfo, XmlElement wmEle, int isBlock)
        {
            try
            {
                // isBlock and the watermark are set before any check, so they change even when 2
                // is returned.
                this.isBlock = isBlock;
                SESWaterMark wm = new SESWaterMark();
                // A watermark that fails to load, or is absent, does not stop the picture from
                // loading; the picture is just drawn without it.
                this.waterMark = wm.LoadByXML(wmEle) == 0 ? wm : null;
                XmlElement node = XmlUtil.GetElement(sealInfo, "picture");
                // "picture" is tried first, then "SESESPictureInfo".
                if (node == null)
                {
                    node = XmlUtil.GetElement(sealInfo, "SESESPictureInfo");
                    if (node == null)
                    {
                        return 2;
                    }
                }
                string temp = XmlUtil.GetElementText(node, "data");
                // Empty or missing data returns 2 before data, type and size are touched, so an
                // earlier picture stays.
                if (string.IsNullOrEmpty(temp))
                {
                    return 2;
                }
                this.data = new DerOctetString(Convert.FromBase64String(temp));
                // A missing type becomes "". Convert.ToInt32 turns a missing width or height into
                // 0, but non-numeric text throws (result 1) after data and type have already been
                // replaced.
                this.type = new DerIA5String(XmlUtil.GetElementText(node, "type") ?? "");
                this.width = new DerInteger(Convert.ToInt32(XmlUtil.GetElementText(node, "width")));
                this.height = new DerInteger(Convert.ToInt32(XmlUtil.GetElementText(node, "height")));
            }
            catch (Exception ex)
            {
                MyLog.WritLog("SESESPictureInfo类中,函数LoadByXML异常:" + ex.Message);
                return 1;
            }
            return 0;
        }
        public XmlElement ToXML(XmlDocument xmlDoc)
        {
            XmlElement xmlEle = xmlDoc.CreateElement("picture");
            // Same field order as the ASN.1 sequence; data is written as Base64.
            string[,] items = { { "type", Type }, { "data", Data }, { "width", Width.ToString() }, { "height", Height.ToString() } };
            for (int i = 0; i < items.GetLength(0); i++)
            {
                XmlElement ele = xmlDoc.CreateElement(items[i, 0]);
                ele.InnerText = items[i, 1];
                xmlEle.AppendChild(ele);
            }
            return xmlEle;
        }
        /// <summary>
        /// 印章图片（带水印），按显示宽高缩放
        /// </summary>
        public iTextSharp.text.Image GetImage()
        {
            // GetImage(1) gives a one-item list or null, so this returns null on any failure.
            List<iTextSharp.text.Image> list = GetImage(1);
            return list == null ? null : list[0];
        }
        /// <summary>
        /// 灰色印章图片
        /// </summary>
        public iTextSharp.text.Image GetGrayImage()
        {
            List<iTextSharp.text.Image> list = GetGrayImage(1);
            return list == null ? null : list[0];
        }
        /// <summary>
        /// 骑缝章：印章图片按宽度等分为n份
        /// </summary>
        public List<iTextSharp.text.Image> GetImage(int n)
        {
            return GetImages(n, null);
        }
        public List<iTextSharp.text.Image> GetGrayImage(int n)
        {
            // ColorMatrix rows weight the input R, G and B; every output colour gets 0.3R + 0.59G
            // + 0.11B and alpha is kept. Example: pure red (255,0,0) becomes gray ≈ 76.
            float[][] gray = {
                new float[] { 0.3f, 0.3f, 0.3f, 0, 0 },
                new float[] { 0.59f, 0.59f, 0.59f, 0, 0 },
                new float[] { 0.11f, 0.11f, 0.11f, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { 0, 0, 0, 0, 1 } };
            ImageAttributes imageAtt = new ImageAttributes();
            imageAtt.SetColorMatrix(new ColorMatrix(gray));
            return GetImages(n, imageAtt);
        }
        private List<iTextSharp.text.Image> GetImages(int n, ImageAttributes imageAtt)
        {
            try
            {
                byte[] picData = GetPicData();
                // n <= 0 returns null; this also keeps the division into pieces from dividing by
                // zero.
                if (picData == null || n <= 0)
                {
                    return null;
                }
                List<iTextSharp.text.Image> list = new List<iTextSharp.text.Image>();
                // Redrawing onto a new 32bpp ARGB bitmap gives one pixel layout for any input
                // format. The colour matrix, when given, is applied during this draw.
                using (Image src = Image.FromStream(new MemoryStream(picData)))
                using (Bitmap bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.DrawImage(src, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, imageAtt);
                        if (waterMark != null)
                        {
                            // The watermark is drawn after the picture so it lies on top, and it
                            // gets the same attributes, so the gray version passes them on too.
                            waterMark.DrawWaterMark(g, bmp.Width, bmp.Height, imageAtt);
                        }
                    }
                    if (isBlock != 1)
                    {
                        // This runs after the watermark, so white watermark pixels turn
                        // transparent as well. Only exact white is affected.
                        bmp.MakeTransparent(Color.White);
                    }
                    // Integer division drops the leftover columns at the right. Example: 301 px
                    // with n = 3 gives 100 px pieces, and the last column is never used.
                    int pieceWidth = bmp.Width / n;
                    for (int i = 0; i < n; i++)
                    {
                        using (Bitmap piece = bmp.Clone(new Rectangle(i * pieceWidth, 0, pieceWidth, bmp.Height), PixelFormat.Format32bppArgb))
                        using (MemoryStream ms = new MemoryStream())
                        {
                            piece.Save(ms, ImageFormat.Png);
                            iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(ms.ToArray());
                            // Each piece gets 1/n of the display width and the full height, so the
                            // n pieces side by side make up the full seal size. Example: 40 mm and
                            // n = 4 give ≈ 28.35 pt per piece.
                            img.ScaleAbsolute(GetWidth() / n, GetHeight());
                            list.Add(img);
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                // Any failure yields null, not a partial list.
                MyLog.WritLog("SESESPictureInfo类中,获取印章图片异常:" + ex.Message);
                return null;
            }
        }
    }
}
