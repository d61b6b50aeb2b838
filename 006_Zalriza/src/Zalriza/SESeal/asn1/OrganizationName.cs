/*
 * Wraps an organization name as an ASN.1 sequence of an object identifier followed by a
 * UTF8String. A public constructor fills both parts from a string. GetInstance parses an existing
 * sequence instead, and ToAsn1Object writes the pair back out in DER form.
 */
using Org.BouncyCastle.Asn1;

namespace Zalriza.SESeal.asn1
{
    public class OrganizationName : Asn1Encodable
    {
        private DerObjectIdentifier organizationName;
        private DerUtf8String data;

        public OrganizationName(string d)
        {
            this.organizationName = new DerObjectIdentifier("2.5.4.10");
            this.data = new DerUtf8String(d);
        }

        public string getData()
        {
            return data == null ? "" : data.GetString();
        }

        /// <summary>
        /// Reads the identifier at index 0 and the UTF-8 value at index 1. A sequence of any other
        /// length falls back to the default identifier and a null value.
        /// </summary>
        private OrganizationName(Asn1Sequence seq)
        {
            if (seq.Count == 2)
            {
                this.organizationName = DerObjectIdentifier.GetInstance(seq[0]);
                this.data = DerUtf8String.GetInstance(seq[1]);
            }
            else
            {
                this.organizationName = new DerObjectIdentifier("2.5.4.10");
                this.data = null;
            }
        }

        public static OrganizationName GetInstance(object obj)
        {
            // Hands back an existing instance unchanged and maps null to null. Anything else goes
            // through Asn1Sequence.GetInstance before parsing.
            if (obj is OrganizationName)
                return (OrganizationName)obj;
            else if (obj == null)
                return null;

            return new OrganizationName(Asn1Sequence.GetInstance(obj));
        }

        public override Asn1Object ToAsn1Object()
        {
            // The element order matches the private constructor, so encoding and parsing
            // round-trip.
            return new DerSequence(new Asn1Encodable[] { organizationName, data });
        }
    }
}
