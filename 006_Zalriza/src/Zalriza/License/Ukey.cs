using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Zalriza.Common;
using Zalriza.Common.WinOper;
using Zalriza.Ga3ESeal;
using Zalriza.License.Properties;

namespace Zalriza.License
{
    /// <summary>
    /// 国密USBKEY(SKF驱动)操作, 经CardApi访问; SoftCert为其软证书版本
    /// </summary>
    public class Ukey : IDisposable
    {
        //Key中的文件: 电子印章(DER), 印章信息(XML), 注册信息(XML)及其密文, 制章卡标志
        private const uint FILE_SESEAL = 10;
        private const uint FILE_SEALINFO = 11;
        private const uint FILE_REGXML = 12;
        private const uint FILE_REGSECRET = 13;
        private const uint FILE_MAKECARD = 17;

        /// <summary>
        /// This guards Dispose, which can run twice: once explicitly and again from the finalizer.
        /// </summary>
        private bool _disposed;

        private IntPtr hDev = IntPtr.Zero;

        private string dllFile = "";

        private bool _isOpenDev;

        public bool IsOpenDev
        {
            get
            {
                return this._isOpenDev;
            }
        }

        public StringBuilder ContainerName = new StringBuilder(256);

        public byte[] certData = null;

        /// <summary>
        /// These are static, so the certificate last read by any instance is the one GetCertAlgType
        /// inspects.
        /// </summary>
        public static X509Certificate2 _curX509Certificate2;

        public static StringBuilder _curContainerName = new StringBuilder(256);

        /// <summary>
        /// The PIN cache is shared by all instances, and lastSerialID ties it to one device.
        /// </summary>
        public static String lastUserPinCode = null;
        public static String lastSerialID = null;
        public static bool hasVerifyPinCode = false;

        /// <summary>
        /// autoOpen为true时打开第一个可用驱动的第一个设备
        /// </summary>
        public Ukey(bool autoOpen)
        {
            if (autoOpen)
                Open();
        }

        /// <summary>
        /// 打开指定驱动(drivers目录下的文件名)中的指定设备
        /// </summary>
        public Ukey(string devName, string dllName)
        {
            setDllFile(dllName);
            Connect(devName);
        }

        /// <summary>
        /// GC.SuppressFinalize is not called, so the finalizer still runs later and re-enters here;
        /// _disposed makes that second call a no-op.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                Close();
            }
        }

        /// <summary>
        /// This runs on the finalizer thread and releases the native device handle there when
        /// Dispose was never called.
        /// </summary>
        ~Ukey()
        {
            Dispose();
        }

        public void Close()
        {
            if (hDev != IntPtr.Zero)
                CardApi.DisconnectDevAndRelease(hDev);
            hDev = IntPtr.Zero;
            _isOpenDev = false;
        }

        #region 设备

        /// <summary>
        /// 驱动列表: drivers\driver.ini, 没有时用内置列表
        /// </summary>
        public static List<UKeyDriveInfo> getCompatibleUKeyDriveList()
        {
            List<UKeyDriveInfo> list = UKeyDetector.ReadAllDevicesFromIni(DriverPath("driver.ini"));
            // A null list and an empty list both fall back to the built-in driver list.
            if (list == null || list.Count == 0)
                list = UKeyDetector.GetDefaultUKeyDriveList();
            return list;
        }

        private static string DriverPath(string dll)
        {
            // The path is resolved from the executable's folder, not the working directory.
            return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "drivers\\" + dll);
        }

        /// <summary>
        /// 驱动文件: 全路径, 或drivers目录下的文件名
        /// </summary>
        public void setDllFile(string dll)
        {
            // Null or empty is stored as is, which makes Open search all detected drivers.
            dllFile = String.IsNullOrEmpty(dll) || Path.IsPathRooted(dll) ? dll : DriverPath(dll);
        }

        private static string[] ListDevs(string dll)
        {
            byte[] byDev = new byte[1024];
            if (CardApi.ListHWByDll(new StringBuilder(dll), byDev) != 0)
                return new string[0];
            // Device names are NUL-separated inside a 1024-byte buffer. An empty result still
            // gives one "" entry, which callers skip.
            return Encoding.UTF8.GetString(byDev).Trim('\0').Split('\0');
        }

        /// <summary>
        /// 打开设备: 未指定驱动时依次试可用驱动, 取第一个能连接的设备
        /// </summary>
        public void Open()
        {
            List<string> dlls = new List<string>();
            if (!String.IsNullOrEmpty(dllFile))
                dlls.Add(dllFile);
            else
                foreach (UKeyDriveInfo drive in UKeyDetector.DetectUniqueUKeys(getCompatibleUKeyDriveList()))
                    dlls.Add(DriverPath(drive.dll));
            foreach (string dll in dlls)
            {
                // This is set before each attempt because Connect passes dllFile to the driver; if
                // every attempt fails, it holds the last driver tried.
                dllFile = dll;
                foreach (string dev in ListDevs(dll))
                {
                    if (dev != "" && Connect(dev))
                        return;
                }
            }
        }

        /// <summary>
        /// 连接设备, 并读取第一个容器的证书
        /// </summary>
        private bool Connect(string devName)
        {
            // Only one device handle is held at a time, so any previous one is released first.
            Close();
            if (CardApi.ConnectDevByDll(Encoding.UTF8.GetBytes(devName), new StringBuilder(dllFile), ref hDev) != 0)
            {
                hDev = IntPtr.Zero;
                return false;
            }
            _isOpenDev = true;
            // The certificate read result is ignored: a device with no readable certificate still
            // counts as connected.
            ReadCertificate();
            return true;
        }

        public string ReadSerialId()
        {
            byte[] bySerial = new byte[128];
            if (CardApi.GetSerialID(hDev, bySerial) != 0)
                return "";
            // On failure this returns "", which never matches a stored serial in VerifyUserPin.
            return Encoding.UTF8.GetString(bySerial).Trim('\0');
        }

        #endregion

        #region 证书

        private string[] ReadContainerNames()
        {
            byte[] byName = new byte[1024];
            uint len = 1024;
            if (CardApi.GetKeyContainerName(hDev, byName, ref len) != 0)
                return new string[0];
            // The driver returns len as the byte count actually used, so only that part of the
            // buffer is decoded.
            return Encoding.UTF8.GetString(byName, 0, (int)len).Trim('\0').Split('\0');
        }

        public string ReadKeyContainerName()
        {
            ReadCertificate();
            return ContainerName.ToString();
        }

        /// <summary>
        /// 读取第一个容器的证书, 失败返回null
        /// </summary>
        public X509Certificate2 ReadCertificate()
        {
            string[] names = ReadContainerNames();
            return names.Length > 0 ? ReadCertificate(names[0]) : null;
        }

        /// <summary>
        /// 读取指定容器的证书, 并设为当前证书; 失败返回null
        /// </summary>
        public X509Certificate2 ReadCertificate(string conName)
        {
            byte[] byCert = new byte[10240];
            uint len = 10240;
            // len goes in as the buffer size (10240) and comes back as the certificate length; a
            // larger certificate fails the read.
            if (CardApi.ReadCertFromUKey(hDev, new StringBuilder(conName), byCert, ref len) != 0)
                return null;
            certData = new byte[len];
            Array.Copy(byCert, certData, len);
            ContainerName.Clear().Append(conName);
            // The static copy makes this container visible to every instance.
            _curContainerName.Clear().Append(conName);
            _curX509Certificate2 = new X509Certificate2(certData);
            return _curX509Certificate2;
        }

        public int ReadCertificateBase64(string conName)
        {
            return ReadCertificate(conName) != null ? 0 : -1;
        }

        public string ReadCertificateBase64()
        {
            // certData holds the last successful read, which may be from a container other than
            // the first.
            if (!_isOpenDev || certData == null)
                throw new ReadError("读取证书失败，请确认已插入USBKEY");
            return Convert.ToBase64String(certData);
        }

        /// <summary>
        /// 所有设备中的证书
        /// </summary>
        public List<X509Certificate2> ReadCertificateList()
        {
            List<X509Certificate2> list = new List<X509Certificate2>();
            // Connect replaces the current device, so after the loop this object is always closed,
            // and the static certificate is the last one read.
            foreach (string dev in ListDevs(dllFile))
            {
                if (dev == "" || !Connect(dev))
                    continue;
                foreach (string con in ReadContainerNames())
                {
                    X509Certificate2 cert = ReadCertificate(con);
                    if (cert != null)
                        list.Add(cert);
                }
                Close();
            }
            return list;
        }

        public int GetCertAlgType()
        {
            // 0: 无证书, 2: SM2/SM3证书, 1: 其它算法
            int type = 0;
            if (_curX509Certificate2 != null)
            {
                // The choice follows the certificate's signature algorithm OID.
                if (_curX509Certificate2.SignatureAlgorithm.Value == GMOid.sm2sign_with_sm3)
                    type = 2;
                else
                    type = 1;
            }
            return type;
        }

        public class ReadError : Exception
        {
            public ReadError(string message, Exception ex = null)
                : base(message, ex)
            { }
        }

        internal class WriteError : Exception
        {
            public WriteError(string message)
                : base(message)
            { }
        }

        #endregion

        #region 授权

        private byte[] ReadFile(uint fileId)
        {
            uint len = 0;
            // The size is queried first so the read buffer can be allocated to fit.
            if (CardApi.GetFileSizeFromUKey(hDev, fileId, ref len) != 0)
                return null;
            byte[] data = new byte[len];
            if (CardApi.ReadCommonFileFromUKey(hDev, fileId, data, ref len) != 0)
                return null;
            // The read may return fewer bytes than the reported size, so the array is trimmed to
            // the count actually read.
            Array.Resize(ref data, (int)len);
            return data;
        }

        /// <summary>
        /// 读取Key中的注册信息; 没有注册信息, 或注册信息未通过许可证验证时返回null
        /// </summary>
        public RegisterInformationV2 ReadFromXml()
        {
            try
            {
                byte[] regXml = ReadFile(FILE_REGXML);
                byte[] secret = ReadFile(FILE_REGSECRET);
                if (regXml == null || secret == null)
                    return null;
                // 许可证验证不通过时抛出异常
                new GxLicence(ReadSerialId(), secret, regXml, RegisterInformationFormat.V3Xml);
                return RegisterInformationV2.FromXml(Encoding.UTF8.GetString(regXml));
            }
            catch (Exception ex)
            {
                MyLog.WritLog("读取USBKEY注册信息失败:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 注册信息须由厂商的注册密钥签署; 客户端不带此密钥时拒绝写入授权
        /// </summary>
        private static RSACryptoServiceProvider RegKey()
        {
            string key = Resources.ValidationPrivateKey;
            if (String.IsNullOrEmpty(key))
                throw new WriteError("没有注册密钥，不能写入授权");
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(key);
            return rsa;
        }

        public void WriteRegisterInformationXml(string xmlUserInfo)
        {
            // This is called only so that WriteError is thrown when the key is absent; the XML
            // itself is stored unsigned.
            RegKey();
            WriteFile(FILE_REGXML, Encoding.UTF8.GetBytes(xmlUserInfo));
        }

        public void GenerateRegXmlSecret(string xmlUserInfo)
        {
            // The secret signs the same UTF-8 bytes that WriteRegisterInformationXml stores, so
            // both calls must receive the identical string.
            byte[] secret = RegKey().SignData(Encoding.UTF8.GetBytes(xmlUserInfo), "SHA1");
            WriteFile(FILE_REGSECRET, secret);
        }

        #endregion

        #region 口令

        /// <summary>
        /// Returns 0 on success, -100 when the user cancels, and -1 when the PIN is locked. A
        /// positive value is the number of retries left and comes only when a PIN was supplied.
        /// </summary>
        public int VerifyUserPin(string strPin)
        {
            uint retry = 0;
            // 缓存的PIN属于另一Key时清除缓存, 重新输入
            if (Ukey.hasVerifyPinCode && Ukey.lastSerialID != this.ReadSerialId())
            {
                Ukey.hasVerifyPinCode = false;
                Ukey.lastUserPinCode = "";
                strPin = "";
            }
            if (strPin == "" || strPin == null)
            {
                while (true)
                {
                    using (InputPinCodeForm frm = new InputPinCodeForm())
                    {
                        frm.TopMost = true;
                        if (frm.ShowDialog() != DialogResult.OK)
                        {
                            Ukey.hasVerifyPinCode = false;
                            return -100;
                        }
                        strPin = frm.LastUserPinCode;
                    }
                    if (CardApi.VerifyUserPincode(hDev, strPin, ref retry) == 0)
                    {
                        SavePin(strPin);
                        return 0;
                    }
                    // A retry count of 0 means the PIN is locked, so no further prompt is offered.
                    if (retry == 0)
                        return -1;
                    DialogResult res = MessageBox.Show("PIN码输入错误，剩余次数：" + retry.ToString() + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (res == DialogResult.Cancel)
                    {
                        return -100;
                    }
                }
            }
            // A supplied or cached PIN gets exactly one attempt, with no dialog.
            if (CardApi.VerifyUserPincode(hDev, strPin, ref retry) == 0)
            {
                SavePin(strPin);
                return 0;
            }
            // 错误时返回剩余次数, 已锁定返回-1
            return retry == 0 ? -1 : (int)retry;
        }

        private void SavePin(string strPin)
        {
            Ukey.lastUserPinCode = strPin;
            // The device serial is stored so that a later call on another Key drops the cached
            // PIN.
            Ukey.lastSerialID = this.ReadSerialId();
            Ukey.hasVerifyPinCode = true;
        }

        /// <summary>
        /// 输入原口令和新口令后修改; 用户取消返回-1
        /// </summary>
        public int ChangeUserPin(ref uint retry)
        {
            string[] pins = new string[2];
            string[] types = { "原用户口令", "新用户口令" };
            for (int i = 0; i < 2; i++)
            {
                using (InputPinCodeForm frm = new InputPinCodeForm())
                {
                    frm.TopMost = true;
                    frm.m_passType = types[i];
                    if (frm.ShowDialog() != DialogResult.OK)
                        return -1;
                    pins[i] = frm.LastUserPinCode;
                }
            }
            return ChangeUserPin(pins[0], pins[1], ref retry);
        }

        public int ChangeUserPin(string oldPin, string newPin, ref uint retry)
        {
            int ret = CardApi.ChangeUserPincode(hDev, oldPin, newPin, ref retry);
            if (ret == 0)
                Ukey.hasVerifyPinCode = false;
            return ret;
        }

        #endregion

        #region 签名

        /// <summary>
        /// SM3杂凑(含证书公钥的Z值)后由Key签名, 签名值为SKF格式(r、s各64字节); 0为成功
        /// </summary>
        public int SM2Signature(string conName, byte[] unSignedData, int unSignedDataLen, byte[] signedData, ref uint signedDataLen)
        {
            // Any nonzero result becomes -101, including a positive count of retries left.
            if (VerifyUserPin(Ukey.lastUserPinCode) != 0)
            {
                return -101;
            }
            // The certificate is reread so that the Z value uses this container's public key; this
            // also makes it the current certificate.
            X509Certificate2 cert = ReadCertificate(conName);
            if (cert == null) return -1;
            byte[] hashData = new byte[32];
            // ComputeSM3 reports success with 1, unlike the CardApi calls checked against 0. The
            // 32-byte buffer matches the SM3 digest size.
            if (CardApi.ComputeSM3(cert.RawData, cert.RawData.Length, unSignedData, unSignedDataLen, hashData) != 1) return -1;
            return CardApi.ComputeSM2Signature(hDev, new StringBuilder(conName), hashData, signedData, ref signedDataLen);
        }

        /// <summary>
        /// SM2证书: SM3杂凑后签名(DER); 其它: SHA1杂凑后RSA签名; 0为成功
        /// </summary>
        public int UKeySignature(string conName, byte[] unSignedData, int unSignedDataLen, byte[] signedData, ref uint signedDataLen)
        {
            if (VerifyUserPin(Ukey.lastUserPinCode) != 0)
            {
                return -101;
            }
            X509Certificate2 cert = ReadCertificate(conName);
            if (cert == null) return -1;
            StringBuilder con = new StringBuilder(conName);
            if (cert.SignatureAlgorithm.Value != GMOid.sm2sign_with_sm3)
            {
                // Only the first unSignedDataLen bytes are hashed, even if the array is longer.
                byte[] sha1 = SHA1.Create().ComputeHash(unSignedData, 0, unSignedDataLen);
                return CardApi.ComputeRSASignature(hDev, con, sha1, sha1.Length, signedData, ref signedDataLen);
            }
            byte[] hashData = new byte[32];
            if (CardApi.ComputeSM3(cert.RawData, cert.RawData.Length, unSignedData, unSignedDataLen, hashData) != 1) return -1;
            return CardApi.ComputeSM2Sign(hDev, con, hashData, 32u, signedData, ref signedDataLen);
        }

        #endregion

        #region 印章

        private int WriteFile(uint fileId, byte[] data)
        {
            return CardApi.WriteCommonFileToUKey(hDev, fileId, data, (uint)data.Length);
        }

        public int ReadFileSESeal(byte[] data, ref int dataLen)
        {
            uint len = (uint)dataLen;
            // dataLen goes in as the buffer capacity and comes back as the number of bytes read.
            int ret = CardApi.ReadCommonFileFromUKey(hDev, FILE_SESEAL, data, ref len);
            dataLen = (int)len;
            return ret;
        }

        public int ReadFileSealInfo(byte[] data)
        {
            uint len = (uint)data.Length;
            // Only the status is returned; the byte count read stays local, so callers must find
            // the end of the data themselves.
            return CardApi.ReadCommonFileFromUKey(hDev, FILE_SEALINFO, data, ref len);
        }

        public int WriteFileSESeal(byte[] data)
        {
            return WriteFile(FILE_SESEAL, data);
        }

        public int WriteFileSealInfo(byte[] data)
        {
            return WriteFile(FILE_SEALINFO, data);
        }

        public bool IsFileExist(int fileId, string fileName)
        {
            uint len = 0;
            // fileName is not used; a file counts as existing when the size query succeeds.
            return CardApi.GetFileSizeFromUKey(hDev, (uint)fileId, ref len) == 0;
        }

        /// <summary>
        /// 是否为制章卡(有制章卡标志文件)
        /// </summary>
        public bool SESealMakeCardIsExist()
        {
            return IsFileExist((int)FILE_MAKECARD, "");
        }

        /// <summary>
        /// Key中电子印章的XML(esealInfo、signInfo外套一个root); 没有印章时返回""
        /// </summary>
        public string ReadSESealInfo()
        {
            // This buffer caps a readable seal at 102400 bytes, and the parsed XML at 61440 bytes.
            byte[] byBuff = new byte[102400];
            int nLen = byBuff.Length;
            if (ReadFileSESeal(byBuff, ref nLen) != 0)
                return "";
            byte[] xml = new byte[61440];
            // Passing ref xml[0] lets the native side write into the whole array from its first
            // element.
            if (!CardApi.SESealParse_SESealDataASNToXml(byBuff, nLen, ref xml[0]))
                return "";
            return "<root>" + Encoding.UTF8.GetString(xml).Trim('\0') + "</root>";
        }

        private static XmlElement SESealElement(string seseal, string name)
        {
            // esealInfo与signInfo同级, 外面套一个root才能解析
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<root>" + seseal + "</root>");
            IEnumerator xmlEnum = xmlDoc.GetElementsByTagName(name).GetEnumerator();
            // The first matching element is used; MoveNext's result is not checked.
            xmlEnum.MoveNext();
            return (XmlElement)xmlEnum.Current;
        }

        public string GetSESealID(string seseal)
        {
            try
            {
                return RegisterInformationV2.ReadText(SESealElement(seseal, "esealInfo"), "esID");
            }
            catch (Exception)
            {
                return "";
            }
        }

        public string GetSESealIMGMd5(string seseal)
        {
            try
            {
                string data = RegisterInformationV2.ReadText(SESealElement(seseal, "picture"), "data");
                // The MD5 is taken over the decoded image bytes, not over the Base64 text.
                return SecurityOper.GetMD5(Convert.FromBase64String(data));
            }
            catch (Exception)
            {
                return "";
            }
        }

        #endregion
    }
}
