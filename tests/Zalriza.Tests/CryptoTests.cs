using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalriza.Common;
using Zalriza.SESeal;

namespace Zalriza.Tests
{
    public class CryptoTests
    {
        // LocalCertSignData signs with the local test key; VerifySignedData checks it with GetLocalSignCert's certificate.
        [Fact]
        public void LocalTestKeySignatureVerifiesAndTamperedDataFails()
        {
            string cert = (string)JObject.Parse(SESealOper.GetLocalSignCert())["Data"];
            string sig = (string)JObject.Parse(SESealOper.LocalCertSignData("待签名数据"))["Data"];

            Assert.Contains("\"Code\":0", SESealOper.VerifySignedData(cert, "待签名数据", sig));
            // A single appended "!" is enough to make the same signature fail.
            Assert.Contains("\"Code\":-1", SESealOper.VerifySignedData(cert, "待签名数据!", sig));
        }

        [Fact]
        public void CertificateValidOnlyInsideItsPeriod()
        {
            var cert = new X509Certificate2(SM2CertOper.GetSM2TestPublickey());

            // One day inside and one day past the period.
            Assert.True(SM2CertOper.VerifyCertValid(cert, cert.NotBefore.AddDays(1)));
            Assert.False(SM2CertOper.VerifyCertValid(cert, cert.NotAfter.AddDays(1)));
        }

        // ImageWaterMark.Create on a blank canvas of the default size, its Text's shadow set 200 px to the right
        [Fact]
        public void WaterMarkShowsItsThreeLinesAndNoShadowUnasked()
        {
            string file = Path.GetTempFileName();
            Assert.True(new ImageWaterMark { Text = "水印", Left = 200, Shadow = false, Name = "张", Email = "e", Mobile = "1", ResultImage = file }.Create());
            using (var bmp = new Bitmap(file))
            {
                // True if any pixel of the box [x0, x1) by [y0, y1) has brightness under 0.9.
                Func<int, int, int, int, bool> ink = (x0, x1, y0, y1) =>
                    Enumerable.Range(x0, x1 - x0).Any(x => Enumerable.Range(y0, y1 - y0).Any(y => bmp.GetPixel(x, y).GetBrightness() < 0.9));
                Assert.True(ink(0, 150, 70, 95));       // the third line, 手机号
                Assert.False(ink(150, 300, 0, 30));     // no shadow
            }
        }
    }
}
