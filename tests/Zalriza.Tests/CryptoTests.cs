using System;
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
            Assert.Contains("\"Code\":-1", SESealOper.VerifySignedData(cert, "待签名数据!", sig));
        }

        [Fact]
        public void CertificateValidOnlyInsideItsPeriod()
        {
            var cert = new X509Certificate2(SM2CertOper.GetSM2TestPublickey());

            Assert.True(SM2CertOper.VerifyCertValid(cert, cert.NotBefore.AddDays(1)));
            Assert.False(SM2CertOper.VerifyCertValid(cert, cert.NotAfter.AddDays(1)));
        }
    }
}
