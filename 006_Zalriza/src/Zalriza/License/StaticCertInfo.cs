using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Zalriza.License.Properties;

namespace Zalriza.License
{
    /// <summary>
    /// 软证书授权信息(.lic文件): 证书、私钥、印章及用户信息, 由厂商签署
    /// </summary>
    [Serializable]
    public class StaticCertInfo
    {
        public byte[] Cert;
        public byte[] PriKey;
        public string CertPassword;
        public byte[] PictureData;
        public byte[] SESeal;
        public byte[] SerialID;
        public string UserID;
        public string UserName;
        public string Company;
        public string Position;
        public string Direction;
        public string ExtraInfo;
        /// <summary>
        /// 厂商对证书和印章(Cert后接SESeal)的SHA1签名
        /// </summary>
        public byte[] Secret;

        /// <summary>
        /// 用厂商的验证公钥检查签名; 没有公钥或签名不符时授权无效
        /// </summary>
        public bool IsValidate()
        {
            // Any failure, such as a null Cert, SESeal or Secret or an unreadable key resource,
            // makes the license invalid instead of propagating.
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(Resources.ValidationPublicKey);
                // The signed payload is the Cert bytes followed directly by the SESeal bytes with
                // no separator, so this order must match the signer.
                byte[] data = new byte[Cert.Length + SESeal.Length];
                Cert.CopyTo(data, 0);
                SESeal.CopyTo(data, Cert.Length);
                return rsa.VerifyData(data, "SHA1", Secret);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    internal class StaticCertInfoBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only StaticCertInfo, matched by exact full type name, may be deserialized;
            // assemblyName is ignored, and any other type aborts with SerializationException.
            Type result = typeof(StaticCertInfo).FullName == typeName ? typeof(StaticCertInfo) : null;
            if (result == null)
            {
                throw new SerializationException(string.Format("不支持的证书授权信息类型[{0}]", typeName));
            }
            return result;
        }
    }
}
