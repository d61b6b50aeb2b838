using System;

namespace PdfSignLib
{
    /// <summary>
    /// PDF签章库：返回 int 的方法 0 为成功，正数为错误码（见 ErrorMsg 的 10xx）。
    /// </summary>
    public interface PDFSignLibInterface : IDisposable
    {
        /// <summary>
        /// Opening by path takes the PDF password here; SetReaderByte has no password parameter.
        /// </summary>
        int SetReader(string filePath, string password);
        int SetReaderByte(byte[] fileByte);
        void SetPdfPassword(string password);
        int SetSignatureInfo(string signatureXml);
        int CreateSignStamper();
        string GetFileContent();
        byte[] GetFileByte();
        /// <summary>
        /// The result comes back as an int code, not a string, and pkcs7 is an out value, so read
        /// pkcs7 only after checking that the code is 0.
        /// </summary>
        int PdfGenSig(byte[] cert, byte[] signValue, byte[] hash, DateTime signDate, out byte[] pkcs7);
        string AddTimestamp(string signResultB64, string tsaUrl);
        int AddSignData(string signResultB64, string hashB64);
        string GetSignDate();
        byte[] GetOutputByte();
        string GetOutputB64();
        string SearchKeyword(string filePath, string keyword);
        string GenerateImage(string text, int fontType, float fontSize, string fontName, float width, float height);
        string GetAllSignature(string filePath);
        int ConvertWordToPdf(string srcFilePath, string dstFilePath);
        string AddQRCode(string filePath, string text, int page, float posX, float posY, int xrefId);
        int IsSignature(string filePath, int xrefId);
        string GetSignatureInfo(string filePath, int xrefId);
        /// <summary>
        /// The certificate arrives as Base64 text here, while PdfGenSig takes it as raw bytes.
        /// </summary>
        int DeleteSignature(string filePath, int xrefId, string certB64);
        /// <summary>
        /// This returns long, although every xrefId parameter is int, so a caller passing the
        /// result back must narrow it.
        /// </summary>
        long GetLastSignatureXrefId(string filePath);
        string GetAllSignId(string filePath);
    }
}
