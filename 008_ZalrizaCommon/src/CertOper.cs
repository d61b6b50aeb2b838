using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Zalriza.Common
{
    /// <summary>
    /// 证书操作: 本机证书、SHA1、RSA验签、HMAC
    /// </summary>
    public class CertOper
    {
        /// <summary>
        /// 读取本机个人证书库(My)中带私钥的证书
        /// </summary>
        public static string GetMyCertBase64()
        {
            // Only the current user's store is searched, not the local machine's.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // Returns the first certificate with a private key in store order. Validity period
                // and key usage are not checked.
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (!cert.HasPrivateKey)
                        continue;
                    // Callers parse these field names. ValidTime joins NotBefore and NotAfter with
                    // "至", in local time.
                    return "{\"Code\":0, \"Reason\":\"获取成功\",  \"CertSN\":\"" + cert.SerialNumber + "\",  \"CertCN\":\"" + cert.GetNameInfo(X509NameType.SimpleName, false)
                        + "\",  \"SubjectName\":\"" + cert.Subject + "\",  \"ValidTime\":\"" + cert.NotBefore.ToString("yyyy-MM-dd") + "至" + cert.NotAfter.ToString("yyyy-MM-dd")
                        + "\",  \"CertRawData\":\"" + Convert.ToBase64String(cert.RawData) + "\"}";
                }
            }
            finally
            {
                // The store is also closed on the early return from inside the loop.
                store.Close();
            }
            return "{\"Code\":-1, \"Reason\":\"没有找到本地证书\"}";
        }

        /// <summary>
        /// SHA1摘要
        /// </summary>
        public static byte[] ComputeHash(byte[] data)
        {
            using (SHA1 sha1 = SHA1.Create())
                return sha1.ComputeHash(data);
        }

        /// <summary>
        /// 用证书公钥验证SHA1withRSA签名
        /// </summary>
        public static bool VerifyRSASign(byte[] cert, byte[] sign, byte[] data)
        {
            // A parse failure or an unusable key throws to the caller; false only means the
            // signature did not match.
            Org.BouncyCastle.X509.X509Certificate bccert = new X509CertificateParser().ReadCertificate(cert);
            Org.BouncyCastle.Crypto.ISigner signer = SignerUtilities.GetSigner("SHA1withRSA");
            signer.Init(false, bccert.GetPublicKey());
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(sign);
        }

        public static byte[] HMACSHA1_ComputeHash(string key, string data)
        {
            // Key and data are both taken as UTF-8. The result is 20 bytes.
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        }
    }
}
