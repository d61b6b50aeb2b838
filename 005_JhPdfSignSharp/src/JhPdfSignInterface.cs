using System;
using System.Runtime.InteropServices;

namespace JhPdfSignSharp
{
    /// <summary>
    /// JhPdfSignImpl 面向COM调用方（页面脚本）公开的方法。
    /// </summary>
    [Guid("297B2694-21CD-4F05-9EF2-AE243E6ED824")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface JhPdfSignInterface
    {
        /// <summary>
        /// Script callers bind through IDispatch by member name, so renaming or removing a member
        /// breaks existing pages.
        /// </summary>
        string GetProgressTipInfo();
        /// <summary>
        /// Byte arrays cross COM as SAFEARRAYs of bytes.
        /// </summary>
        byte[] ComputeDigestHash(string alg, byte[] pubCert, byte[] sourceData);
        /// <summary>
        /// A DateTime crosses COM as an OLE DATE.
        /// </summary>
        byte[] GetSignAttrDer(byte[] rawData, byte[] hash, DateTime now);
        int SetSystemConfig(string configParams);
        string CheckSignAuth(string configParams);
        string GetSignServerTime();
        string UsbKeySign(string signParams);
        string UsbKeySignMutilFiles(string signParams);
        string CloudSign(string signParams);
        int SetRemoteServer(string serverHost, int port);
        int SendSignPwd(string mobile);
        string SearchKeyword(string fileName, string keyword);
        string CloudApprove(string signParams);
        int SetAppAccount(string account, string password);
        int SetSignProject(string projectFlag);
        string SignatureInfo(string filePath);
        int ConvertWordToPdf(string srcFilePath, string dstFilePath);
        string GetErrorMsg(int errorCode);
        int Convert2PDFJson(string templatePath, string data, string outPath);
        int SetTimestamp(string tsurl);
        byte[] GetFileContentByte();
        string GetFileContentB64(string signParams);
        string BeginSign(string signParams);
        string EndSign(string hashB64, string signedAttrB64, string fileName);
        string AddQRCode(string filePath,string filePwd, string text, int page, float posX, float posY, int xrefId);
        void ExecSendDeleteSignLog(string fileName,string signInfoXml);
        int DeleteSignature(string filePath, string filePwd, int xrefId);
        int IsSignature(string filePath, string filePwd, int xrefId);
        long GetLastSignatureXrefId(string filePath, string filePwd);
        string GetAllSignId(string filePath,string filePwd);
        string CleanSignLogCache(string filePath, string filePwd);
        /// <summary>
        /// COM has no overloads, so the exporter gives the second SyncSignLogCache a decorated name
        /// such as SyncSignLogCache_2. Scripts must call that name.
        /// </summary>
        void SyncSignLogCache(string filePath, string filePwd);
        void SyncSignLogCache();
        void ViewSignCacheDlg();
    }

    /// <summary>
    /// JhPdfSignImpl 的COM事件接口（不触发事件）。
    /// </summary>
    [Guid("EB918EAE-DF27-4450-A5E7-546AFE040FFF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface JhPdfSignEvent
    {
    }
}
