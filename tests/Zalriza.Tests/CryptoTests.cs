using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using Zalriza.Common;

namespace Zalriza.Tests
{
    public class CryptoTests
    {
        // LocalCertSignData signs with the local test key; VerifySignedData checks it with GetLocalSignCert's certificate.
        [Fact]
        public void LocalTestKeySignatureVerifiesAndTamperedDataFails()
        {
            byte[] data = Encoding.UTF8.GetBytes("待签名数据");
            byte[] sig = SM2CertOper.SignatureSM2(data, SM2CertOper.GetSM2TestPrivatekey(), "sesealca");

            Assert.True(SM2CertOper.VerifySM2(data, sig, SM2CertOper.GetSM2TestPublickey()));
            Assert.False(SM2CertOper.VerifySM2(Encoding.UTF8.GetBytes("待签名数据!"), sig, SM2CertOper.GetSM2TestPublickey()));
        }

        [Fact]
        public void CertificateValidOnlyInsideItsPeriod()
        {
            var cert = new X509Certificate2(SM2CertOper.GetSM2TestPublickey());

            Assert.True(SM2CertOper.VerifyCertValid(cert, cert.NotBefore.AddDays(1)));
            Assert.False(SM2CertOper.VerifyCertValid(cert, cert.NotAfter.AddDays(1)));
        }

        [Fact]
        public void CertificateOnIssuersCrlIsRevoked()
        {
            var bccert = new X509CertificateParser().ReadCertificate(SM2CertOper.GetSM2TestPublickey());
            var kpg = new ECKeyPairGenerator();
            kpg.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, new SecureRandom()));
            AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();
            var gen = new X509V2CrlGenerator();
            gen.SetIssuerDN(bccert.IssuerDN);
            gen.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
            gen.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            gen.AddCrlEntry(bccert.SerialNumber, DateTime.UtcNow.AddHours(-1), CrlReason.KeyCompromise);
            X509Crl crl = gen.Generate(new Asn1SignatureFactory("SM3WITHSM2", kp.Private));

            string ret = CertificateVerification.VerifyCertificate(bccert, new List<X509Crl> { crl }, DateTime.Now);

            Assert.Contains("revoked", ret);
        }
    }
}
