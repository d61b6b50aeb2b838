/*
 * Wraps an object identifier as a two-element ASN.1 sequence: a fixed type identifier followed by
 * a set whose single member is the identifier value. The public constructor builds the pair from a
 * dotted identifier string. GetInstance parses an existing sequence, and ToAsn1Object writes the
 * same type-then-set order that the parser reads back.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace Zalriza.SESeal.asn1
{
    [Serializable]
    public class ContentType : Asn1Encodable
    {
        /// <summary>
        /// Set to the fixed identifier when built from a string; when parsed, it holds whatever the
        /// first sequence element contains.
        /// </summary>
        private DerObjectIdentifier contentType = null;
        private Asn1Set dataSet = null;
        private DerObjectIdentifier data = null;

        public ContentType(String d)
        {
            this.contentType = new DerObjectIdentifier("1.2.840.113549.1.9.3");
            this.data = new DerObjectIdentifier(d);
            this.dataSet = new DerSet(data);
        }
        public String getData()
        {
            // Returns an empty string when no value was parsed, for example after reading a
            // sequence that did not have exactly two elements.
            return data == null ? "" : data.Id;
        }
        /// <summary>
        /// Only a two-element sequence is read, and only the first member of the set becomes the
        /// value. For any other count, the fixed identifier is kept and dataSet and data stay null.
        /// </summary>
        private ContentType(Asn1Sequence seq)
        {
            if (seq.Count == 2)
            {
                this.contentType = DerObjectIdentifier.GetInstance(seq[0]);
                this.dataSet = Asn1Set.GetInstance(seq[1]);
                if (dataSet != null)
                {
                    this.data = DerObjectIdentifier.GetInstance(dataSet[0]);
                }
            }
            else
            {
                this.contentType = new DerObjectIdentifier("1.2.840.113549.1.9.3");
            }
        }
        /// <summary>
        /// An existing instance is returned as is and null gives null; anything else goes through
        /// Asn1Sequence.GetInstance and the private parser.
        /// </summary>
        public static new ContentType GetInstance(object obj)
        {
            if (obj is ContentType)
            {
                return (ContentType)obj;
            }
            if (obj == null)
            {
                return null;
            }
            return new ContentType(Asn1Sequence.GetInstance(obj));
        }


        public override Asn1Object ToAsn1Object()
        {
            return new DerSequence(new Asn1Encodable[]
        {
            this.contentType,
            this.dataSet,
        });
        }
    }
}
