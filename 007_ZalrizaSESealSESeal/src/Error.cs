/*
 * Lists named result codes for the library's operations, covering file and path failures, U-key,
 * FTP and HTTP transfers, handwriting, certificate and licence checks, and signature state.
 */
namespace Zalriza.SESeal.SESeal
{
    /// <summary>
    /// Members have no explicit values, so each takes its position from zero; inserting or
    /// reordering members renumbers all later ones wherever codes are stored as integers.
    /// </summary>
    public enum Error
    {
        /// <summary>
        /// Ok is zero, so it is also the default value of any unset Error.
        /// </summary>
        Ok,
        FileNameNotValid,
        FileNameTooLong,
        DirectoryNotFound,
        FileNotFound,
        OpenFileFailed,
        UnauthorizedAccess,
        PathNotValid,
        SecurityError,
        Unknown,
        ReadUkeyError,
        ClientNotOpen,
        NoUkeyPassword,
        NotOriginalUkey,
        ConnectFtpFailed,
        UploadFtpFailed,
        FtpNotSupport,
        DownloadFtpFailed,
        FileTooLarge,
        DownloadHttpFailed,
        UpdateHttpFailed,
        ConnectHttpFailed,
        FileNotOpened,
        SignatureNumberError,
        PageNumberNotValid,
        OperationCanceled,
        UkeyPasswordFailed,
        CanNotDelete,
        DeleteFileFailed,
        GetBitmapError,
        FileFormatError,
        OpenCryptFileFailed,
        PdfControlError,
        NotConsistentUkeyType,
        UnknownHandWriteMode,
        HandWriteFailed,
        NoHwControlDll,
        ReadSnConfigFailed,
        LicenceNotFound,
        CertificateLicenceNotValid,
        CertificateSerialNumberNotMatched,
        CertificateNotInstalled,
        ImportCounterSignatureFailed,
        FileModified,
        SignatureModified,
        ConfigNotValid,
        GxTsaError,
        UnknownDateTimeProviderName,
        LicenceNotValid,
        NoProductLicence,
        NoExportSignature,
        /// <summary>
        /// Last member, numbered 51; appending new codes after it keeps existing numbers unchanged.
        /// </summary>
        HasSimilarSignature,
    }
}
