/*
 * Holds an ASN.1 value made of two INTEGERs, r and s, followed by a hash OCTET STRING and a cipher
 * OCTET STRING, encoded with BouncyCastle as a DER SEQUENCE in that order. It can be built from
 * the four parts, sliced out of a fixed-layout byte buffer by CreateInstance, or parsed from an
 * encoded sequence through GetInstance. The getters return each part as raw bytes.
 */
using Org.BouncyCastle.Asn1;
using System;
using Zalriza.Common;

namespace Zalriza.SESeal.asn1
{
    public class EncryptCipherInfo : Asn1Encodable
    {
        public EncryptCipherInfo(byte[] r, byte[] s, byte[] hash, byte[] cipher)
        {
            // The coordinates are unsigned big-endian integers; GetR/GetS give them back as 32 bytes.
            this.r = new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, r));
            this.s = new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, s));
            this.hash = new DerOctetString(hash);
            this.cipher = new DerOctetString(cipher);
        }

        public static EncryptCipherInfo CreateInstance(byte[] cipherData)
        {
            // The buffer must hold at least 180 bytes. r comes from bytes 0–31, s from 64–95, hash
            // from 128–159 and cipher from 164–179; the bytes in between are skipped.
            byte[] r = new byte[32];
            byte[] s = new byte[32];
            byte[] hash = new byte[32];
            byte[] cipher = new byte[16];//CipherTextLen = 16
            for (int i = 0; i < 32; i++)
            {
                r[i] = cipherData[i];
                s[i] = cipherData[i + 64];
                hash[i] = cipherData[i + 64 + 64];
            }
            for (int i = 0; i < 16; i++)
                cipher[i] = cipherData[i + 64 + 64 + 32 + 4];
            return new EncryptCipherInfo(r, s, hash, cipher);
        }
        public override Asn1Object ToAsn1Object()
        {
            return new DerSequence(r, s, hash,cipher);
        }

        public static EncryptCipherInfo GetInstance(Asn1TaggedObject obj, bool explicitly)
        {
            // explicitly is passed to Asn1Sequence.GetInstance to choose between explicit and
            // implicit tagging of the wrapped sequence.
            return GetInstance(Asn1Sequence.GetInstance(obj, explicitly));
        }

        private EncryptCipherInfo(Asn1Sequence seq)
        {
            // Exactly four elements are accepted, in the order ToAsn1Object writes them.
            if ((seq.Count != 4))
            {
                throw new ArgumentException("Bad sequence size: " + seq.Count.ToString());
            }
            r = DerInteger.GetInstance(seq[0]);
            s = DerInteger.GetInstance(seq[1]);
            hash = (DerOctetString)Asn1OctetString.GetInstance(seq[2]);
            cipher = (DerOctetString)Asn1OctetString.GetInstance(seq[3]);
        }

        public static EncryptCipherInfo GetInstance(Object obj)
        {
            // An existing instance is returned as is and null gives null; anything else must
            // convert to an Asn1Sequence.
            if (obj is EncryptCipherInfo)
                return (EncryptCipherInfo)obj;
            else if (obj == null)
                return null;
            return new EncryptCipherInfo(Asn1Sequence.GetInstance(obj));
        }
        public byte[] GetR()
        { 
            // DER drops leading zero bytes from the integer, and AsUnsignedByteArray left-pads
            // them back so the result has a fixed length.
            if (this.r != null)
                return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, this.r.PositiveValue);
            return null;
        }
        public byte[] GetS()
        {
            if (this.s != null)
                return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, this.s.PositiveValue);
            return null;
        }
        public byte[] GetHash()
        {
            if (this.hash != null)
                return this.hash.GetOctets();
            return null;
        }
        public byte[] GetCipher()
        {
            if (this.cipher != null)
                return this.cipher.GetOctets();
            return null;
        }
        DerInteger r;
        DerInteger s;
        DerOctetString hash;
        DerOctetString cipher;
    }
}
