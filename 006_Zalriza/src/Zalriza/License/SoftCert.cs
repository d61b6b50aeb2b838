/*
 * Loads a signing certificate, its private key, PIN and seal data from a StaticCertInfo, then
 * serves reads, PIN checks and SM3/SM2 operations from them. The certificate and the PIN-check
 * state are static, so they are shared by every SoftCert instance, and the last certificate
 * constructed is the one every instance reads. The signing methods first call VerifyUserPin with
 * the cached PIN, so the first signature in a process opens a PIN dialog and later ones reuse the
 * cached PIN. Hashing, signing and verifying are handed to CardApi, which is given the
 * certificate's raw DER bytes and the 32-byte key.
 */
using Org.BouncyCastle.Asn1.Pkcs;
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Zalriza.Common;
using Zalriza.Ga3ESeal;

namespace Zalriza.License
{
    public class SoftCert : IDisposable
    {
        private bool _disposed;

        private bool _isOpen;

        public bool IsOpen
        {
            get
            {
                return this._isOpen;
            }
        }

        /// <summary>
        /// The _disposed flag makes Dispose idempotent, so Close runs at most once even when the
        /// finalizer also calls Dispose.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                Close();
            }
        }

        ~SoftCert()
        {
            Dispose();
        }

        public void Close()
        {
        }

        private byte[] certData = null;

        /// <summary>
        /// Static and overwritten by each constructor that loads a certificate, so all instances
        /// read and sign with whichever certificate was loaded last.
        /// </summary>
        public static X509Certificate2 _curX509Certificate2;

        /// <summary>
        /// Holds the raw 32-byte SM2 private scalar cut out of the PKCS#8 structure in the
        /// constructor.
        /// </summary>
        private byte[] priKey = null;

        private string certPinCode = null;

        public SoftCert(string p12FileName,string password)
        {
        }

        private StaticCertInfo _staticCertInfo;

        public SoftCert(string licFile)
        {
        }

        public SoftCert(StaticCertInfo certInfo)
        {
            try
            {
                
                _staticCertInfo = certInfo;
                // Assigning the static field here replaces the certificate for every other
                // SoftCert instance as well.
                _curX509Certificate2 = new X509Certificate2(certInfo.Cert);
                certData = certInfo.Cert;
                // The key is parsed from PKCS#8 into an EC private key structure, and its integer
                // is turned into bytes. The copy skips the first byte and takes the next 32. For
                // example, a scalar whose top bit is set gives 33 bytes with a leading 0x00 sign
                // byte, and bytes 1 to 32 are the key. A shorter array makes Array.Copy throw, and
                // that error is wrapped as a ReadError below.
                priKey = new byte[32];
                //裁剪私钥
                PrivateKeyInfo privatekey = PrivateKeyInfo.GetInstance(certInfo.PriKey);
                Org.BouncyCastle.Asn1.Sec.ECPrivateKeyStructure v = Org.BouncyCastle.Asn1.Sec.ECPrivateKeyStructure.GetInstance(privatekey.ParsePrivateKey());
                byte[] key = v.GetKey().ToByteArray();
                Array.Copy(key, 1, priKey, 0, 32);
                //pinCode
                certPinCode = certInfo.CertPassword;
                _isOpen = true;
            }
            catch (ReadError)
            {
                // A ReadError is rethrown unchanged so it is not wrapped twice. Any other
                // exception is wrapped with its text in the message.
                throw;
            }
            catch (Exception ex)
            {
                throw new ReadError(string.Format("读取证书授权信息：{0}", ex));
            }
        }

        private int _picWidth = 0;
        private int _picHeight = 0;
        public int PicWidth { get { return _picWidth; } }
        public int PicHeight { get { return _picHeight; } }
        /// <summary>
        /// These three statics form a process-wide PIN cache shared by all instances. VerifyUserPin
        /// sets them on success and clears them when the certificate serial changes.
        /// </summary>
        public static String lastUserPinCode = null;
        public static String lastSerialID = null;
        public static bool hasVerifyPinCode = false;

        #region 证书

        public string ReadSerialId()
        {
            return SoftCert._curX509Certificate2.SerialNumber;
        }

        public Byte[] ReadImageBytes()
        {
            //读取2进制
            return _staticCertInfo.PictureData;
        }

        public Bitmap ReadBitmap()
        {
            Bitmap img;
            try
            {
                using (var ms = new MemoryStream(ReadImageBytes()))
                {
                    // Any failure to decode the image bytes, including null data, comes out as a
                    // ReadError.
                    img = new Bitmap(ms);
                }
            }
            catch (ReadError)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ReadError(string.Format("读取签章图片失败，请确认SoftCert已正确注册：{0}", ex));
            }
            return img;
        }


        public string ReadCertificateBase64()
        {
            try
            {
                return Convert.ToBase64String(_curX509Certificate2.RawData);
            }
            catch (Exception ex)
            {
                throw new ReadError(string.Format("读取证书失败，请确认SoftCert已正确注册：{0}", ex));
            }
        }

        public Byte[] ReadPublicKey()
        {
            try
            {
                return _curX509Certificate2.GetPublicKey();
            }
            catch (Exception ex)
            {
                throw new ReadError(string.Format("读取失败，请确认SoftCert已正确注册：{0}", ex));
            }
        }

        public string ReadPublickeyHex()
        {
            byte[] publicKeyBytes = ReadPublicKey();
            // Returns an empty string rather than null when no public key bytes are available.
            if (publicKeyBytes != null)
            {
                return SM2CertOper.HexEncode(publicKeyBytes);
            }
            else
            {
                return "";
            }
        }

        public string ReadPrivatekeyHex()
        {
            if (priKey != null)
            {
                return SM2CertOper.HexEncode(priKey);
            }
            else
            {
                return "";
            }
            
        }

        /// <summary>
        /// Returns 0 when no certificate is loaded, 2 for an SM2-with-SM3 signed certificate, and 1
        /// for any other signature algorithm.
        /// </summary>
        public int GetCertAlgType()
        {
            int type = 0;
            if (_curX509Certificate2 != null)
            {                            
                if (_curX509Certificate2.SignatureAlgorithm.Value == GMOid.sm2sign_with_sm3)
                    type = 2;
                else
                    type = 1;
            }
            return type;
        }

        public X509Certificate2 ReadCertificate()
        {
            return SoftCert._curX509Certificate2;
        }

        public class ReadError : Exception
        {
            public ReadError(string message, Exception ex = null)
                : base(message, ex)
            { }
        }

        public UserInfo ReadUserInfo()
        {
            UserInfo userInfo = new UserInfo();
            userInfo.SerialID = _staticCertInfo.SerialID;
            userInfo.Company = _staticCertInfo.Company;
            userInfo.Direction = _staticCertInfo.Direction;
            userInfo.ExtraInfo = _staticCertInfo.ExtraInfo;
            userInfo.Position = _staticCertInfo.Position;
            userInfo.UserID = _staticCertInfo.UserID;
            userInfo.UserName = _staticCertInfo.UserName;
            return userInfo;
        }

        #endregion

        /// <summary>
        /// Returns 0 on success and -100 on cancel or mismatch.
        /// </summary>
        public int VerifyUserPin(string strPin)
        {
            int ret = -100;
            UInt32 count = 0;
            // A cached success only counts for the same certificate. If the serial differs, the
            // cache is cleared and the PIN is blanked to force the dialog.
            if (SoftCert.hasVerifyPinCode)
            {
                String SerialID = this.ReadSerialId();
                if (SoftCert.lastSerialID != SerialID)
                {
                    SoftCert.hasVerifyPinCode = false;
                    SoftCert.lastUserPinCode = "";
                    strPin = "";
                }
            }
            // A null or empty PIN opens a modal dialog that repeats until the PIN matches or the
            // user cancels. A match stores the PIN and serial in the static cache.
            if (strPin == "" || strPin == null) {
                while (true) { 
                    using (InputPinCodeForm frm = new InputPinCodeForm()) {
                        frm.TopMost = true;
                        if (frm.ShowDialog() != DialogResult.OK)
                        {
                            SoftCert.hasVerifyPinCode = false;
                            return -100;
                        }
                        strPin = frm.LastUserPinCode;
                    }
                    if (strPin == this.certPinCode) {
                        SoftCert.lastUserPinCode = strPin;
                        SoftCert.lastSerialID = this.ReadSerialId();
                        SoftCert.hasVerifyPinCode = true;
                        return 0;
                    }
                    DialogResult res = MessageBox.Show("PIN码输入错误，剩余次数：" + count.ToString() + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (res == DialogResult.Cancel)
                    {
                        return -100;
                    }
                }
            }
            // A PIN passed in is compared directly with no dialog. A mismatch returns -100 and
            // leaves the cache as it was.
            if(strPin== this.certPinCode)
            {
                SoftCert.lastUserPinCode = strPin;
                SoftCert.lastSerialID = this.ReadSerialId();
                SoftCert.hasVerifyPinCode = true;
                ret = 0;
                return ret;
            }
            else
            {
                return ret;
            }
        }

        public byte[] GenerateRandom(int len)
        {
            return null;
        }
        /// <summary>
        /// The call is given a 512-byte buffer, and reslen goes in as its capacity and comes back
        /// as the digest length, which sizes the copy. The certificate, the private key and a fixed
        /// 16-byte ID are passed with the text. This native call uses 0 for success, so any other
        /// value returns null.
        /// </summary>
        public byte[] SM3Hash(byte[] text)
        {
            UInt32 reslen = 512;
            Byte[] sm3res = new Byte[reslen];
            byte[] id = Encoding.UTF8.GetBytes("1234567812345678");
            int ret = CardApi.SM3Hash_Gmssl_bykey(SoftCert._curX509Certificate2.RawData, SoftCert._curX509Certificate2.RawData.Length, priKey, priKey.Length, id, id.Length,  text, text.Length, sm3res, ref reslen);

            if (ret != 0) return null;
            byte[] hash = new byte[reslen];
            Array.Copy(sm3res, hash, reslen);
            return hash;
        }
        public int ComputeSM3(String pszContainerName, byte[] unSignedData, int unSignedDataLen, byte[] hashData)
        {
            // Passing the cached PIN means the first call prompts, because the cache starts as
            // null, and later calls pass silently. Failure returns -101 before any native work.
            if (VerifyUserPin(SoftCert.lastUserPinCode) != 0)
            {
                return -101;
            }


            int ret = 0;
            // Writes the digest into the caller's hashData and returns the native status code
            // unchanged.
            ret = CardApi.ComputeSM3(SoftCert._curX509Certificate2.RawData, _curX509Certificate2.RawData.Length, unSignedData, unSignedDataLen, hashData);
            return ret;
        }


        
        /// <summary>
        /// Signs a digest the caller already computed, with the stored key, and returns the native
        /// status. signedDataLen goes in as capacity and comes back as the signature length.
        /// </summary>
        public int ComputeSM2Signature(byte[] arrayHash, int arrayHashLen, byte[] signedData, ref uint signedDataLen)
        {
            if (VerifyUserPin(SoftCert.lastUserPinCode) != 0)
            {
                return -101;
            }
            int ret = CardApi.SM2Sign_Gmssl_bykey_pretreated(priKey,priKey.Length, arrayHash,(uint)arrayHashLen, signedData, ref signedDataLen);
            return ret;
        }
        public int SM2Signature(byte[] unSignedData, int unSignedDataLen, byte []signedData,ref uint signedDataLen)
        {
            if (VerifyUserPin(SoftCert.lastUserPinCode) != 0)
            {
                return -101;
            }
            int ret = 0;
            // The SM3 digest is 32 bytes. Unlike SM3Hash, these CardApi calls signal success with
            // 1, so any other value is returned at once.
            Byte[] hashData = new Byte[32];
            ret = CardApi.ComputeSM3(SoftCert._curX509Certificate2.RawData, _curX509Certificate2.RawData.Length, unSignedData, unSignedDataLen, hashData);
            if (ret != 1) return ret;
            ret = CardApi.SM2Sign_Gmssl_bykey_pretreated(priKey, priKey.Length, hashData, (uint)hashData.Length, signedData, ref signedDataLen);
            if(ret == 1)
            {
                // After a successful signature, it is verified against the certificate's public
                // key, and the method returns this verification result.
                ret = CardApi.SM2Verify_Gmssl_byCert_pretreated(SoftCert._curX509Certificate2.RawData, _curX509Certificate2.RawData.Length,hashData, 32u, signedData, ref signedDataLen);
            }

            return ret;
        }

        public static byte[] SHA1ComputeHash(byte[] bytes)
        {
            // Produces a 20-byte SHA-1 digest.
            System.Security.Cryptography.SHA1 sha = new System.Security.Cryptography.SHA1Managed();

            return sha.ComputeHash(bytes);
        }

        public int UKeySignature(byte[] unSignedData, int unSignedDataLen, byte[] signedData, ref uint signedDataLen)
        {
            if (VerifyUserPin(SoftCert.lastUserPinCode) != 0)
            {
                return -101;
            }
            int ret = 0;  
            Byte[] hashData = new Byte[32];
            // The hash is chosen by the certificate's signature algorithm: SM3 for SM2-with-SM3
            // and SHA-1 otherwise. Only the SM2 branch signs. For other certificates, ret stays 0
            // and signedData and signedDataLen are left unchanged.
            if (_curX509Certificate2.SignatureAlgorithm.Value == GMOid.sm2sign_with_sm3)
            {
                ret = CardApi.ComputeSM3(SoftCert._curX509Certificate2.RawData, _curX509Certificate2.RawData.Length, unSignedData, unSignedDataLen, hashData);
                if (ret != 1) return ret;
            }
            else
            {
                hashData = SHA1ComputeHash(unSignedData);
            }
            
            if (_curX509Certificate2.SignatureAlgorithm.Value == GMOid.sm2sign_with_sm3)
            {
                ret = CardApi.SM2Sign_Gmssl_bykey_pretreated(priKey, priKey.Length, hashData, (uint)hashData.Length, signedData, ref signedDataLen);
            }

            return ret;
        }
        /// <summary>
        /// Static pass-through that checks a signature against a certificate given by the caller,
        /// not against the loaded certificate.
        /// </summary>
        public static int VerifySM2Signature(byte []signature,byte []strPdfText,int nPdfTextLen,byte[]pbCert,int nbCert)
        {
            int ret=CardApi.VerifySM2Signature(signature,strPdfText,nPdfTextLen,pbCert,nbCert);
            return ret;
        }

        public string ReadSESealInfo()
        {
            string SESealInfo = "";
            // Returns an empty string when no cert info or seal bytes are loaded. Otherwise the
            // bytes are decoded as UTF-8.
            if (_staticCertInfo != null && _staticCertInfo.SESeal != null)
            {
                SESealInfo = System.Text.Encoding.UTF8.GetString(_staticCertInfo.SESeal);
            }
            
            return SESealInfo;
        }

        public string GetSESealIMGMd5(string seseal)
        {
            XmlDocument sealXml = new XmlDocument();
            try
            {
                sealXml.LoadXml(seseal);
                // Takes the first picture element of the seal XML, Base64-decodes the text of its
                // data child and returns the MD5 from SecurityOper. Bad XML, a missing element or
                // bad Base64 all end in the catch and give an empty string.
                IEnumerator pictures = sealXml.GetElementsByTagName("picture").GetEnumerator();
                pictures.MoveNext();
                XmlElement pictureElement = (XmlElement)pictures.Current;
                string data = RegisterInformationV2.ReadText(pictureElement, "data");
                string md5str = SecurityOper.GetMD5(Convert.FromBase64String(data));
                return md5str;
            }
            catch (Exception)
            {
                return "";
            }
        }


        
        /// <summary>
        /// Internal exception type that carries only a message, unlike ReadError, which can also
        /// wrap an inner exception.
        /// </summary>
        internal class WriteError : Exception
        {
            public WriteError(string message)
                : base(message)
            { }
        }
    }
}
