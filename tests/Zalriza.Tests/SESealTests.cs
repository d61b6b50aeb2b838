using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using Xunit;
using Zalriza.SESeal.asn1;

namespace Zalriza.Tests
{
    public class SESealTests
    {
        [Fact]
        public void PictureReadBackWithWidthAndHeight()
        {
            var ms = new MemoryStream();
            using (var bmp = new Bitmap(80, 40)) bmp.Save(ms, ImageFormat.Png);
            var doc = new XmlDocument();
            doc.LoadXml("<esealInfo><picture><type>png</type><data>" + Convert.ToBase64String(ms.ToArray())
                + "</data><width>40</width><height>20</height></picture></esealInfo>");
            var pic = new SESESPictureInfo();
            Assert.Equal(0, pic.LoadByXML(doc.DocumentElement, null, 0));

            var back = SESESPictureInfo.GetInstance(pic.GetDerEncoded());
            Assert.Equal(new[] { 40, 20 }, new[] { back.Width, back.Height });
            var img = back.GetImage();
            Assert.Equal(40 * 72 / 25.4f, img.ScaledWidth, 2);
            Assert.Equal(20 * 72 / 25.4f, img.ScaledHeight, 2);
            var pieces = back.GetImage(2); // 骑缝章
            Assert.Equal(2, pieces.Count);
            Assert.Equal(40f, pieces[1].Width);
        }
    }
}
