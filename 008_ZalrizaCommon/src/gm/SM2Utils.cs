using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Zalriza.Common.gm
{
    public class SM2Utils
    {
        /// <summary>
        /// SM2公钥加密, 公钥为04||x||y, 密文为C1C3C2
        /// </summary>
        public static byte[] SM2Encrypt_bykey(byte[] publicKey, byte[] data)
        {
            ECDomainParameters domain = new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1"));
            // DecodePoint also accepts a compressed key. Bytes that are not a point on the curve
            // throw.
            ECPublicKeyParameters key = new ECPublicKeyParameters(domain.Curve.DecodePoint(publicKey), domain);
            SM2Engine engine = new SM2Engine(SM2Engine.Mode.C1C3C2);
            // A fresh random is used on each call, so equal inputs encrypt differently. The output
            // is 97 bytes longer than data: a 65-byte C1 plus a 32-byte C3.
            engine.Init(true, new ParametersWithRandom(key, new SecureRandom()));
            return engine.ProcessBlock(data, 0, data.Length);
        }
    }
}
