// Stand-in for SM3Digest.CreateZ, which no BouncyCastle release has: the SM2 Z value of GB/T 32918,
// SM3(ENTL || ID || a || b || xG || yG || xA || yA), as a C# 14 extension member.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC;

namespace Org.BouncyCastle.Crypto.Digests
{
    public static class SM3DigestExtensions
    {
        extension(SM3Digest)
        {
            // digest 用完后已复位, 调用方可接着计算 SM3(Z || M)
            public static byte[] CreateZ(IDigest digest, ECPublicKeyParameters pubKey, byte[] userId)
            {
                digest.Reset();
                int entl = userId.Length * 8;
                digest.Update((byte)(entl >> 8));
                digest.Update((byte)entl);
                digest.BlockUpdate(userId, 0, userId.Length);
                ECDomainParameters p = pubKey.Parameters;
                ECPoint g = p.G.Normalize(), q = pubKey.Q.Normalize();
                foreach (ECFieldElement e in new[] { p.Curve.A, p.Curve.B, g.AffineXCoord, g.AffineYCoord, q.AffineXCoord, q.AffineYCoord })
                {
                    byte[] b = e.GetEncoded();
                    digest.BlockUpdate(b, 0, b.Length);
                }
                byte[] z = new byte[digest.GetDigestSize()];
                digest.DoFinal(z, 0);
                return z;
            }
        }
    }
}
