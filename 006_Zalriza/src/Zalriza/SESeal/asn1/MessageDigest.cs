/*
 * Wraps a byte array as a two-element ASN.1 sequence: a fixed type identifier followed by a set
 * holding the bytes as an octet string. The public constructor builds it from raw bytes.
 * GetInstance parses an existing sequence, and ToAsn1Object writes the identifier and the set in
 * the order the parser expects.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace Zalriza.SESeal.asn1
{
    public class MessageDigest : Asn1Encodable
    {
        private DerObjectIdentifier messageDigest = null;
        private Asn1Set dataSet = null;
        /// <summary>
        /// Holds the single octet string taken from the set; it is the source of getData.
        /// </summary>
        private Asn1OctetString data = null;

        public MessageDigest(byte[] d)
        {
            this.messageDigest = new DerObjectIdentifier("1.2.840.113549.1.9.4");
            this.data = new DerOctetString(d);
            this.dataSet = new DerSet(data);
        }
        public byte[] getData()
        {
            // Returns null rather than an empty array when nothing was parsed, so callers must
            // check before using the length.
            return data == null ? null : data.GetOctets();
        }
        /// <summary>
        /// Reads only a sequence of exactly two elements, taking the first member of the set as the
        /// bytes. Any other count keeps the fixed identifier and leaves both the set and the bytes
        /// null.
        /// </summary>
        private MessageDigest(Asn1Sequence seq)
        {
            if (seq.Count == 2)
            {
                this.messageDigest = DerObjectIdentifier.GetInstance(seq[0]);
                this.dataSet = Asn1Set.GetInstance(seq[1]);
                if (dataSet != null)
                {
                    this.data = Asn1OctetString.GetInstance(dataSet[0]);
                }
            }
            else
            {
                this.messageDigest = new DerObjectIdentifier("1.2.840.113549.1.9.4");
            }
        }
        /// <summary>
        /// Returns an existing instance unchanged and null for null; any other input is converted
        /// with Asn1Sequence.GetInstance before parsing.
        /// </summary>
        public static new MessageDigest GetInstance(object obj)
        {
            if (obj is MessageDigest)
            {
                return (MessageDigest)obj;
            }
            if (obj == null)
            {
                return null;
            }
            return new MessageDigest(Asn1Sequence.GetInstance(obj));
        }

        public override Asn1Object ToAsn1Object()
        {
            return new DerSequence(new Asn1Encodable[]
        {
            messageDigest,
            dataSet,
        });
        }
    }
}
