/*
 * Turns a registration blob plus its signature into a licence object that holds owner details, a
 * subject id, and two product maps. The first constructor checks the signature and then parses the
 * blob by its format. It then requires the parsed serial id to match the caller's subject id, and
 * throws or just records the result, as the caller chooses. The second constructor builds a
 * licence directly from owner data, with no checks. The query methods at the end only read the two
 * product maps filled during parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Zalriza.Common;
using Zalriza.License.Properties;

namespace Zalriza.License
{
	public class GxLicence
	{
		/// <summary>
		/// Starts true, so a licence from the second constructor, which never validates, reports
		/// valid.
		/// </summary>
		private readonly bool _isValid = true;

		private readonly OwnerInformation _owner = new OwnerInformation();

		/// <summary>
		/// Product type to level name, filled from the parsed level map, or given the single "pdf"
		/// entry for plain UserInfo data.
		/// </summary>
		private readonly Dictionary<string, string> _supportLevelProducts = new Dictionary<string, string>();

		/// <summary>
		/// Product type to a "start||end" validity string, in the form FromXml builds.
		/// </summary>
		private readonly Dictionary<string, string> _supportValidProducts = new Dictionary<string, string>();

		/// <summary>
		/// Serial id text read from the registration data, compared with the caller's subject id at
		/// the end of the first constructor.
		/// </summary>
		private string _subjectIdInLicence;

		public OwnerInformation Owner
		{
			get
			{
				return _owner;
			}
		}

		public UserInfo UserInfo
		{
			get
			{
				return Owner.ToUserInfo();
			}
		}

		public bool IsValid
		{
			get
			{
				return _isValid;
			}
		}

		public GxLicence(string subjectId, byte[] secret, byte[] registerInformation, RegisterInformationFormat format, ValidateOptions validateOptions = ValidateOptions.ThrowInvalid)
		{
			// The signature result is kept and ANDed with the subject id check below, so parsing
			// still runs and fills Owner even when the signature fails.
			_isValid = Validate(secret, registerInformation, format);
			// An unsupported format throws whatever validateOptions says.
			switch (format)
			{
			case RegisterInformationFormat.V1UserInfo:
				LoadUserInfo(registerInformation);
				break;
			case RegisterInformationFormat.V3Xml:
				LoadXml(registerInformation);
				break;
			default:
				throw new RegisterInformationParseException(string.Format("注册消息格式[{0}]不支持", format), null);
			}
			// Trim removes NUL characters at both ends, so "ABC\0\0" matches a serial "ABC";
			// subjectId must not be null.
			_isValid = _isValid && _subjectIdInLicence == subjectId.Trim('\0');
			// Only ThrowInvalid turns a failed check into an exception; otherwise callers must
			// read IsValid.
			if (validateOptions == ValidateOptions.ThrowInvalid & !_isValid)
			{
				throw new RegisterInformationParseException("许可证非法，请确认已正确注册", null);
			}
		}

		public GxLicence(string subjectId, OwnerInformation owner)
		{
			_subjectIdInLicence = subjectId;
			_owner = owner;
			_supportLevelProducts["pdf"] = "标准版";
		}

		/// <summary>
		/// V1 data passes without a check. Otherwise the blob's SHA1 hash must verify against
		/// secret with the public key resource. If it does not, the decrypt-and-compare fallback
		/// below runs.
		/// </summary>
		private bool Validate(byte[] secret, byte[] registerInformation, RegisterInformationFormat format)
		{
			if (format == RegisterInformationFormat.V1UserInfo)
			{
				return true;
			}
			RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider();
			rSACryptoServiceProvider.FromXmlString(Resources.ValidationPublicKey);
			byte[] hash = SHA1.Create().ComputeHash(registerInformation);
			// Verifies a PKCS#1 signature over the SHA1 hash, identified by its OID.
			bool flag = rSACryptoServiceProvider.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA1"), secret);
			if (!flag)
			{
				try
				{
					RSACryptoServiceProvider rSACryptoServiceProvider2 = new RSACryptoServiceProvider();
					rSACryptoServiceProvider2.FromXmlString(Resources.ValidationPrivateKey);
					// Decrypts with PKCS#1 v1.5 padding (fOAEP false) and compares the result
					// byte-for-byte with the hash; any exception leaves flag false.
					byte[] rgb = rSACryptoServiceProvider2.Decrypt(secret, false);
					flag = ArrayUtility.IsEqual(hash, rgb);
				}
				catch (Exception)
				{
				}
			}
			return flag;
		}

		/// <summary>
		/// Binary-deserializes the blob. A RegisterInformationV2 result brings its own product
		/// maps, and any other UserInfo gets the default pdf level.
		/// </summary>
		private void LoadUserInfo(byte[] bytes)
		{
			UserInfo userInfo = RegisterInformationParser.Parse(bytes);
			RegisterInformationV2 registerInformationV = userInfo as RegisterInformationV2;
			if (registerInformationV != null)
			{
				LoadRegisterInformationV2(registerInformationV);
				return;
			}
			LoadUserInfo(userInfo);
			// Set after LoadUserInfo(userInfo), because that call clears both maps.
			_supportLevelProducts["pdf"] = "标准版";
		}

		private void LoadUserInfo(UserInfo userInfo)
		{
			_owner.FromUserInfo(userInfo);
			// A null SerialID gives a null id, which can never equal the trimmed subject id, so
			// the licence ends up invalid.
			_subjectIdInLicence =  userInfo.SerialID == null ? null : Encoding.UTF8.GetString(userInfo.SerialID);
			// Clearing first means the Add calls in LoadRegisterInformationV2 start on empty maps,
			// where duplicate keys would otherwise throw.
			_supportLevelProducts.Clear();
			_supportValidProducts.Clear();
		}

		private void LoadRegisterInformationV2(RegisterInformationV2 registerInformationV2)
		{
			LoadUserInfo(registerInformationV2);
			foreach (KeyValuePair<string, string> keyValuePair in registerInformationV2.LevelOfProductDic)
			{
				_supportLevelProducts.Add(keyValuePair.Key, keyValuePair.Value);
			}
			foreach (KeyValuePair<string, string> keyValuePair2 in registerInformationV2.ValidOfProductDic)
			{
				_supportValidProducts.Add(keyValuePair2.Key, keyValuePair2.Value);
			}
		}

		private void LoadXml(byte[] bytes)
		{
			RegisterInformationV2 registerInformationV = RegisterInformationV2.FromXml(Encoding.UTF8.GetString(bytes));
			LoadRegisterInformationV2(registerInformationV);
		}

		public bool SupportLevelProduct(string productType)
		{
			return _supportLevelProducts.ContainsKey(productType);
		}

		/// <summary>
		/// Returns the stored "start||end" string. TryGetValue sets result to null on a miss, so an
		/// unknown product gives null rather than "".
		/// </summary>
		public string SupportValidProduct(string productType)
		{
			string result = "";
			_supportValidProducts.TryGetValue(productType, out result);
			return result;
		}

		/// <summary>
		/// The feature match runs over every product's level value, not only the value stored for
		/// productType.
		/// </summary>
		public bool SupportLevelFeature(string productType, string feature)
		{
			return _supportLevelProducts.ContainsKey(productType) && _supportLevelProducts.ContainsValue(feature);
		}
	}
}
