namespace Zalriza.SESeal.VerifySignLib
{
    /// <summary>
    /// 签章类型与签章错误码（0 为成功）
    /// </summary>
    public class BaseTool
    {
        /// <summary>
        /// Sign types and error codes reuse the values 1 to 3, so a bare int does not say which set
        /// it belongs to.
        /// </summary>
        public const int SIGN_TYPE_SINGLE = 1;   //单章
        public const int SIGN_TYPE_BIAOZHU = 2;  //多页同章
        public const int SIGN_TYPE_QUFENG = 3;   //骑缝章

        /// <summary>
        /// Error codes start at 1 because 0 means success.
        /// </summary>
        public const int ERROR_CERT_NULL = 1;        //证书为空
        public const int ERROR_Position_NULL = 2;    //位置为空
        public const int ERROR_SealImage_NULL = 3;   //印章图片为空
        public const int ERROR_SelectPage_NULL = 4;  //页码为空
    }
}
