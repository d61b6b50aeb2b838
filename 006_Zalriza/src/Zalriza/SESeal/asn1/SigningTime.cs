/*
 * Wraps a signing time as a two-element ASN.1 sequence: a fixed type identifier followed by a set
 * holding one UTCTime value. The public constructor builds it from a DateTime. GetInstance parses
 * an existing sequence, and ToAsn1Object writes the identifier and the set in the order the parser
 * reads back.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace Zalriza.SESeal.asn1
{
    public class SigningTime : Asn1Encodable
    {
        private DerObjectIdentifier signingTime = null;
        private Asn1Set dataSet = null;
        private Asn1UtcTime time = null;

        public SigningTime(DateTime t)
        {
            this.signingTime = new DerObjectIdentifier("1.2.840.113549.1.9.5");
            // UTCTime stores a two-digit year, and 2049 is passed as the largest year that the two
            // digits may stand for.
            this.time = new DerUtcTime(t, 2049);
            this.dataSet = new DerSet(time);
        }
        public DateTime? getTime()
        {
            // Returns null when no time was parsed, for example from a sequence that did not have
            // two elements.
            return time == null ? (DateTime?)null : time.ToDateTime();
        }
        /// <summary>
        /// Only a two-element sequence is read, taking the first member of the set as the time. For
        /// other counts, the fixed identifier is kept and the set and time stay null.
        /// </summary>
        private SigningTime(Asn1Sequence seq)
        {
            if (seq.Count == 2)
            {
                this.signingTime = DerObjectIdentifier.GetInstance(seq[0]);
                this.dataSet = Asn1Set.GetInstance(seq[1]);
                if (dataSet != null)
                {
                    this.time = DerUtcTime.GetInstance(dataSet[0]);
                }
            }
            else
            {
                this.signingTime = new DerObjectIdentifier("1.2.840.113549.1.9.5");
            }
        }
        /// <summary>
        /// Returns an existing instance unchanged and null for null; any other input goes through
        /// Asn1Sequence.GetInstance.
        /// </summary>
        public static new SigningTime GetInstance(object obj)
        {
            if (obj is SigningTime)
            {
                return (SigningTime)obj;
            }
            if (obj == null)
            {
                return null;
            }
            return new SigningTime(Asn1Sequence.GetInstance(obj));
        }
        public override Asn1Object ToAsn1Object()
        {
            return new DerSequence(new Asn1Encodable[]
                {
                    signingTime,
                    dataSet,
                });
        }
    }
}
