// Stand-in for the sign servers' PKI: certificates issued from the stand-ins' test CA
// (stubs/TestCA), the CA's CRL, the RFC 3161 timestamp service and the cloud PKCS#7 signing.
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace SignServer
{
    public class Pki
    {
        static readonly SecureRandom random = new SecureRandom();
        public readonly X509Certificate CaCert;
        readonly AsymmetricKeyParameter caKey;
        readonly AsymmetricKeyParameter tsaKey;
        readonly X509Certificate tsaCert;
        /// <summary>The seal maker's SM2 key and certificate (the signer of the seals this server makes).</summary>
        public readonly AsymmetricKeyParameter MakerKey;
        public readonly X509Certificate MakerCert;
        long serial = DateTime.UtcNow.Ticks / 10000;
        public readonly List<BigInteger> Revoked = new List<BigInteger>();

        public Pki(string caDir)
        {
            CaCert = (X509Certificate)ReadPem(Path.Combine(caDir, "ca.crt.pem"));
            caKey = (AsymmetricKeyParameter)ReadPem(Path.Combine(caDir, "ca.key.pem"));
            AsymmetricCipherKeyPair tsa = NewKey(false);
            tsaKey = tsa.Private;
            tsaCert = Issue("CN=Zalriza Test TSA,O=Zalriza Test,C=CN", tsa.Public, true);
            AsymmetricCipherKeyPair maker = NewKey(true);
            MakerKey = maker.Private;
            MakerCert = Issue("CN=Zalriza Test Seal Maker,O=Zalriza Test,C=CN", maker.Public, false);
        }

        static object ReadPem(string file)
        {
            using (var r = new StreamReader(file))
                return new PemReader(r).ReadObject();
        }

        /// <summary>SM2 key (sm2p256v1) or RSA 2048 key.</summary>
        public static AsymmetricCipherKeyPair NewKey(bool sm2)
        {
            IAsymmetricCipherKeyPairGenerator g;
            if (sm2)
            {
                g = new ECKeyPairGenerator();
                g.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, random));
            }
            else
            {
                g = new RsaKeyPairGenerator();
                g.Init(new KeyGenerationParameters(random, 2048));
            }
            return g.GenerateKeyPair();
        }

        /// <summary>A certificate for the key, signed by the test CA with SM3withSM2, one year valid.</summary>
        public X509Certificate Issue(string subject, AsymmetricKeyParameter pub, bool tsa)
        {
            var gen = new X509V3CertificateGenerator();
            lock (this) gen.SetSerialNumber(BigInteger.ValueOf(++serial));
            gen.SetIssuerDN(CaCert.SubjectDN);
            gen.SetSubjectDN(new X509Name(subject));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(pub);
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            if (tsa)
                gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            else
                gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            return gen.Generate(new Asn1SignatureFactory("SM3WITHSM2", caKey, random));
        }

        /// <summary>The CA's CRL (DER), signed now, valid for one day.</summary>
        public byte[] Crl()
        {
            var gen = new X509V2CrlGenerator();
            gen.SetIssuerDN(CaCert.SubjectDN);
            gen.SetThisUpdate(DateTime.UtcNow);
            gen.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            // Each entry gets this CRL's issue time as its revocation date and keyCompromise as
            // its reason, whereas a CA's CRL records when and why each certificate was actually
            // revoked.
            lock (Revoked)
                foreach (BigInteger sn in Revoked)
                    gen.AddCrlEntry(sn, DateTime.UtcNow, CrlReason.KeyCompromise);
            return gen.Generate(new Asn1SignatureFactory("SM3WITHSM2", caKey, random)).GetEncoded();
        }

        /// <summary>RFC 3161: answers a TimeStampReq (DER) with a TimeStampResp (DER) signed by the TSA key.</summary>
        public byte[] TimeStamp(byte[] reqDer)
        {
            var req = new TimeStampRequest(reqDer);
            var tokenGen = new TimeStampTokenGenerator(tsaKey, tsaCert, CmsSignedGenerator.DigestSha256, "1.2.156.1.4337");
            tokenGen.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCert, CaCert }));
            var respGen = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed);
            BigInteger sn;
            lock (this) sn = BigInteger.ValueOf(++serial);
            return respGen.Generate(req, sn, DateTime.UtcNow).GetEncoded();
        }

        /// <summary>
        /// Detached PKCS#7 SignedData over a digest the client computed: the signed attributes carry
        /// the given digest as messageDigest and are signed with the account's key.
        /// </summary>
        public static byte[] SignDigest(byte[] digest, AsymmetricKeyParameter key, X509Certificate cert)
        {
            string alg = key is ECPrivateKeyParameters ? "SM3WITHSM2" : digest.Length == 20 ? "SHA1WITHRSA" : "SHA256WITHRSA";
            var attrs = new Dictionary<DerObjectIdentifier, object>();
            attrs[CmsAttributes.MessageDigest] = new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(digest)));
            var signer = new SignerInfoGeneratorBuilder()
                .WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(new Org.BouncyCastle.Asn1.Cms.AttributeTable(attrs)))
                .Build(new Asn1SignatureFactory(alg, key, random), cert);
            var gen = new CmsSignedDataGenerator();
            gen.AddSignerInfoGenerator(signer);
            gen.AddCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            return gen.Generate(new CmsProcessableByteArray(new byte[0]), false).GetEncoded("DER");
        }
    }
}
