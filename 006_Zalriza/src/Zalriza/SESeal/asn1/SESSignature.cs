/*
 * Pairs the to-be-signed content with its signature bit string as a two-element ASN.1 sequence,
 * and loads or writes that content through XML. The loaders fill the TBSSign instance created by
 * the default constructor in place and return numeric codes: 0 means success, 3 means the TBSSign
 * load reported failure, and 9 means an exception occurred. The XML writers emit only the
 * to-be-signed part.
 */
using System;
using Org.BouncyCastle.Asn1;
using System.Xml;
using Zalriza.Common;

namespace Zalriza.SESeal.asn1
{
	[Serializable]
	public class SESSignature : Asn1Encodable
	{
		public TBSSign toSign;
		/// <summary>
		/// Signature bits; the Signature property exposes them as Base64 text.
		/// </summary>
		DerBitString signature;
		//For eSign
		public String Signature
		{
			get
			{
				if (signature != null)
					return Convert.ToBase64String(signature.GetOctets());
				else
					return "";
			}
			set
			{
				signature = new DerBitString(Convert.FromBase64String(value));
			}
		}
		public override Asn1Object ToAsn1Object()
		{
			return new DerSequence(new Asn1Encodable[]
			{
				this.toSign,
				this.signature
			});
		}
		public static new SESSignature GetInstance(Asn1TaggedObject obj, bool explicitly)
		{
			return SESSignature.GetInstance(Asn1Sequence.GetInstance(obj, explicitly));
		}
		public static new SESSignature GetInstance(object obj)
		{
			if (obj is SESSignature)
			{
				return (SESSignature)obj;
			}
			if (obj == null)
			{
				return null;
			}
			return new SESSignature(Asn1Sequence.GetInstance(obj));
		}
		/// <summary>
		/// Requires exactly two elements, the to-be-signed part followed by the signature; any
		/// other count throws ArgumentException.
		/// </summary>
		private SESSignature(Asn1Sequence seq)
		{
			if (seq.Count != 2)
			{
				throw new ArgumentException("Bad sequence size: " + seq.Count);
			}
			//tbsSign
			this.toSign = TBSSign.GetInstance(seq[0]);
			//SIG
			this.signature = DerBitString.GetInstance(seq[1]);
		}
		public SESSignature(TBSSign toSign, DerBitString signature)
		{
			this.toSign=toSign;
			this.signature = signature;
		}
		public SESSignature(TBSSign toSign, byte[] signature)
		{
			this.toSign = toSign;
			this.signature=new DerBitString(signature);
		}
		public SESSignature()
		{
			// Creates an empty TBSSign so the LoadByXML overloads can fill it; the signature stays
			// null.
			this.toSign=new TBSSign();
		}
		public int LoadByXML(string signData, XmlElement wmEle)
		{
			return LoadByXML(signData, wmEle, 0);
		}
		
		/// <summary>
		/// The argument is Base64 of UTF-8 XML. Only the to-be-signed part is loaded, and any
		/// signature element is not read.
		/// </summary>
		public int LoadByXMLStringBase64(string signDataBase64, XmlElement wmEle, int isBlock)
		{
			try
			{
				byte[] signDataByte = Convert.FromBase64String(signDataBase64);
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(System.Text.Encoding.UTF8.GetString(signDataByte));
				XmlElement root = xmlDoc.DocumentElement;
				if(this.toSign.LoadByXML(root,wmEle,isBlock)>0)
				{
					return 3;
				}
			}
			catch (Exception ex)
			{
				MyLog.WritLog("SESSignature类中,函数LoadByXML异常:" + ex.Message);
				return 9;
			}
			return 0;
		}
		/// <summary>
		/// Parses raw XML text, then reads the signature element after the to-be-signed part. A
		/// failure to decode the signature text is caught and returns 9.
		/// </summary>
		public int LoadByXML(string signData, XmlElement wmEle, int isBlock)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(signData);
				
				XmlElement documentElement = xmlDoc.DocumentElement;
				
				if (this.toSign.LoadByXML(documentElement, wmEle, isBlock) > 0)
				{
					return 3;
				}
				
				string _signature = XmlUtil.GetElementText(documentElement, "signature");
				this.Signature =_signature;
			}
			catch (Exception ex)
			{
				MyLog.WritLog("SESSignature类中,函数LoadByXML异常:" + ex.Message);
				return 9;
			}
			return 0;
		}
		/// <summary>
		/// Same steps as the string overload, but works on an element that has already been parsed.
		/// </summary>
		public int LoadByXML(XmlElement documentElement, XmlElement wmEle, int isBlock)
		{
			try
			{
				if (this.toSign.LoadByXML(documentElement, wmEle, isBlock) > 0)
				{
					return 3;
				}

				string _signature = XmlUtil.GetElementText(documentElement, "signature");
				this.Signature = _signature;
			}
			catch (Exception ex)
			{
				MyLog.WritLog("SESSignature类中,函数LoadByXML异常:" + ex.Message);
				return 9;
			}
			return 0;
		}
		/// <summary>
		/// The element is owned by a private XmlDocument, so another document must import it before
		/// appending it. The signature is not included.
		/// </summary>
		public XmlElement ToXML()
		{
			XmlDocument xmlDoc = new XmlDocument();
			XmlElement sesSignature = xmlDoc.CreateElement("SESSignature");
			sesSignature.AppendChild(this.toSign.ToXML(xmlDoc));
			return sesSignature;
		}

        public string ToXMLString()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // The root here is named SESeal, while ToXML names its root SESSignature.
            XmlElement sesSignature = xmlDoc.CreateElement("SESeal");
            sesSignature.AppendChild(this.toSign.ToXML(xmlDoc));
            return sesSignature.OuterXml;
        }
	}
}
