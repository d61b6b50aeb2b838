/*
 * Registration data that extends UserInfo with per-product levels and validity, and converts to
 * and from an XML layout. That layout is a ZySignature root holding products, with one element per
 * product, and a ukey with serialNumber and user details. Validity is kept in memory as
 * "start||end" strings: ToXml splits them into validStart and validEnd attributes, and FromXml
 * joins them back. GxLicence reads the two maps when loading either the XML or the binary form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Zalriza.License
{
    [Serializable]
    public class RegisterInformationV2 : UserInfo
	{
		public Dictionary<string, string> LevelOfProductDic { get; set; }

		/// <summary>
		/// Joins entries as lower-cased "key||value" pairs separated by commas, e.g. {PDF:"a",
		/// Doc:"b"} gives "pdf||a,doc||b"; Trim drops the leading comma.
		/// </summary>
		public string LevelOfProducts
		{
			get
			{
				string text = "";
				foreach (KeyValuePair<string, string> keyValuePair in this.LevelOfProductDic)
				{
					text = text + "," + keyValuePair.Key.ToLower() + "||" + keyValuePair.Value;
				}
				return text.Trim(new char[] { ',' });
			}
		}

		public Dictionary<string, string> ValidOfProductDic { get; set; }

		/// <summary>
		/// Same joining as LevelOfProducts, applied to the validity map.
		/// </summary>
		public string ValidOfProducts
		{
			get
			{
				string text = "";
				foreach (KeyValuePair<string, string> keyValuePair in this.ValidOfProductDic)
				{
					text = text + "," + keyValuePair.Key.ToLower() + "||" + keyValuePair.Value;
				}
				return text.Trim(new char[] { ',' });
			}
		}

		public Dictionary<string, string> Properties { get; set; }

		public object Extension { get; set; }

		/// <summary>
		/// Writes one element per level-map entry, named by its key, with name, level and validity
		/// attributes. Products missing from ValidOfProductDic get empty validity. Values are
		/// appended as they are, and SerialID must be non-null for the UTF-8 decode.
		/// </summary>
		public static string ToXml(RegisterInformationV2 regInfo)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("<ZySignature>");
			stringBuilder.Append("<products>");
			foreach (KeyValuePair<string, string> keyValuePair in regInfo.LevelOfProductDic)
			{
				string text = "";
				string text2 = "";
				string text3;
				if (regInfo.ValidOfProductDic.TryGetValue(keyValuePair.Key, out text3))
				{
					string[] array = text3.Split(new string[]
					{
						"||"
					}, StringSplitOptions.RemoveEmptyEntries);
					// Only exactly two parts are used: "A||B" gives A and B. "||B" leaves one part
					// after RemoveEmptyEntries, so both attributes stay empty.
					if (array != null && array.Length == 2)
					{
						text = array[0];
						text2 = array[1];
					}
				}
				stringBuilder.Append(string.Concat(new string[]
				{
					"<",
					keyValuePair.Key,
					" name=\"",
					keyValuePair.Key,
					"\" level=\"",
					keyValuePair.Value,
					"\" validStart=\"",
					text,
					"\" validEnd=\"",
					text2,
					"\" />"
				}));
			}
			stringBuilder.Append("</products>");
			stringBuilder.Append("<ukey>");
			stringBuilder.Append("<serialNumber>");
			stringBuilder.Append(Encoding.UTF8.GetString(regInfo.SerialID));
			stringBuilder.Append("</serialNumber>");
			stringBuilder.Append("<user>");
			stringBuilder.Append("<id>");
			stringBuilder.Append(regInfo.UserID);
			stringBuilder.Append("</id>");
			stringBuilder.Append("<name>");
			stringBuilder.Append(regInfo.UserName);
			stringBuilder.Append("</name>");
			stringBuilder.Append("<company>");
			stringBuilder.Append(regInfo.Company);
			stringBuilder.Append("</company>");
			stringBuilder.Append("<position>");
			stringBuilder.Append(regInfo.Position);
			stringBuilder.Append("</position>");
			stringBuilder.Append("<direction>");
			stringBuilder.Append(regInfo.Direction);
			stringBuilder.Append("</direction>");
			stringBuilder.Append("<extra>");
			stringBuilder.Append(regInfo.ExtraInfo);
			stringBuilder.Append("</extra>");
			stringBuilder.Append("</user>");
			stringBuilder.Append("</ukey>");
			stringBuilder.Append("</ZySignature>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Reads the first products, ukey and user elements. A missing products element leaves both
		/// maps empty, while the user fields and the serial number must be present or ReadText
		/// throws.
		/// </summary>
		public static RegisterInformationV2 FromXml(string xml)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml);

			var elements = xmlDocument.GetElementsByTagName("products");
			var nameEnumerator = elements.GetEnumerator();
			if (nameEnumerator == null)
			{
				throw new Exception("注册信息文件非法");
			}
			nameEnumerator.MoveNext();
			var productsNode = (XmlElement)nameEnumerator.Current;
			Dictionary<string, string> levelOfProductDic = new Dictionary<string, string>();
			Dictionary<string, string> validOfProductDic = new Dictionary<string, string>();
			if (productsNode != null)
			{
				// Every child is cast to XmlElement, so comment or text nodes inside products
				// throw; a repeated name attribute throws on Add.
				foreach (var item in productsNode.ChildNodes)
				{
					var product = (XmlElement)item;
					levelOfProductDic.Add(product.GetAttribute("name"), product.GetAttribute("level"));
					// An element without validity attributes is stored as "||", which ToXml turns
					// back into empty attributes.
					validOfProductDic.Add(product.GetAttribute("name"), product.GetAttribute("validStart") + "||" + product.GetAttribute("validEnd"));
				}
			}
			nameEnumerator = xmlDocument.GetElementsByTagName("ukey").GetEnumerator();
			if (nameEnumerator == null)
			{
				throw new Exception("注册信息文件非法");
			}
			nameEnumerator.MoveNext();
			var ukeyNode = (XmlElement)nameEnumerator.Current;
			// Takes the first serialNumber anywhere under ukey; its text becomes SerialID as UTF-8
			// bytes.
			string ukeySerialNumberString = ReadText(ukeyNode, "serialNumber");
			nameEnumerator = xmlDocument.GetElementsByTagName("user").GetEnumerator();
			if (nameEnumerator == null)
			{
				throw new Exception("注册信息文件非法");
			}
			nameEnumerator.MoveNext();
			var userNode = (XmlElement)nameEnumerator.Current;
			return new RegisterInformationV2
			{
				UserID = ReadText(userNode, "id"),
				UserName = ReadText(userNode, "name"),
				Company = ReadText(userNode, "company"),
				Position = ReadText(userNode, "position"),
				Direction = ReadText(userNode, "direction"),
				ExtraInfo = ReadText(userNode, "extra"),
				SerialID = Encoding.UTF8.GetBytes(ukeySerialNumberString),
				LevelOfProductDic = levelOfProductDic,
				ValidOfProductDic = validOfProductDic
			};
		}

		/// <summary>
		/// Returns the inner text of the first descendant with that tag, at any depth, e.g. the
		/// first name element under user. It throws when no such element exists.
		/// </summary>
		public static string ReadText(XmlElement node, string name)
		{
			var nameEnumerator = node.GetElementsByTagName(name).GetEnumerator();
			if (nameEnumerator != null)
			{
				nameEnumerator.MoveNext();
				var serialNumberNode = (XmlElement)nameEnumerator.Current;
				if (serialNumberNode != null)
				{
					return serialNumberNode.InnerText;
				}
			}
			throw new Exception($"读取'{name}'失败");
		}
	}
}
