using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalriza.License;
using Zalriza.SESeal;
using Zalriza.SESeal.asn1;

namespace Zalriza.Tests
{
    /// <summary>Seals and SM2 signatures made on the emulated USB key of stubs/ZySESeal.</summary>
    public class ZySESealTests
    {
        static readonly string Dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "libZySESeal.so");

        static string FirstDevice()
        {
            byte[] devs = new byte[256];
            Assert.Equal(0, CardApi.ListHWByDll(new StringBuilder(Dll), devs));
            Ukey.lastUserPinCode = "123456"; // the stand-in key's user PIN (README)
            return Encoding.UTF8.GetString(devs).Split('\0')[0];
        }

        [Fact]
        public void KeySignatureVerifiesAndFailsAfterOneByteChanges()
        {
            byte[] data = Encoding.UTF8.GetBytes("合同第1页"), sig = new byte[128], cert;
            uint n = 128;
            using (Ukey key = new Ukey(FirstDevice(), Dll))
            {
                Assert.Equal(0, key.UKeySignature(key.ContainerName.ToString(), data, data.Length, sig, ref n));
                cert = key.certData;
            }

            Assert.Equal(1, CardApi.VerifySM2Signature(sig, data, data.Length, cert, cert.Length));
            data[2] ^= 1;
            Assert.NotEqual(1, CardApi.VerifySM2Signature(sig, data, data.Length, cert, cert.Length));
        }

        [Fact]
        public void SealMadeFromTheTemplateStoredOnTheKeyAndReadBack()
        {
            string dev = FirstDevice(), con;
            using (Ukey key = new Ukey(dev, Dll))
                con = key.ContainerName.ToString();
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), end = DateTime.Now.AddYears(3).ToString("yyyy-MM-dd HH:mm:ss");
            string xml = string.Format(SESealOper.GetSealInfoDataFormat("ZY"), "3201000000001", 1, "测试公章", "", "", now, now, end, "",
                "png", "iVBORw0KGgo=", 40, 40, "", "", "", "", "测试公司", "", "", 40, 40, "", "", "");

            JObject info = JObject.Parse(SESealOper.SESeal_EncodeSESealInfo(dev, Dll, con, xml));
            JObject made = JObject.Parse(SESealOper.SESeal_MakeSESeal(dev, Dll, con, (string)info["Data"]));
            Assert.Equal(0, (int)made["Code"]);
            Assert.Equal(0, (int)JObject.Parse(SESealOper.SESeal_DownloadSESealASN(dev, Dll, (string)made["Data"]))["Code"]);
            JObject back = JObject.Parse(SESealOper.SESeal_GetUsbKeySESealJson(dev, Dll));
            Assert.Equal("测试公司", (string)back.SelectToken("Data.root.esealInfo.extDatas.PhysicalSealInfo.enterprise"));

            byte[] der = Convert.FromBase64String((string)made["Data"]);
            SESSeal seal = SESSeal.GetInstance(der);
            Assert.Equal("3201000000001", seal.esealInfo.EsID);
            Assert.Equal(40, seal.esealInfo.picture.Width);
            Assert.Equal(0, CardApi.SESealParse_VerifySESealASNData(der, der.Length));
            der[der.Length / 3] ^= 1;
            Assert.NotEqual(0, CardApi.SESealParse_VerifySESealASNData(der, der.Length));
        }
    }
}
