using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using PdfSignLib.Properties;

namespace Zalriza.Common
{
    /// <summary>
    /// SM2证书操作: 签名验签、有效期、根证书和吊销列表
    /// </summary>
    public class SM2CertOper
    {
        /// <summary>
        /// Built once for the class and shared by every signing call.
        /// </summary>
        private static readonly ECDomainParameters sm2Domain = new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1"));

        /// <summary>
        /// 验签用的用户标识, 与LocalCertSignData签名时相同
        /// </summary>
        private const string VerifyUserId = "sesealca";

        /// <summary>
        /// 本地测试证书(DER)
        /// </summary>
        public static byte[] GetSM2TestPublickey()
        {
            return Convert.FromBase64String(Resource.SM2TestPublickey);
        }

        /// <summary>
        /// 本地测试证书的私钥(32字节)
        /// </summary>
        public static byte[] GetSM2TestPrivatekey()
        {
            return Hex.Decode(Resource.SM2TestPrivatekey);
        }

        /// <summary>
        /// SM2签名(SM3withSM2, DER编码)
        /// </summary>
        public static byte[] SignatureSM2(byte[] data, byte[] priKey, string userId)
        {
            SM2Signer signer = new SM2Signer();
            // The key bytes are read as an unsigned big-endian number, so a first byte of 0x80 or
            // more is not taken as negative.
            ECPrivateKeyParameters key = new ECPrivateKeyParameters(new BigInteger(1, priKey), sm2Domain);
            // The user ID goes into the SM3 digest, so the verifier must use the same ID bytes or
            // a correct signature still fails.
            signer.Init(true, new ParametersWithID(key, Encoding.UTF8.GetBytes(userId)));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// 用证书公钥验证SM2签名
        /// </summary>
        public static bool VerifySM2(byte[] data, byte[] sig, byte[] cert)
        {
            Org.BouncyCastle.X509.X509Certificate bccert = new X509CertificateParser().ReadCertificate(cert);
            // UKey签名为ECCSIGNATUREBLOB(r在32-63字节, s在96-127字节), 用标准用户ID; 本地证书签名为DER, 用本地用户ID
            bool ukeySig = sig.Length == 128;
            // SM2Signer only verifies DER SEQUENCE{r, s}. Each value fills the low 32 bytes of its
            // 64-byte field, so bytes 0-31 and 64-95 are never read.
            if (ukeySig) sig = new DerSequence(new DerInteger(new BigInteger(1, sig, 32, 32)), new DerInteger(new BigInteger(1, sig, 96, 32))).GetDerEncoded();
            SM2Signer signer = new SM2Signer();
            signer.Init(false, new ParametersWithID(bccert.GetPublicKey(), Encoding.UTF8.GetBytes(ukeySig ? "1234567812345678" : VerifyUserId)));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(sig);
        }

        /// <summary>
        /// 证书在指定时间是否在有效期内
        /// </summary>
        public static bool VerifyCertValid(X509Certificate2 cert, DateTime tm)
        {
            // Both ends are inclusive. X509Certificate2 gives NotBefore and NotAfter in local
            // time, so tm should be local too.
            return cert.NotBefore <= tm && tm <= cert.NotAfter;
        }

        public static bool VerifyDatetimeValid(DateTime start, DateTime end, DateTime tm)
        {
            return start <= tm && tm <= end;
        }

        /// <summary>
        /// 已知CA: 名称, 根证书(PEM), 吊销列表地址
        /// </summary>
        private static string[][] CaList()
        {
            // FindCA takes the first entry whose subject matches, so order matters. An empty third
            // field means there is no CRL address. GetString gives null when the resource is
            // missing.
            return new string[][]
            {
                new string[] { "ROOTCA", Resource.ROOTCA, Resource.ResourceManager.GetString("ROOTCA_CRL") },
                new string[] { "BJCA_SM2_ROOT", Resource.BJCA_SM2_ROOT, Resource.BJCA_SM2_CRL },
                new string[] { "BJCA_SM2_ROOTCA", Resource.BJCA_SM2_ROOTCA, Resource.BJCA_SM2_CRL },
                new string[] { "HNCA_SM2_ROOT", Resource.HNCA_SM2_ROOT, Resource.HNCA_SM2_CRL },
                new string[] { "TWCX_SM2_CENTERCA", Resource.TWCX_SM2_CENTERCA, Resource.TWCX_SM2_CRL },
                new string[] { "TWCX_SM2_ROOTCA", Resource.TWCX_SM2_ROOTCA, Resource.TWCX_SM2_CRL },
                new string[] { "TWCX_RSA_CENTERCA", Resource.TWCX_RSA_CENTERCA, "" },
                new string[] { "TwRootCA", Resource.TwRootCA, "" },
                new string[] { "天威诚信数字认证中心CA", Resource.天威诚信数字认证中心CA, "" },
                new string[] { "天威诚信数字认证中心根CA", Resource.天威诚信数字认证中心根CA, "" },
            };
        }

        /// <summary>
        /// 按主题DN查找CA, 找不到返回null
        /// </summary>
        private static string[] FindCA(string dn)
        {
            X509Name name = new X509Name(dn);
            foreach (string[] ca in CaList())
            {
                // CAs whose certificate resource is empty or missing are skipped.
                if (string.IsNullOrEmpty(ca[1]))
                    continue;
                // The PEM is parsed again on every lookup. A malformed resource throws out of
                // FindCA rather than being skipped.
                Org.BouncyCastle.X509.X509Certificate root = new X509CertificateParser().ReadCertificate(Encoding.UTF8.GetBytes(ca[1]));
                // Names are matched as parsed X509 names, not as raw DN strings.
                if (root.SubjectDN.Equivalent(name))
                    return ca;
            }
            return null;
        }

        /// <summary>
        /// 取签发者的根证书(PEM), 未知返回""
        /// </summary>
        public static string GetCertRoot(string issuerDN)
        {
            string[] ca = FindCA(issuerDN);
            return ca == null ? "" : ca[1];
        }

        /// <summary>
        /// 签发者吊销列表的本地文件
        /// </summary>
        public static string GetCACrlFile(X509Certificate2 cert)
        {
            string[] ca = FindCA(cert.IssuerName.Name);
            // Each CA gets its own file name, so entries that share a CRL address still use
            // separate files.
            return ca == null ? "" : Path.Combine(Path.GetTempPath(), ca[0] + ".crl");
        }

        /// <summary>
        /// 下载签发者的吊销列表到文件
        /// </summary>
        public static bool DownloadCACrlFile(string dn, string file)
        {
            string[] ca = FindCA(dn);
            // A CA without a CRL address counts as a failed download.
            if (ca == null || string.IsNullOrEmpty(ca[2]))
                return false;
            try
            {
                using (WebClient client = new WebClient())
                    client.DownloadFile(ca[2], file);
                // Any exception, such as a bad address or an unwritable path, is logged and gives
                // false.
                return File.Exists(file);
            }
            catch (Exception ex)
            {
                MyLog.WritLog("下载吊销列表失败:" + ca[2] + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lower-case hex, two digits per byte, no separators.
        /// </summary>
        public static string HexEncode(byte[] data)
        {
            return Hex.ToHexString(data);
        }
    }
}
