/*
 * Describes a watermark that is either text (type 1) or an image file (type 2), loads its settings
 * from XML, and draws it onto a Graphics surface of a given size. LoadByXML checks that the field
 * required by the chosen type is present before it reads colour values. DrawWaterMark then
 * dispatches to the text or image routine according to type, and those routines read content,
 * imgPath and the colour fields.
 */
using System;
using Org.BouncyCastle.Asn1;
using System.Xml;
using Zalriza.Common;
using System.Drawing;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.IO;

namespace Zalriza.SESeal.asn1
{
	[Serializable]
	public class SESWaterMark
	{
		public int type = 1;
		public int Type
		{
			get
			{
				return type;
			}
		}
		public string content;
		public string imgPath;
		public int red;
		public int green;
		public int blue;
		/// <summary>
		/// Returns 2 for a null element, or when the field needed by the type is missing: content
		/// for type 1, imgPath for type 2. Returns 1 when a number fails to parse. Empty elements
		/// keep the values the fields already hold.
		/// </summary>
		public int LoadByXML(XmlElement wmEle)
		{
			try
			{
				if (wmEle == null)
				{
					return 2;
				}
				string wmType = XmlUtil.GetElementText(wmEle, "type");

				if (!string.IsNullOrEmpty(wmType))
				{
					type = Convert.ToInt32(wmType);
				}
				string wmContent= XmlUtil.GetElementText(wmEle, "content");
				if (!string.IsNullOrEmpty(wmContent))
				{
					content = wmContent;
				}

				if (type == 1 && string.IsNullOrEmpty(content))
				{
					//text watermark
					return 2;
				}
				string wmImgPath = XmlUtil.GetElementText(wmEle, "imgPath");
				if (!string.IsNullOrEmpty(wmImgPath))
				{
					imgPath = wmImgPath;
				}
				if (type == 2 && string.IsNullOrEmpty(imgPath))
				{
					//image watermark
					return 2;
				}
				string _red = XmlUtil.GetElementText(wmEle, "red");
				if (!string.IsNullOrEmpty(_red))
				{
					red = Convert.ToInt32(_red);
				}
				string _green = XmlUtil.GetElementText(wmEle, "green");
				if (!string.IsNullOrEmpty(_green))
				{
					green = Convert.ToInt32(_green);
				}
				string _blue = XmlUtil.GetElementText(wmEle, "blue");
				if (!string.IsNullOrEmpty(_blue))
				{
					blue = Convert.ToInt32(_blue);
				}

			}
			catch (Exception)
			{
				return 1;
			}
			return 0;
		}
		public void DrawWaterMark(Graphics grap,int width,int height,ImageAttributes imageAtt)
		{
			if (type == 1)
			{
				DrawWMString(grap, width, height);
			}
			if (type == 2)
			{
				DrawWMImage(grap, width, height, imageAtt);
			}
		}
		public void DrawWMString(Graphics grap,int width,int height)
		{
			// Font sizes are tried from largest to smallest, and the first whose measured width is
			// below width is kept. If none fits, the loop ends on size 4. For example, with width
			// 300, a string measuring 280 at 40 points is drawn at 40.
			int[] sizes = new int[] { 90, 80, 70, 60, 50, 48, 46, 44, 42, 40, 38, 36, 34, 32, 30, 28, 26, 24, 22, 20, 18, 16, 14, 12, 10, 8, 6, 4 };
			Font crFont = null;
			SizeF crSize = new SizeF();
			for (int i = 0; i < sizes.Length; i++)
			{
				crFont?.Dispose();
				crFont = new Font("Arial Black", sizes[i], FontStyle.Bold);
				crSize = grap.MeasureString(content, crFont);
				if ((ushort)crSize.Width < (ushort)width)
				{
					break;
				}
			}
			// An alpha of 50 out of 255 makes the text translucent. The text is then centred both
			// horizontally and vertically.
			Brush crBrush = new SolidBrush(Color.FromArgb(50, red,green,blue));
			grap.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

			grap.DrawString(content, crFont, crBrush, (width - crSize.Width) / 2, height/2-crSize.Height/2,
				StringFormat.GenericDefault);
			crFont.Dispose();
			crBrush.Dispose();
		}
		public void DrawWMImage(Graphics grap, int width, int height, ImageAttributes imageAtt)
		{
			// A missing file draws nothing.
			if (File.Exists(imgPath))
			{
				using (Image imgWaterMark = Image.FromFile(imgPath))//background watermark image
				{
					Bitmap bmpTemp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
					Graphics grTemp = Graphics.FromImage(bmpTemp);
					// The image is scaled into the top-left quarter of a temporary bitmap, and
					// white is then made transparent.
					grTemp.DrawImage(imgWaterMark, new Rectangle(0, 0, width / 2, height / 2), new Rectangle(0, 0, imgWaterMark.Width, imgWaterMark.Height), GraphicsUnit.Pixel);
					grTemp.Dispose();
					bmpTemp.MakeTransparent(Color.White);
					// A square of side height/2 is cut from the temporary bitmap and drawn at
					// (height/4, height/4); for example, height 200 gives a 100 by 100 image at
					// (50, 50).
					grap.DrawImage(bmpTemp, new Rectangle(height / 4, height / 4, height / 2, height / 2), 0, 0, height / 2, height / 2, GraphicsUnit.Pixel, imageAtt);
					bmpTemp.Dispose();
					imgWaterMark.Dispose();
				}
			}
		}
	}
}
