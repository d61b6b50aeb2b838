// Stand-in for the cloud service's seal maker: GM/T 0031 seals, built with the project's seal
// structures (Zalriza.SESeal.asn1) and signed by the server's seal-maker key.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Zalriza.SESeal.asn1;

namespace SignServer
{
    public partial class Server
    {
        /// <summary>A new seal of the type (1 stamp, 2 handwritten from the image) for the account, or null.</summary>
        Seal MakeSeal(Account acc, int type, byte[] image)
        {
            try
            {
                byte[] png = image ?? Stamp(acc.Name);
                string code;
                lock (rnd) code = "ZT" + DateTime.Now.ToString("yyyyMMddHHmmss") + rnd.Next(1000, 9999);
                DateTime now = DateTime.Now;
                var picture = SESESPictureInfo.GetInstance(new DerSequence(new DerIA5String("png"),
                    new DerOctetString(png), new DerInteger(40), new DerInteger(type == 1 ? 40 : 20)));
                var ext = new SESESData();
                ext.physicalSealInfo.phySealCode = code;
                ext.physicalSealInfo.phySealName = acc.Name;
                ext.physicalSealInfo.enterprise = "Zalriza Test";
                string name = (type == 1 ? "印章 " : "批注 ") + acc.Name;
                var info = new SESSealInfo(new SESHeader("ES", 4, "ZalrizaTestSignServer"), code,
                    new SESESPropertyInfo(type, name, new[] { acc.Cert.GetEncoded() }, now, now, now.AddYears(1)),
                    picture, Encoding.UTF8.GetBytes(ext.ToXMLString(new XmlDocument())));
                ISigner signer = SignerUtilities.GetSigner("SM3WITHSM2");
                signer.Init(true, Pki.MakerKey);
                byte[] tbs = info.GetDerEncoded();
                signer.BlockUpdate(tbs, 0, tbs.Length);
                var seal = new SESSeal(info, new SESSignInfo(Pki.MakerCert.GetEncoded(), GMObjectIdentifiers.sm2sign_with_sm3.Id, signer.GenerateSignature()));
                var made = new Seal
                {
                    Code = code, Owner = acc.Name, Type = type,
                    XmlB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(seal.ToXMLString())),
                    ImageMd5 = BitConverter.ToString(MD5.Create().ComputeHash(png)).Replace("-", "").ToLower()
                };
                lock (seals) seals[code] = made;
                Log("  made seal " + code + " (" + name + ")");
                return made;
            }
            catch (Exception ex)
            {
                Log("  seal for " + acc.Name + " failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>A round red stamp with the text, as PNG.</summary>
        static byte[] Stamp(string text)
        {
            using (var bmp = new Bitmap(200, 200))
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(Color.Red, 8))
            using (var font = new Font(FontFamily.GenericSansSerif, 16, FontStyle.Bold))
            using (var ms = new MemoryStream())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawEllipse(pen, 8, 8, 184, 184);
                g.DrawString(text, font, Brushes.Red, new RectangleF(0, 0, 200, 200),
                    new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
