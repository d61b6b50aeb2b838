using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalriza.License;
using Zalriza.SESeal;

namespace Zalriza.Tests
{
    /// <summary>The USB key through Ukey, on the emulated key of stubs/ZySESeal (user PIN 123456).</summary>
    public class UkeyTests
    {
        const string Dev = "ZySESeal-UKey", Dll = "libZySESeal.so", Con = "ZySESealCon", Pin = "123456";

        [Fact]
        public void LoginReadsTheSealWithTheRightPinOnly()
        {
            // Login reports a seal ID only after one is downloaded onto the key.
            Assert.Contains("\"Code\":0", SESealOper.SESeal_DownloadSealInfo(Dev, Dll, "<esealInfo><esID>3201000000001</esID></esealInfo>"));

            JObject bad = JObject.Parse(SESealOper.CertLoginByPassword(Dev, Dll, Con, "000000"));
            JObject ok = JObject.Parse(SESealOper.CertLoginByPassword(Dev, Dll, Con, Pin));

            Assert.Equal(-1, (int)bad["Code"]);
            Assert.Contains("PIN码输入错误", (string)bad["Reason"]);
            Assert.Equal(0, (int)ok["Code"]);
            Assert.Equal("3201000000001", (string)ok["SESealID"]);
        }

        [Fact]
        public void KeySignatureVerifiesWithItsCertificate()
        {
            // The signing call takes no PIN, so the PIN goes into this static field first, with no
            // login in this test.
            Ukey.lastUserPinCode = Pin;
            JObject res = JObject.Parse(SESealOper.UKeySignedData(Dev, Dll, Con, "合同正文"));
            string sig = (string)res["Data"], cert = (string)res["SignCertBase64"];

            Assert.Equal(0, (int)res["Code"]);
            Assert.Contains("\"Code\":0", SESealOper.VerifySignedData(cert, "合同正文", sig));
            // One added character must make the same signature fail.
            Assert.Contains("\"Code\":-1", SESealOper.VerifySignedData(cert, "合同正文!", sig));
        }

        // Issuing a licence needs the maker's key, which the client lacks; one written onto the key without it is not taken.
        [Fact]
        public void LicenceIsNeitherIssuedNorTakenWithoutTheMakersKey()
        {
            string serial;
            SESealOper.SESeal_DownloadSealInfo(Dev, Dll, "<esealInfo><esID>3201000000001</esID></esealInfo>");
            using (Ukey key = new Ukey(Dev, Dll))
            {
                serial = key.ReadSerialId();
                Assert.ThrowsAny<Exception>(() => key.WriteRegisterInformationXml("<ZySignature/>"));
            }
            // The licence carries the key's own serial, so a refusal can rest only on the missing
            // maker's signature.
            byte[] xml = Encoding.UTF8.GetBytes("<ZySignature><products><pdf name=\"pdf\" level=\"旗舰版\" validStart=\"\" validEnd=\"\" /></products><ukey><serialNumber>"
                + serial + "</serialNumber><user><id>1</id><name>a</name><company>b</company><position /><direction /><extra /></user></ukey></ZySignature>");
            IntPtr h = IntPtr.Zero;
            Assert.Equal(0, CardApi.ConnectDevByDll(Encoding.UTF8.GetBytes(Dev), new StringBuilder(Dll), ref h));
            // Written straight through CardApi, skipping the check that made the Ukey write throw;
            // the 128-byte block stands where a maker's signature would go.
            Assert.Equal(0, CardApi.WriteCommonFileToUKey(h, 12, xml, (uint)xml.Length));
            Assert.Equal(0, CardApi.WriteCommonFileToUKey(h, 13, new byte[128], 128));
            CardApi.DisconnectDevAndRelease(h);

            JObject login = JObject.Parse(SESealOper.CertLoginByPassword(Dev, Dll, Con, Pin));
            PdfSignLib.PdfSignImpl pdf = new PdfSignLib.PdfSignImpl();
            pdf.SetSystemConfig("<root><skfDllFile>" + Dll + "</skfDllFile></root>");
            JObject auth = JObject.Parse(pdf.CheckSignAuth("<root><sealSignModel>1</sealSignModel></root>"));

            // Neither login nor the sign-auth check takes the written licence.
            Assert.Equal("", (string)login["ProductAuth"]);
            Assert.NotEqual(0, (int)auth["Code"]);
        }
    }
}
