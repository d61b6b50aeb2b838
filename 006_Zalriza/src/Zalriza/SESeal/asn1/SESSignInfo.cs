/*
 * Holds a signer's certificate bytes, signature algorithm identifier and signature value, and
 * converts them between a three-element ASN.1 sequence, XML and Base64 text properties. The XML
 * reader and writers use a signInfo element with cert, signatureAlgorithm and signData children.
 * VerifyCertVaild rebuilds an X.509 certificate from the stored bytes and checks it against a
 * given time.
 */
using System;
using Org.BouncyCastle.Asn1;
using System.Xml;
using Zalriza.Common;
using System.Security.Cryptography.X509Certificates;

namespace Zalriza.SESeal.asn1
{
	[Serializable]
	public class SESSignInfo : Asn1Encodable
	{
		/// <summary>
		/// DER certificate bytes, kept as an octet string; VerifyCertVaild parses them directly.
		/// </summary>
		DerOctetString cert;
		DerObjectIdentifier signatureAlgorithm;
		DerBitString signData;
		//For eSign
		public String Cert
		{
			get
			{
				if (cert != null)
					return Convert.ToBase64String(cert.GetOctets());
				else
					return "";
			}
			set
			{
				// Setters throw on malformed Base64 text; the algorithm setter throws on an
				// invalid dotted identifier.
				cert = new DerOctetString(Convert.FromBase64String(value));
			}
		}
		public String SignatureAlgorithm
		{
			get
			{
				if (signatureAlgorithm != null)
					return signatureAlgorithm.Id;
				else
					return "";
			}
			set
			{
				signatureAlgorithm = new DerObjectIdentifier(value);
			}
		}
		public String SignData
		{
			get
			{
				if (signData != null)
					return Convert.ToBase64String(signData.GetOctets());
				else
					return "";
			}
			set
			{
				signData = new DerBitString(Convert.FromBase64String(value));
			}
		}

		public override Asn1Object ToAsn1Object()
		{
			return new DerSequence(new Asn1Encodable[]
			{
				cert,
				signatureAlgorithm,
				signData
			});
		}
		public static new SESSignInfo GetInstance(Asn1TaggedObject obj, bool explicitly)
		{
			return SESSignInfo.GetInstance(Asn1Sequence.GetInstance(obj, explicitly));
		}
		public static new SESSignInfo GetInstance(object obj)
		{
			if (obj is SESSignInfo)
			{
				return (SESSignInfo)obj;
			}
			if (obj == null)
			{
				return null;
			}
			return new SESSignInfo(Asn1Sequence.GetInstance(obj));
		}
		public SESSignInfo()
		{
		}
		/// <summary>
		/// Requires exactly three elements, in the order certificate, algorithm, signature; any
		/// other count throws ArgumentException.
		/// </summary>
		private SESSignInfo(Asn1Sequence seq)
		{
			if (seq.Count != 3)
			{
				throw new ArgumentException("Bad sequence size: " + seq.Count);
			}
			this.cert = (DerOctetString)Asn1OctetString.GetInstance(seq[0]);
			this.signatureAlgorithm = DerObjectIdentifier.GetInstance(seq[1]);
			this.signData = DerBitString.GetInstance(seq[2]);
		}
		public SESSignInfo(DerOctetString cert, DerObjectIdentifier signatureAlgorithm, DerBitString signData)//新建电子印章签名
		{
			this.cert=cert;
			this.signatureAlgorithm = signatureAlgorithm;
			this.signData = signData;
		}
		public SESSignInfo(byte[] cert,string signatureAlgorithm,byte[] signData)//新建电子印章签名
		{
			this.cert=new DerOctetString(cert);
			this.signatureAlgorithm = new DerObjectIdentifier(signatureAlgorithm);
			this.signData = new DerBitString(signData);
		}
		/// <summary>
		/// A missing signInfo element returns 0 and leaves all fields untouched. Fields are
		/// replaced one at a time, so a decode error returns 1 after earlier fields may already
		/// have changed; for example, a good cert followed by a bad identifier leaves the new cert
		/// in place.
		/// </summary>
		public int LoadByXML(XmlElement root)
		{
			try
			{
				XmlElement node = XmlUtil.GetElement(root, "signInfo");
				if (node == null)
				{
					return 0;
				}

				string _cert = XmlUtil.GetElementText(node, "cert");
				this.cert = new DerOctetString(System.Convert.FromBase64String(_cert));

				string s_algorithm = XmlUtil.GetElementText(node, "signatureAlgorithm");
				this.signatureAlgorithm = new DerObjectIdentifier(s_algorithm);

				string _signature = XmlUtil.GetElementText(node, "signData");
				this.signData = new DerBitString(System.Convert.FromBase64String(_signature));
			}
			catch (Exception)
			{
				return 1;
			}
			return 0;
		}
		public XmlElement ToXML(XmlDocument xmlDoc)
		{
			XmlElement eltSignInfo = xmlDoc.CreateElement("signInfo");
			XmlElement eltCert = xmlDoc.CreateElement("cert");
			// Null fields are written as empty text, so a default-constructed instance still
			// serialises.
			if (cert != null && cert.GetOctets() != null)
				eltCert.InnerText = Convert.ToBase64String(cert.GetOctets());
			else
				eltCert.InnerText = "";
			eltSignInfo.AppendChild(eltCert);
			XmlElement eltSignatureAlgorithm = xmlDoc.CreateElement("signatureAlgorithm");
			if (signatureAlgorithm != null)
				eltSignatureAlgorithm.InnerText = signatureAlgorithm.Id;
			else
				eltSignatureAlgorithm.InnerText = "";
			eltSignInfo.AppendChild(eltSignatureAlgorithm);
			XmlElement eltSignData = xmlDoc.CreateElement("signData");
			if (signData != null && signData.GetOctets() != null)
				eltSignData.InnerText = Convert.ToBase64String(signData.GetOctets());
			else
				eltSignData.InnerText = "";
			eltSignInfo.AppendChild(eltSignData);
			return eltSignInfo;
		}
		/// <summary>
		/// Unlike ToXML, this has no null checks: it throws on a default-constructed instance and
		/// returns the element's outer markup.
		/// </summary>
		public string ToXMLString(XmlDocument xmlDoc)
		{
			XmlElement eltSignInfo = xmlDoc.CreateElement("signInfo");
			XmlElement eltCert = xmlDoc.CreateElement("cert");
			eltCert.InnerText = Convert.ToBase64String(cert.GetOctets());
			eltSignInfo.AppendChild(eltCert);
			XmlElement eltSignatureAlgorithm = xmlDoc.CreateElement("signatureAlgorithm");
			eltSignatureAlgorithm.InnerText = signatureAlgorithm.Id;
			eltSignInfo.AppendChild(eltSignatureAlgorithm);
			XmlElement eltSignData = xmlDoc.CreateElement("signData");
			eltSignData.InnerText = Convert.ToBase64String(signData.GetOctets());
			eltSignInfo.AppendChild(eltSignData);

			return eltSignInfo.OuterXml;
		}
		#region 证书校验
		/// <summary>
		/// 证书校验
		/// </summary>
		/// <returns></returns>
		public bool VerifyCertVaild(DateTime tm)
		{
			try
			{
				X509Certificate2 _cert = new X509Certificate2(cert.GetOctets());
				//检查证书是否有效
				return SM2CertOper.VerifyCertValid(_cert, tm);
			}
			catch (System.Exception ex)
			{
				MyLog.WritLog(ex.Message + "\r\n");
				return false;
			}
		}
		#endregion
	}
}
