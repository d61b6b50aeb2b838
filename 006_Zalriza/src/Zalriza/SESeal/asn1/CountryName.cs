/*
 * Models a two-part ASN.1 sequence holding an object identifier and a PrintableString value. An
 * instance is built from a plain string, or parsed from an existing sequence through GetInstance,
 * and ToAsn1Object encodes it back as a DER sequence.
 */
using Org.BouncyCastle.Asn1;

namespace Zalriza.SESeal.asn1
{
    public class CountryName : Asn1Encodable
    {
        private DerObjectIdentifier countryName;
        private DerPrintableString data;

        public CountryName(string d)
        {
            this.countryName = new DerObjectIdentifier("2.5.4.6");
            this.data = new DerPrintableString(d);
        }

        public string getData()
        {
            // Returns an empty string when a parsed sequence had the wrong length and so left the
            // value null.
            return data == null ? "" : data.GetString();
        }

        private CountryName(Asn1Sequence seq)
        {
            // Only a two-element sequence is read. Any other count keeps the default identifier
            // with no value and raises no error.
            if (seq.Count == 2)
            {
                this.countryName = DerObjectIdentifier.GetInstance(seq[0]);
                this.data = DerPrintableString.GetInstance(seq[1]);
            }
            else
            {
                this.countryName = new DerObjectIdentifier("2.5.4.6");
                this.data = null;
            }
        }

        public static CountryName GetInstance(object obj)
        {
            if (obj is CountryName)
                return (CountryName)obj;
            else if (obj == null)
                return null;

            return new CountryName(Asn1Sequence.GetInstance(obj));
        }


        public override Asn1Object ToAsn1Object()
        {
            // Writes the identifier first and the value second, the same order the parsing
            // constructor reads.
            return new DerSequence(new Asn1Encodable[] { countryName, data });
        }
    }
}
