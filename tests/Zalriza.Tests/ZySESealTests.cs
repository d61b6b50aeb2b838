using System;
using System.Text;
using Xunit;
using Zalriza.License;

namespace Zalriza.Tests
{
    /// <summary>The USB key, SM2/SM3 and the seal codec behind CardApi (stand-in stubs/ZySESeal).</summary>
    public class ZySESealTests
    {
        static readonly StringBuilder Driver = new StringBuilder("drivers\\libZySESeal.so");

        static IntPtr Open(out byte[] cert)
        {
            byte[] devs = new byte[256];
            Assert.Equal(0, CardApi.ListHWByDll(Driver, devs));
            IntPtr h = IntPtr.Zero;
            Assert.Equal(0, CardApi.ConnectDevByDll(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(devs).Split('\0')[0]), Driver, ref h));
            uint retry = 0, n = 4096;
            Assert.Equal(0, CardApi.VerifyUserPincode(h, "123456", ref retry));
            cert = new byte[n];
            Assert.Equal(0, CardApi.ReadCertFromUKey(h, new StringBuilder(), cert, ref n));
            Array.Resize(ref cert, (int)n);
            return h;
        }

        static byte[] Sign(IntPtr h, byte[] cert, byte[] data)
        {
            byte[] hash = new byte[32], sig = new byte[128];
            uint n = 128;
            Assert.Equal(1, CardApi.ComputeSM3(cert, cert.Length, data, data.Length, hash));
            Assert.Equal(0, CardApi.ComputeSM2Signature(h, new StringBuilder(), hash, sig, ref n));
            Array.Resize(ref sig, (int)n);
            return sig;
        }

        [Fact]
        public void KeySignatureVerifiesAndFailsAfterOneByteChanges()
        {
            IntPtr h = Open(out byte[] cert);
            byte[] data = Encoding.UTF8.GetBytes("合同第1页");
            byte[] sig = Sign(h, cert, data);
            CardApi.DisconnectDevAndRelease(h);

            Assert.Equal(1, CardApi.VerifySM2Signature(sig, data, data.Length, cert, cert.Length));
            data[2] ^= 1;
            Assert.NotEqual(1, CardApi.VerifySM2Signature(sig, data, data.Length, cert, cert.Length));
        }

        [Fact]
        public void SealMadeOnTheKeyVerifiesAndReadsBack()
        {
            IntPtr h = Open(out byte[] cert);
            string xml = "<eseal><esealInfo><header><sesID>ES</sesID><version>1</version><makerid>ZY</makerid></header>"
                + "<esID>3201000000001</esID><property><type>1</type><name>测试公章</name><certList><cert>" + Convert.ToBase64String(cert)
                + "</cert></certList><createDate>2026-01-01 00:00:00</createDate><validStart>2026-01-01 00:00:00</validStart>"
                + "<validEnd>2030-01-01 00:00:00</validEnd></property><picture><type>png</type><data>iVBORw0KGgo=</data>"
                + "<width>40</width><height>40</height></picture><extDatas><PhysicalSealInfo><enterprise>测试公司</enterprise>"
                + "</PhysicalSealInfo></extDatas></esealInfo></eseal>";
            byte[] info = new byte[65536], seal = new byte[65536], back = new byte[65536];
            int infoLen = info.Length, sealLen = seal.Length;
            Assert.True(CardApi.SESealParse_UnSignSESealXmlToASN(Encoding.UTF8.GetBytes(xml), ref info[0], ref infoLen));
            Array.Resize(ref info, infoLen);
            byte[] sig = Sign(h, cert, info);
            CardApi.DisconnectDevAndRelease(h);
            Assert.True(CardApi.SESealParse_SignSESealToASN(info, infoLen, cert, cert.Length, 1, sig, sig.Length, ref seal[0], ref sealLen));
            Array.Resize(ref seal, sealLen);

            Assert.Equal(0, CardApi.SESealParse_VerifySESealASNData(seal, sealLen));
            Assert.True(CardApi.SESealParse_SESealDataASNToXml(seal, sealLen, ref back[0]));
            string text = Encoding.UTF8.GetString(back).TrimEnd('\0');
            Assert.Contains("<esID>3201000000001</esID>", text);
            Assert.Contains("<enterprise>测试公司</enterprise>", text);

            seal[sealLen / 3] ^= 1;
            Assert.NotEqual(0, CardApi.SESealParse_VerifySESealASNData(seal, sealLen));
        }
    }
}
