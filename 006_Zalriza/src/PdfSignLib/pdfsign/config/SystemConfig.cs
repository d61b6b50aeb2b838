/*
 * Process-wide settings held in writable static fields: the signature algorithm, which defaults to
 * SGD_SHA1_RSA, the server type, which defaults to Local_Server, and the SKF library file name.
 */
namespace PdfSignLib.pdfsign.config
{
    class SystemConfig
    {
        /// <summary>
        /// 签名算法
        /// </summary>
        public enum SignatureAlgorithm
        {
            SGD_SHA1_RSA = 0,
            SGD_SM3_SM2 = 1,
        }
        /// <summary>
        /// Because the field is static and writable, a value set here is seen by every later reader
        /// in the process.
        /// </summary>
        public static SignatureAlgorithm SYSTEM_SIGN_ALGORITHM = SignatureAlgorithm.SGD_SHA1_RSA;

        /// <summary>
        /// 服务器类型
        /// </summary>
        public enum ServerType
        {
            Local_Server = 0,           //本地服务
            Local_SoftCert_Server = 1,  //软证签本地服务
            ESign_Server = 2,
            GA3ESeal_Server = 3,
            ZYSign_Server = 4,
        }
        public static ServerType SYSTEM_SERVER_TYPE = ServerType.Local_Server;

        /// <summary>
        /// SKF动态库名
        /// </summary>
        public static string SKF_DLL_FILE = "";

        
    }
}
