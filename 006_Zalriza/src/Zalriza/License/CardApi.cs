/*
 * Declares static P/Invoke entry points into the native ZySESeal.dll, plus two into
 * DllSESealParse.dll, covering licensing, device listing and connection, PIN and application
 * management, on-key files, certificates, seal and signature ASN.1/XML conversion, and SM2/SM3 and
 * ECC operations. The class holds no state, and every call goes straight to native code. A connect
 * function writes a device handle through a ref IntPtr, later device calls take that handle as
 * hCard, and DisconnectDevAndRelease receives it at the end. Output data comes back in
 * caller-allocated byte[] buffers or through ref byte, often paired with a ref length that carries
 * capacity in and the written size out.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Management;


namespace Zalriza.License
{
    /// <summary>
    /// 卡管理类
    /// </summary>
    [ComVisible(false)]
    public static class CardApi
    {
        //获取错误信息
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint QueryLastError();

        /// <summary>
        /// Companion to QueryLastError that returns a text detail instead of a code. With no
        /// CharSet set, the marshaler reads the returned native pointer as an ANSI null-terminated
        /// string and copies it into a managed string.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern string QueryLastErrorDetail();

        //初始化配置文件目录
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetDllResPath(System.Text.StringBuilder dllPath);

        //获取授权
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitLicense(string authId, string authInfo);

        //获取授权
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetLicense(ref byte[] authInfo);


        /// <summary>
        /// CharSet.Unicode has no effect on a byte[] argument, so bDevCSPs receives raw bytes that
        /// the caller must decode itself. No length is passed, so the buffer must already be large
        /// enough for whatever the native side writes. The int return is the only result signal.
        /// </summary>
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDevs(byte[] bDevCSPs);

        //加密设备管理
        //获取CSP加密设备列表
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ListHWNamesByCsp(byte[] bDevNames, StringBuilder szCSPName);

        //连接加密设备
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        //hCard为CspHandle
        public static extern int ConnectDev(byte[] bDevNames, StringBuilder szCSPName, ref IntPtr hDev);

        //列出设备
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ListHW(StringBuilder szUKeyName);

        //获取设备dll支持的加密介质列表
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ListHWByDll(StringBuilder szDllFileName, byte[] bDevNames);

        //连接支持dll加载的加密设备
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ConnectDevByDll(byte[] bDevNames, StringBuilder szDllFileName, ref IntPtr hDev);

        //连接设备并开启安全通道
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        //hCard为CspHandle
        public static extern int ConnectDevAndBeginTransaction(StringBuilder UKeyName, ref IntPtr hCard);

        //断开设备连接
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DisconnectDevAndRelease(IntPtr hCard);

        /// <summary>
        /// hCard is the handle a connect function wrote through its ref IntPtr, and it stays in use
        /// until it is passed to DisconnectDevAndRelease. SerialID is a caller-allocated buffer
        /// with no length parameter, so its size must cover the native write.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSerialID(IntPtr hCard, byte[] SerialID);

        /// <summary>
        /// No CharSet is set, so dev_auth_key is marshaled as an ANSI null-terminated string.
        /// Characters outside the system code page are lost in that conversion.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DevAuth(IntPtr hCard, string dev_auth_key);

        /// <summary>
        /// new_auth_key is marshaled as ANSI, like DevAuth's key. The int return carries success or
        /// failure, so a caller must check it rather than assume the key changed.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ChangeDevAuthKey(IntPtr hCard, string new_auth_key);

        /// <summary>
        /// devlabel is passed as an ANSI null-terminated string on the connected hCard.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetDevLabel(IntPtr hCard, string devlabel);

        /// <summary>
        /// ref byte passes the address of a single managed byte. To receive more than one byte, a
        /// caller must pass ref to the first element of an array large enough for the native write,
        /// because no size travels with it.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDevInfo(IntPtr hCard, ref byte devInfo);


        /// <summary>
        /// appName is ANSI-marshaled and names the application to remove on the device behind
        /// hCard.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteApplication(IntPtr hCard, string appName);

        /// <summary>
        /// Both PINs go as ANSI strings, and the two retry limits are 32-bit ints. All five
        /// arguments are fixed by the caller at creation time.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateApplication(IntPtr hCard, string appName, string adminPin, int ulAdminRetryTimes, string userPin, int ulUserRetryTimes);

        /// <summary>
        /// appName is an output buffer passed as ref to its first byte. ulAppNameLen travels both
        /// ways, carrying the capacity in and the length written out, so it must be set before the
        /// call.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetApplicationName(IntPtr hCard, ref byte appName, ref int ulAppNameLen);

        /// <summary>
        /// Same buffer-and-length pattern as GetApplicationName, scoped by the ANSI appName.
        /// conName must point at an array whose size matches the ulConNameLen passed in.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetContainerName(IntPtr hCard, string appName, ref byte conName, ref int ulConNameLen);

        /// <summary>
        /// Creates conName inside appName. Both are ANSI strings, and the int return reports the
        /// outcome.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateContainer(IntPtr hCard, string appName, string conName);

        /// <summary>
        /// Mirror of CreateContainer, taking the same application and container name pair.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteContainer(IntPtr hCard, string appName, string conName);


        /// <summary>
        /// The three ref values are written by the native side. ref bool marshals as a 4-byte Win32
        /// BOOL by default, where zero means false and any nonzero value means true.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetUserPINInfo(IntPtr hCard, string appName, ref int pulMaxRetryCount, ref int pulRemainRetryCount, ref bool isDefaultPin);

        /// <summary>
        /// Same shape as GetUserPINInfo, but for the administrator PIN of appName.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetAdminPINInfo(IntPtr hCard, string appName, ref int pulMaxRetryCount, ref int pulRemainRetryCount, ref bool isDefaultPin);


        /// <summary>
        /// filesName receives the file names through ref to its first byte. ulFilesNameLen is
        /// in/out, so it must hold the buffer capacity on entry.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetUKeyFilesName(IntPtr hCard, string appName, ref byte filesName, ref int ulFilesNameLen);

        /// <summary>
        /// Files in this group are addressed by application and file name strings, both ANSI, not
        /// by the numeric fileID used by WriteFileToUKey and its relatives.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteUKeyFile(IntPtr hCard, string appName, string fileName);
        /// <summary>
        /// dwFileSize and the two rights values are unsigned 32-bit, passed by value.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateUKeyFile(IntPtr hCard, string appName, string fileName, uint dwFileSize, uint ulReadRights, uint ulWriteRights);
        /// <summary>
        /// dataLen is passed separately from the array, so the native side reads dataLen bytes from
        /// data. It must not exceed data.Length.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteUKeyFile(IntPtr hCard, string appName, string fileName, byte[] data, uint dataLen);
        /// <summary>
        /// dataLen is in/out: it carries the capacity of data on entry and is rewritten by the
        /// native side. Read it after the call before using data.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadUKeyFile(IntPtr hCard, string appName, string fileName, byte[] data, ref uint dataLen);
        /// <summary>
        /// devInfo is a single ref byte with no length, so the caller must pass ref to the first
        /// element of a buffer sized for the native write.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetUKeyFileInfo(IntPtr hCard, string appName, string fileName, ref byte devInfo);


        /// <summary>
        /// KeyContainerName is a pinned managed array, and KeyContainerNameLen carries its capacity
        /// in and the written length back.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetKeyContainerName(IntPtr hCard, byte[] KeyContainerName, ref uint KeyContainerNameLen);



        /// <summary>
        /// Files in this group are addressed by a uint fileID rather than by name. data and dataLen
        /// follow the same rule as WriteUKeyFile, where dataLen must not exceed data.Length.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteFileToUKey(IntPtr hCard, uint fileID, byte[] data, uint dataLen);

        /// <summary>
        /// Same parameters as WriteFileToUKey under a separate native entry point. Reads go through
        /// ReadCommonFileFromUKey with the same fileID style.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteCommonFileToUKey(IntPtr hCard, uint fileID, byte[] data, uint dataLen);

        /// <summary>
        /// Reports a length through ref uint dataLen for a numeric fileID, the same kind of ID that
        /// ReadFileFromUKey takes.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFileSizeFromUKey(IntPtr hCard, uint fileID, ref uint dataLen);

        //文件属性（0-密码控制，1-公开，2-隐藏，3-无效）0-intank;1-Pub;2-Hidden;3-Invalid
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FileIsExist(IntPtr hCard, StringBuilder fileName, ref uint dataLen);

        //读取文件
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadFileFromUKey(IntPtr hCard, uint fileID, byte[] data, ref uint dataLen);
        /// <summary>
        /// Same in/out dataLen contract as ReadFileFromUKey, under the Common entry point.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadCommonFileFromUKey(IntPtr hCard, uint fileID, byte[] data, ref uint dataLen);

        /// <summary>
        /// Removes the file with the numeric fileID from the device behind hCard.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteFileFromUKey(IntPtr hCard, uint fileID);


        //验证用户口令
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VerifyUserPincode(IntPtr hCard, string pin, ref uint dwRetryNum);

        //验证管理员口令
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VerifyAdminPincode(IntPtr hCard, string pin, ref uint dwRetryNum);

        //修改用户口令
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ChangeUserPincode(IntPtr hCard, string oldPin, string newPin, ref uint dwRetryNum);

        //读取证书
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadCertFromUKey(IntPtr hCard, StringBuilder pszContainerName, byte[] Cert, ref uint CertLen);

        // 读取加密证书
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadEncryptCertFromUKey(IntPtr hCard, StringBuilder pszContainerName, byte[] Cert, ref uint CertLen);

        /// <summary>
        /// isSign is marshaled as a 4-byte BOOL and selects between key pairs in the named
        /// container. publickeyLen carries the buffer capacity in and the exported length out.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExportPublicKey(IntPtr hCard, StringBuilder pszContainerName, bool isSign, byte[] publickeyData, ref uint publickeyLen);

        //数字签名
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ComputeRSASignature(IntPtr hCard, StringBuilder pszContainerName, byte[] hashBytes, int hashLen, byte[] signature, ref uint sigLen);

        //数字加密
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExtECCEncrypt(IntPtr hCard, StringBuilder pszContainerName, bool isSignature, byte[] dataBytes, uint dataLen, byte[] cipherData, ref uint cipherDataLen);

        /// <summary>
        /// Takes certificate bytes with an explicit certLen instead of a container name. The
        /// ciphertext size comes back through cipherDataLen, which must hold cipherData's capacity
        /// on entry.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExtECCEncryptByPemCert(IntPtr hCard, byte[] cert, uint certLen, byte[] dataBytes, uint dataLen, byte[] cipherData, ref uint cipherDataLen);

        /// <summary>
        /// Same as ExtECCEncryptByPemCert, but with raw public-key bytes and pubKeyLen in place of
        /// a certificate.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExtECCEncryptByPublicKey(IntPtr hCard, byte[] pubKey, uint pubKeyLen, byte[] dataBytes, uint dataLen, byte[] cipherData, ref uint cipherDataLen);

        /// <summary>
        /// The private key comes from caller memory with its length, and password is an ANSI
        /// string. The plaintext length returns through dataLen, which is in/out.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExtECCDecryptByPrivateKey(IntPtr hCard, byte[] priKey, uint priKeyLen, string password, byte[] cipherData, uint cipherDataLen, byte[] data, ref uint dataLen);

        /// <summary>
        /// Decrypts with a key held in the named container on the device. isSignature is a 4-byte
        /// BOOL, and dataLen is in/out like the other decrypt calls.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExtECCDecrypt(IntPtr hCard, StringBuilder pszContainerName, bool isSignature, byte[] cipherData, uint cipherDataLen, byte[] data, ref uint dataLen);



        /// <summary>
        /// pfxFile, pfxPasswd and containerName are ANSI strings, and bSignFlag is marshaled as a
        /// 4-byte BOOL.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        //导入PFX证书文件
        public static extern int ImportPfxCert(IntPtr hCard, string pfxFile, string pfxPasswd, string containerName, bool bSignFlag);

        /// <summary>
        /// Needs no device handle. C# long is 64 bits on every platform, so certLen and keyType are
        /// 8-byte integers by reference. The three byte[] outputs have no length of their own.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        //解析PFX证书文件
        public static extern int AnalyzePFXFile(string pfxFile, string pfxPasswd, byte[] pubKey,byte[] priKey, byte[] cert, ref long certLen, ref long keyType);

        //下载签名验章数据ASN，并解析为旧版本xml
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_SESealDataToASN(byte[] asnSealInfoData, int dwASNDataLen, byte[] certData, int dwCertLen, byte[] signData, int dwSignDataLen, ref byte asnSESealData, ref int dwAsnDataLen, int certAlgorithm);

        /// <summary>
        /// Bound through EntryPoint to the native SESealParse_SESealDataASNToXml in
        /// DllSESealParse.dll, not ZySESeal.dll. The length is uint here, whereas the ZySESeal.dll
        /// declaration of that name takes int.
        /// </summary>
        [DllImport("DllSESealParse.dll", EntryPoint = "SESealParse_SESealDataASNToXml", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_OldSESealDataASNToXml(byte[] asnSealData, uint dwASNDataLen, ref byte xmlSESealData);

        /// <summary>
        /// Has the same EntryPoint, DLL and signature as SESealParse_OldSESealDataASNToXml, so both
        /// managed names call the same native function. The Old and New difference exists only in
        /// the C# name.
        /// </summary>
        [DllImport("DllSESealParse.dll", EntryPoint = "SESealParse_SESealDataASNToXml", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_NewSESealDataASNToXml(byte[] asnSealData, uint dwASNDataLen, ref byte xmlSESealData);

        //Base64Decode后的asnSealData解析
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SESealParse_VerifySESealASNData(byte[] asnSealData, int dwASNDataLen);

        //Base64Decode后asnSealData解析为Xml格式数据
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_SESealDataASNToXml(byte[] asnSealData, int dwASNDataLen, ref byte xmlSESealData);

        //Xml格式印章信息数据转换为DER编码asn数据，不进行企业保护
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_SESealInfoDataXmlToASN(byte[] xmlSealInfo, byte[] publicKey, ref byte asnSealInfoData, ref int dwASNDataLen);

        //印章信息的DER编码asn数据解析为Xml格式(用于签名印章制作后读取)
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_SESealInfoDataASNToXml(byte[] asnSealInfoData, int dwASNDataLen, ref byte xmlSealInfo);

        //XmlSealInfo数据格式转换为ASN数据格式
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_SESealXmlToASN(byte[] xmlSealInfo, ref byte asnSealInfoData, ref int dwASNDataLen);


        //xml格式的印章信息数据解析为DER编码印章数据(不带签名，用于SESeal_MakeByAuth)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_UnSignSESealXmlToASN(byte[] sealXmlData, ref byte asnSealData, ref int dwASNDataLen);

        //xml格式的印章信息数据解析为DER编码印章数据(带签名，用于SESeal_MakeByAuth)    
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_SignSESealToASN(byte[] asnUnSignSealData, int dwAsnLen, byte[] signCertData, int signCertDataLen, int certAlgorithm, byte[] signData, int signDataLen, ref byte asnSealData, ref int dwASNDataLen);


        //生成印章验证的TBSsignature部分
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_TBSSignDataToASN(byte[] asnSESealData, int dwAsnSESealDataLen, int version, byte[] timeInfo, byte[] dataHash, int dataHashLen, byte[] propertyInfo, byte[] signCert, int signCertLen, int signatureAlgorithm, ref byte cASNData, ref int dwDataLen);

        //DER编码不带签名数据和签名数据组合生成带签名数据
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_SESignatureToASNByUnSign(byte[] asnUnSignData, int dwUnSignDataLen, byte[] signData, int dwSignDataLen, ref byte cASNData, ref int dwDataLen);

        /// <summary>
        /// Takes the same inputs as SESealParse_TBSSignDataToASN plus signatureData and
        /// dwSignatureDataLen. timeInfo and propertyInfo are passed without lengths, so their
        /// extent is decided on the native side. cASNData must point into a buffer large enough for
        /// the output, and dwDataLen returns its length.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        //空格替换FixedVisible,保证产生的asn.1数据一致
        public static extern bool SESealParse_SESignatureDataToASN(byte[] asnSESealData, int dwAsnSESealDataLen, int version, byte[] timeInfo, byte[] dataHash, int dataHashLen, byte[] propertyInfo, byte[] signCert, int signCertLen, byte[] signatureData, int dwSignatureDataLen, int signatureAlgorithm, ref byte cASNData, ref int dwDataLen);

        //签名验证
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_SESignatureDataASNToXml(byte[] asnSESealData, int dwAsnSESealDataLen, ref byte xmlSignatureInfo);

        /// <summary>
        /// Splits a signature structure into its parts. Each ref byte output must be ref to the
        /// first element of a caller buffer large enough for that part, and each paired ref int
        /// receives that part's length. signatureAlgorithm comes back as a byte here, while other
        /// methods take the algorithm as int.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESealParse_DecodeSESignatureASNData(byte[] asnSealSignatureData, int dwASNLen, ref byte bTBSignData, ref int dwTBSignDataLen, ref byte bSignData, ref int dwSignDataLen, ref int version, ref byte bSESealData, ref int dwSESealDataLen, ref byte timeInfo, ref byte bHashData, ref int dwHashDataLen, ref byte propertyInfo, ref byte certData, ref int certDataLen, ref byte signatureAlgorithm);

        //加密企业标识数据(二进制/base64 数据)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SESeal_MakeSESealEncryptAuth(byte[] xmlSESealInfo, ref byte authInfoBase64);

        //解密企业标识数据(二进制/base64 数据)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SESeal_MakeSESealDecryptAuth(byte[] authInfoBase64, ref byte xmlSESealInfo);

        //利用企业标识数据对印章asn进行保护(生成转化后印章asn数据),返回值0：失败  1：成功 2：参数错
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SESeal_MakeByAuth(byte[] authInfoBase64, byte[] asnSESealInfoBase64, ref byte asnSESealBase64);

        //利用企业标识数据对印章asn进行保护(生成转化后印章asn数据)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SESeal_SESealInfoDataXmlToASNByAuth(byte[] authInfoBase64, byte[] xmlSealInfo, ref byte asnSealInfoData, ref int dwASNDataLen);

        //华南专用
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int HNCA_HSUsbKeyIsEnable(string strCSPName);

        /// <summary>
        /// CharSet.Auto resolves to Unicode on Windows NT-based systems, so strCSPName goes as
        /// UTF-16, unlike the ANSI strings elsewhere. bASNData is ref to a buffer start, and
        /// dwDataLen returns the length written.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int HNCA_HSUploadSESealFromKey(string strCSPName, ref byte bASNData, ref int dwDataLen);

        /// <summary>
        /// strCSPName is marshaled as with HNCA_HSUploadSESealFromKey. bCertInfoData has no length
        /// parameter, so its buffer must be sized for the full native output.
        /// </summary>
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int HNCA_HSUsbKeyGetCertInfo(string strCSPName, ref byte bCertInfoData);

        //创建SM2国密请求证书
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateSM2RequestCSR(string strCSPName, string subject, ref byte csrData, ref uint csrDataLen);

        //安装（证书）
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InstallCert(StringBuilder strCert);

        //创建证书请求
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateRequestCSR(string strCSPName, int alg, string subject, ref byte containerName, ref byte csrData, ref uint csrDataLen);
     
        //离线安装证书
        [DllImport("ZySESeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InstallCertOffLine(string strCSPName, string strContainerName, int alg, StringBuilder strCert);

        // 对Base64编码字符串，转换成二进制
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Base64Decode(string sourceDataBase64, ref byte destData, ref int dwDataLen);

        // 对二进制数据进行Base64编码
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Base64Encode(string sourceData, int dwSourceDataLen, ref byte destData, ref int dwDataLen);

        //解析出SM2私钥
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int getPrivateKey(byte[] pbPriCert, int nbPriCert, string priPassword, byte[] priKeyBlob, ref uint priKeyBlobLen);

        //解析出公钥数据
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int getPublicKey(byte[] pbPubCert, int nbPubCert, byte[] pubKeyBlob, ref uint pubKeyBlobLen);

        //计算SM3杂凑值
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM3Hash_Gmssl_bykey(byte[] pbPubkey, int nbPubkey, byte[] pbPrikey, int nbPrikey, byte[] pbPubId, int nbPubId, byte[] text, int nTextLen, byte[] hash, ref uint hash_len);

        //计算SM2数据加密
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Encrypt_Gmssl_bykey(
            byte[] pubkeyData,
            uint pubkeyLen,
            byte[] dataBytes,
            uint dataLen,
            byte[] cipherData,
            ref uint cipherDataLen);

        //计算SM2数据解密
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Decrypt_Gmssl_bykey(byte[] privatekeyData, uint privatekeyLen, byte[] cipherData, uint cipherDataLen, byte[] dataBytes, ref uint dataLen);


        // 计算SM2数据签名
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Sign_Gmssl_bykey(byte[] pbPubkey, int nbPubkey, byte[] pbPrikey, int nbPrikey, byte[] pbPubId, int nbPubId, byte[] data, uint dataLen, byte[] signature, ref uint sigLen);

        //计算SM2数据验签
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Verify_Gmssl_bykey(byte[] pbPubkey, int nbPubkey, byte[] pbPubId, int nbPubId, byte[] data, uint dataLen, byte[] signature, uint sigLen);

        //计算SM2数据签名(公私钥数据形式，写死30 59 30 13 06 07 2A 86 48 CE 3D 02 01 06 08 2A 81 1C CF 55 01 82 2D 03 42 00 + 指数必须是32字节)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Sign_Gmssl_bykey_pretreated(byte[] pbPrikey, int nbPrikey, byte[] hash, uint hashLen, byte[] signature, ref uint sigLen);

        //计算SM2数据验签(公私钥数据形式，写死30 59 30 13 06 07 2A 86 48 CE 3D 02 01 06 08 2A 81 1C CF 55 01 82 2D 03 42 00 + 指数必须是32字节)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Verify_Gmssl_bykey_pretreated(byte[] pbPubkey, int nbPubkey, byte[] hash, uint hashLen, byte[] signature, uint sigLen);

        //计算SM2数据签名(证书pfx形式，进行杂凑运算)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Sign_Gmssl_byCert(byte[] pbPubCert, int nbPubCert, byte[] pbPrikey, int nbPrikey, byte[] pbPubId, int nbPubId, byte[] data, uint dataLen, byte[] signature, ref uint sigLen);

        //计算SM2数据验签(证书pfx形式，进行杂凑运算)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Verify_Gmssl_byCert(byte[] pbPubCert, int nbPubCert, byte[] pbPubId, int nbPubId, byte[] data, uint dataLen, byte[] signature, uint sigLen);

        //计算SM2数据验签(证书pfx形式，不进行杂凑运算)
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Verify_Gmssl_byCert_pretreated(byte[] pbPubCert, int nbPubCert, byte[] hash, uint hashLen, byte[] signature, ref uint sigLen);


        //计算杂凑值
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ComputeSM3(byte[] pbCert, int nbCert, byte[] strPdfText, int nPdfTextLen, byte[] hash);

        //计算杂凑值签名拆分
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM2Signature(byte[] pbPriCert, int nbPriCert, string priPassword, byte[] hash, byte[] signature, ref uint sigLen);

        //杂凑值验签拆分
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VerifySM2Signature(byte[] signature, byte[] strPdfText, int nPdfTextLen, byte[] pbCert, int nbCert);


        //从设备获取随机数
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GenRandom_Ukey(IntPtr hCard, byte[] pbRandom, int ulRandomLen);

        //加密设备里计算SM3
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SM3Hash_Ukey(IntPtr hCard, byte[] text, int nTextLen, byte[] hash, ref uint hashLen);

        //用加密卡计算SM2签名
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ComputeSM2Signature(IntPtr hCard, StringBuilder pszContainerName, byte[] hashBytes, byte[] signature, ref uint sigLen);

        //用加密卡计算SM2签名,不进行杂凑运算，直接签名
        [DllImport("ZySESeal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ComputeSM2Sign(IntPtr hCard, StringBuilder pszContainerName, byte[] hashBytes, uint hashLen, byte[] signature, ref uint sigLen);

        /// <summary>
        /// Private, so it is visible only inside CardApi. The extern methods here take algorithm
        /// selectors as int or byte, so a value of this enum must be cast before it can be passed.
        /// </summary>
        private enum CertAlgEnum
        {
            /// <summary>
            /// The values are set explicitly, so a cast to int gives the same numbers, 0 through 4,
            /// whatever order the members are listed in.
            /// </summary>
            SM2 = 0,
            SHA1 = 1,
            SHA256 = 2,
            RSA2048 = 3,
            RSA1024 = 4
        }
    }
}
