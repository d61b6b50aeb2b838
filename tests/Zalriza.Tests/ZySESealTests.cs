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

        // A seal made on the key from SESealOper's XML template (Base64 DER).
        static string MakeSeal(string dev, out string con)
        {
            using (Ukey key = new Ukey(dev, Dll))
                con = key.ContainerName.ToString();
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), end = DateTime.Now.AddYears(3).ToString("yyyy-MM-dd HH:mm:ss");
            string xml = string.Format(SESealOper.GetSealInfoDataFormat("ZY"), "3201000000001", 1, "测试公章", "", "", now, now, end, "",
                "png", "iVBORw0KGgo=", 40, 40, "", "", "", "", "测试公司", "", "", 40, 40, "", "", "");
            JObject info = JObject.Parse(SESealOper.SESeal_EncodeSESealInfo(dev, Dll, con, xml));
            JObject made = JObject.Parse(SESealOper.SESeal_MakeSESeal(dev, Dll, con, (string)info["Data"]));
            Assert.Equal(0, (int)made["Code"]);
            return (string)made["Data"];
        }

        // Packed as SESealSign_Signature packs it (its certificate and CRL checks need the CA's CRL server).
        [Fact]
        public void SignatureOverDataVerifiesAndFailsAfterOneByteChanges()
        {
            string dev = FirstDevice();
            byte[] seal = Convert.FromBase64String(MakeSeal(dev, out string con)), data = Encoding.UTF8.GetBytes("合同第1页");
            byte[] hash = new byte[32], tbs = new byte[65536], sig = new byte[512], asn = new byte[65536];
            int tbsLen = tbs.Length, asnLen = asn.Length;
            uint sigLen = 512;
            using (Ukey key = new Ukey(dev, Dll))
            {
                Assert.Equal(1, CardApi.ComputeSM3(key.certData, key.certData.Length, data, data.Length, hash));
                Assert.True(CardApi.SESealParse_TBSSignDataToASN(seal, seal.Length, 1, Encoding.UTF8.GetBytes("2026-12-14 13:00:00"), hash, 32,
                    Encoding.UTF8.GetBytes("{\"dataSize\":\"13\"}"), key.certData, key.certData.Length, 1, ref tbs[0], ref tbsLen));
                Assert.Equal(0, key.UKeySignature(con, tbs, tbsLen, sig, ref sigLen));
            }
            Assert.True(CardApi.SESealParse_SESignatureToASNByUnSign(tbs, tbsLen, sig, (int)sigLen, ref asn[0], ref asnLen));

            Assert.Equal(0, (int)JObject.Parse(SESealOper.SESealSign_Verify(data, data.Length, asn, asnLen))["Code"]);
            asn[asnLen - 5] ^= 1;
            Assert.Equal(-1, (int)JObject.Parse(SESealOper.SESealSign_Verify(data, data.Length, asn, asnLen))["Code"]);
        }

        [Fact]
        public void SealMadeFromTheTemplateStoredOnTheKeyAndReadBack()
        {
            string dev = FirstDevice(), seal = MakeSeal(dev, out string con);
            Assert.Equal(0, (int)JObject.Parse(SESealOper.SESeal_DownloadSESealASN(dev, Dll, seal))["Code"]);
            JObject back = JObject.Parse(SESealOper.SESeal_GetUsbKeySESealJson(dev, Dll));
            Assert.Equal("测试公司", (string)back.SelectToken("Data.root.esealInfo.extDatas.PhysicalSealInfo.enterprise"));

            byte[] der = Convert.FromBase64String(seal);
            Assert.Equal("3201000000001", SESSeal.GetInstance(der).esealInfo.EsID);
            Assert.Equal(0, CardApi.SESealParse_VerifySESealASNData(der, der.Length));
            der[der.Length / 3] ^= 1;
            Assert.NotEqual(0, CardApi.SESealParse_VerifySESealASNData(der, der.Length));
        }
    }
}
