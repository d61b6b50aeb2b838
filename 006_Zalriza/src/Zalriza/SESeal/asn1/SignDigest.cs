/*
 * Bundles a content type, a signing time and a message digest into one three-element ASN.1
 * sequence. The public constructor wraps raw values in their own encodable types. GetInstance
 * instead parses an existing sequence, letting each part's own GetInstance decode its element.
 * ToAsn1Object writes the three parts back in that fixed order.
 */
using System;
using Org.BouncyCastle.Asn1;

namespace Zalriza.SESeal.asn1
{
    public class SignDigest : Asn1Encodable
    {
        private ContentType contentType;
        private SigningTime signingTime;
        private MessageDigest messageDigest;

        /// <summary>
        /// Each argument is wrapped at once, so the getters return wrapper objects rather than the
        /// raw string, time or byte array.
        /// </summary>
        public SignDigest(string type, DateTime time, byte[] digest)
        {
            this.contentType = new ContentType(type);
            this.signingTime = new SigningTime(time);
            this.messageDigest = new MessageDigest(digest);
        }

        public ContentType getContentType()
        {
            return contentType;
        }

        public SigningTime getSigningTime()
        {
            return signingTime;
        }

        public MessageDigest getMessageDigest()
        {
            return messageDigest;
        }


        /// <summary>
        /// Parts are read by position: 0 is the content type, 1 the signing time and 2 the digest.
        /// Any length other than three leaves all three getters returning null.
        /// </summary>
        private SignDigest(Asn1Sequence seq)
        {
            if (seq.Count == 3)
            {
                this.contentType = ContentType.GetInstance(seq[0]);
                this.signingTime = SigningTime.GetInstance(seq[1]);
                this.messageDigest = MessageDigest.GetInstance(seq[2]);
            }
            else
            {
                this.contentType = null;
                this.signingTime = null;
                this.messageDigest = null;
            }
        }

        /// <summary>
        /// Gives back the same instance when passed one and null for null. Otherwise it converts
        /// the input to a sequence and parses it.
        /// </summary>
        public static SignDigest GetInstance(object obj)
        {
            if (obj is SignDigest)
                return (SignDigest)obj;
            else if (obj == null)
                return null;

            return new SignDigest(Asn1Sequence.GetInstance(obj));
        }

        public override Asn1Object ToAsn1Object()
        {


            // Keeps the same order the private constructor reads, so an encoded value parses back
            // into matching parts.
            return new DerSequence(new Asn1Encodable[] { contentType, signingTime, messageDigest });

        }

    }
}
