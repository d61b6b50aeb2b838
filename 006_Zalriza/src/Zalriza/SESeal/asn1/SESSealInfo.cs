/*
 * Holds one seal's descriptive record and converts it between a five-element ASN.1 sequence and
 * XML. The sequence carries the header, an IA5 identifier, the property and picture objects, and
 * the extension data as an octet string. That octet string is UTF-8 XML, which is parsed into
 * sesesData. extDatas and sesesData are two forms of the same data: SetESData and LoadByXML
 * rebuild the octets from sesesData, and the ASN.1 constructors rebuild sesesData from the octets.
 * The XML loaders fill the child objects in place, so they need the instances that the default
 * constructor creates.
 */
using System;
using Org.BouncyCastle.Asn1;
using Zalriza.Common;
using System.Xml;
using System.Text;

namespace Zalriza.SESeal.asn1
{
	[Serializable]
	public class SESSealInfo: Asn1Encodable
	{
		public SESHeader header;
		DerIA5String esID;
		public SESESPropertyInfo property;
		public SESESPictureInfo picture;
		/// <summary>
		/// Raw UTF-8 XML of the extension data, exactly as it is encoded into the ASN.1 sequence.
		/// </summary>
		DerOctetString extDatas;
		/// <summary>
		/// Parsed form of extDatas; ToXML and ToXMLString write this object, not the raw octets.
		/// </summary>
		public SESESData sesesData;
		public String EsID
		{
			get
			{
				// An unset identifier reads as an empty string, so ToXML writes an empty esID
				// element instead of failing.
				if (esID != null)
					return esID.GetString();
				else
					return "";
			}
			set
			{
				esID = new DerIA5String(value);
			}
		}
		public String ExtDatas
		{
			get
			{
				if (extDatas != null)
					return Convert.ToBase64String(extDatas.GetOctets());
				else
					return "";
			}
			set
			{
				// The value must be Base64 text; Convert.FromBase64String throws FormatException
				// otherwise.
				extDatas = new DerOctetString(Convert.FromBase64String(value));
			}
		}
		#region 方法
		/// <summary>
		/// 获取印章类型
		/// </summary>
		/// <returns></returns>
		public SESHeader GetHeader()
		{
			return this.header;
		}
		/// <summary>
		/// 预设印章类型
		/// </summary>
		/// <param name="header"></param>
		public void SetHeader(SESHeader header)
		{
			this.header = header;
		}
		/// <summary>
		/// 获取印章属性
		/// </summary>
		/// <returns></returns>
		public SESESPropertyInfo GetPropertyInfo()
		{
			return this.property;
		}
		/// <summary>
		/// 获取印章图像信息
		/// </summary>
		/// <returns></returns>
		public SESESPictureInfo GetPictureInfo()
		{
			return this.picture;
		}
		/// <summary>
		/// 预设印章属性
		/// </summary>
		/// <param name="property"></param>
		public void SetPropertyInfo(SESESPropertyInfo property)
		{
			this.property = property;
		}
		/// <summary>
		/// 预设印章图像信息
		/// </summary>
		/// <param name="picture"></param>
		public void SetPictureInfo(SESESPictureInfo picture)
		{
			this.picture = picture;
		}
		/// <summary>
		/// 获取印章扩展数据
		/// </summary>
		///<returns></returns>
		public SESESData GetESData()
		{
			return sesesData;
		}
		/// <summary>
		/// 预设印章扩展数据
		/// </summary>
		/// <param name="data"></param>
		public void SetESData(SESESData data)
		{
			sesesData =  data;
			// The new data is serialised to XML and stored as UTF-8 octets, so that ToAsn1Object
			// encodes the same content that sesesData holds. A null argument throws here.
			extDatas = new DerOctetString(Encoding.UTF8.GetBytes(data.ToXMLString(new XmlDocument())));
		}
		/// <summary>
		/// 获取印章ID
		/// </summary>
		/// <returns></returns>
		public string GetESID()
		{
			// Unlike the EsID property, this has no null check and throws when no identifier has
			// been set.
			return this.esID.GetString();
		}
		public void SetESID(string esID)
		{
			this.esID = new DerIA5String(esID);
		}
		#endregion

		public override Asn1Object ToAsn1Object()
		{
			// Writes the five elements in the order the private sequence constructor reads them
			// back.
			return new DerSequence(new Asn1Encodable[]
			{
				this.header,
				this.esID,
				this.property,
				this.picture,
				this.extDatas
			});
		}
		public static new SESSealInfo GetInstance(Asn1TaggedObject obj, bool explicitly)
		{
			// Removes the tag using the given explicit or implicit rule, then parses the inner
			// sequence.
			return SESSealInfo.GetInstance(Asn1Sequence.GetInstance(obj, explicitly));
		}
		public static new SESSealInfo GetInstance(object obj)
		{
			if (obj is SESSealInfo)
			{
				return (SESSealInfo)obj;
			}
			if (obj == null)
			{
				return null;
			}
			return new SESSealInfo(Asn1Sequence.GetInstance(obj));
		}
		/// <summary>
		/// 存储扩展数据-扫描生成的XML
		/// </summary>
		/// <param name="xmlData"></param>
		private void putSESesData(string xmlData)
		{
			// The payload is first decoded from Base64 if it looks like Base64, then wrapped in a
			// root element. If there is no extDatas child, the payload is wrapped again inside
			// one; for example, "<a/>" becomes <root><extDatas><a/></extDatas></root>. Any
			// non-zero load result or any exception replaces sesesData with an empty instance, so
			// construction never fails here.
			try
			{
				if (Base64Oper.IsBase64Formatted(xmlData))
				{
					byte[] outByteArray = Convert.FromBase64String(xmlData);
					xmlData = System.Text.Encoding.UTF8.GetString(outByteArray);
				}
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml("<root>" + xmlData + "</root>");
				XmlElement root = xmlDoc.DocumentElement;
				XmlElement esseNode = XmlUtil.GetElement(root, "extDatas");
				if (esseNode == null)
					xmlDoc.LoadXml("<root><extDatas>" + xmlData + "</extDatas></root>");
				root = xmlDoc.DocumentElement;
				esseNode = XmlUtil.GetElement(root, "extDatas");
				if (sesesData == null)
					sesesData = new SESESData();
				if (sesesData.LoadByXML(esseNode) != 0)
				{
					sesesData = new SESESData();
				}
			}
			catch (Exception ex)
			{
				MyLog.WritLog("SESSealInfo类中,函数putSESesData异常:" + ex.Message);
				sesesData = new SESESData();
			}
		}
		public SESSealInfo()
		{
			// Creates empty child objects so that LoadByXML can fill them in place. esID and
			// extDatas stay null until they are set.
			this.header=new SESHeader();
			this.property = new SESESPropertyInfo();
			this.picture = new SESESPictureInfo();
			this.sesesData = new SESESData();
		}
		/// <summary>
		/// Accepts exactly five elements. The fifth is read as UTF-8 text and parsed into
		/// sesesData. A bad payload leaves sesesData empty rather than failing construction.
		/// </summary>
		private SESSealInfo(Asn1Sequence seq)
		{
			if (seq.Count != 5)
			{
				throw new ArgumentException("Bad sequence size: " + seq.Count);
			}
			this.header =SESHeader.GetInstance(seq[0]);
			this.esID = DerIA5String.GetInstance(seq[1]);
			this.property = SESESPropertyInfo.GetInstance(seq[2]);
			this.picture = SESESPictureInfo.GetInstance(seq[3]);
			this.extDatas = (DerOctetString)Asn1OctetString.GetInstance(seq[4]);
			putSESesData(Encoding.UTF8.GetString(this.extDatas.GetOctets()));
		}
		/// <summary>
		/// extDatas must not be null; its octets are decoded immediately to fill sesesData.
		/// </summary>
		public SESSealInfo(SESHeader header, DerIA5String esID, SESESPropertyInfo property, SESESPictureInfo picture, DerOctetString extDatas)
		{
			this.header=header;
			this.esID = esID;
			this.property = property;
			this.picture = picture;
			this.extDatas = extDatas;
			putSESesData(Encoding.UTF8.GetString(extDatas.GetOctets()));
		}
		public SESSealInfo(SESHeader header, string esID, SESESPropertyInfo property, SESESPictureInfo picture, byte[] extDatas)
		{
			this.header = header;
			this.esID = new DerIA5String(esID);
			this.property = property;
			this.picture = picture;
			this.extDatas = new DerOctetString(extDatas);
			putSESesData(Encoding.UTF8.GetString(this.extDatas.GetOctets()));
		}
		/// <summary>
		/// Returns 0 on success, 2 when neither an esealInfo nor a SESSealInfo element exists, 3
		/// when the property fails to load, 5 when the extension data fails to load, and 1 on any
		/// exception. Results from the header and picture loads are ignored. An empty esID element
		/// leaves the current identifier unchanged.
		/// </summary>
		public int LoadByXML(XmlElement root, XmlElement wmEle, int isBlock)
		{
			try
			{
				XmlElement esseNode = XmlUtil.GetElement(root, "esealInfo");
				if (esseNode == null)
				{
					esseNode = XmlUtil.GetElement(root, "SESSealInfo");

					if (esseNode == null)
					{
						return 2;
					}
				}
				this.header.LoadByXML(esseNode);
				string text = XmlUtil.GetElementText(esseNode, "esID");
				if (!string.IsNullOrEmpty(text))
				{
					this.esID = new DerIA5String(text);
				}
				if (this.property.LoadByXML(esseNode) > 0)
				{
					return 3;
				}
				this.picture.LoadByXML(esseNode, wmEle, isBlock);
				// PhysicalSealInfo is looked up under the outer root, not inside the seal element.
				// Its presence selects structured extension elements; its absence selects extDatas
				// text that is parsed as a string.
				XmlElement physicalSealInfo = XmlUtil.GetElement(root, "PhysicalSealInfo");
				if (physicalSealInfo != null)//物理印章
				{
					if (this.sesesData.LoadByXML(esseNode) > 0)
					{
						return 5;
					}
				}
				else//电子印章
				{
					string _extDatas = XmlUtil.GetElementText(esseNode, "extDatas");
					if (this.sesesData.LoadByXMLString(_extDatas) > 0)
					{
						return 5;
					}
				}
				XmlDocument xmlDoc = new XmlDocument();
                // Rebuilds the octet form from the freshly loaded data so that the ASN.1 encoding
                // matches the XML.
                this.extDatas = new DerOctetString(Encoding.UTF8.GetBytes(this.sesesData.ToXMLString(xmlDoc)));
			}
			catch (Exception ex)
			{
				MyLog.WritLog("SESSealInfo类中,函数LoadByXML异常:" + ex.Message);
				return 1;
			}
			return 0;
		}
		public int LoadByXMLString(string xmlData)
		{
			// A parse failure is swallowed, so DocumentElement can be null when it is passed to
			// LoadByXML.
			XmlDocument xmlDoc = new XmlDocument();
			try
			{
				xmlDoc.LoadXml("<root>" + xmlData + "</root>");
			}
			catch (Exception)
			{

			}
			XmlElement root = xmlDoc.DocumentElement;
			
			return LoadByXML(root,null,0);
		}
		
        /// <summary>
        /// Builds the same element as ToXML, but returns text made from the children wrapped in
        /// literal esealInfo tags. The element is never attached to xmlDoc.
        /// </summary>
        public string ToXMLString(XmlDocument xmlDoc)
        {
            XmlElement eltSESSealInfo = xmlDoc.CreateElement("esealInfo");
            eltSESSealInfo.AppendChild(this.header.ToXML(xmlDoc));
            XmlElement eltEsID = xmlDoc.CreateElement("esID");
            eltEsID.InnerText = EsID;
            eltSESSealInfo.AppendChild(eltEsID);
            eltSESSealInfo.AppendChild(this.property.ToXML(xmlDoc));
            eltSESSealInfo.AppendChild(this.picture.ToXML(xmlDoc));
            eltSESSealInfo.AppendChild(this.sesesData.ToXML(xmlDoc));
            return "<esealInfo>"+eltSESSealInfo.InnerXml+"</esealInfo>";
        }
		
        /// <summary>
        /// The returned element belongs to xmlDoc but is not appended to it; the caller must insert
        /// it.
        /// </summary>
        public XmlElement ToXML(XmlDocument xmlDoc)
        {
            XmlElement eltSESSealInfo = xmlDoc.CreateElement("esealInfo");
            eltSESSealInfo.AppendChild(this.header.ToXML(xmlDoc));
            XmlElement eltEsID = xmlDoc.CreateElement("esID");
            eltEsID.InnerText = EsID;
            eltSESSealInfo.AppendChild(eltEsID);
            eltSESSealInfo.AppendChild(this.property.ToXML(xmlDoc));
            eltSESSealInfo.AppendChild(this.picture.ToXML(xmlDoc));
            eltSESSealInfo.AppendChild(this.sesesData.ToXML(xmlDoc));
            return eltSESSealInfo;
        }
	}
}
