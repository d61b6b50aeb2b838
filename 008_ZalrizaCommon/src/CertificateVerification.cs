using System;
using System.Collections.Generic;
using Org.BouncyCastle.X509;

namespace Zalriza.Common
{
    public class CertificateVerification
    {
        /// <summary>
        /// 验证证书有效期和吊销列表
        /// </summary>
        /// <returns>null正常, 否则为原因(含"expired"或"revoked")</returns>
        public static string VerifyCertificate(X509Certificate cert, ICollection<X509Crl> crls, DateTime time)
        {
            try
            {
                // The time is converted to UTC before the check; a DateTime of unspecified kind is
                // treated as local.
                cert.CheckValidity(time.ToUniversalTime());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            // With null crls only the validity period is checked.
            if (crls != null)
            {
                foreach (X509Crl crl in crls)
                {
                    // Only CRLs from the same issuer DN count, and the first one that lists the
                    // certificate decides.
                    if (crl.IssuerDN.Equivalent(cert.IssuerDN) && crl.IsRevoked(cert))
                        return "certificate revoked on " + crl.GetRevokedCertificate(cert.SerialNumber).RevocationDate;
                }
            }
            return null;
        }
    }
}
