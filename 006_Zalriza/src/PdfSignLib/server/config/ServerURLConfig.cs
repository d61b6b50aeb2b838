using PdfSignLib.pdfsign.config;
using System.Security.Cryptography;

namespace PdfSignLib.server.config
{
    public class ServerURLConfig
    {
        public static string SERVER_HOST = "203.0.113.10";
        public static string PROJECTNAME = "/zyca";
        public static int SERVER_PORT = 62218;
        /// <summary>
        /// Because this default is non-empty, every property uses it as the base and ignores host
        /// and port. The value is used as-is, so it should carry its scheme and no trailing slash,
        /// since each path below starts with "/".
        /// </summary>
        public static string SERVER_URL = "http://203.0.113.10:62218";
        /// <summary>
        /// SERVER_URL_LIST, TOKEN and TENANTID are only stored here; none of the URL properties in
        /// this class reads them.
        /// </summary>
        public static string SERVER_URL_LIST = "";
        public static string TOKEN = "";
        public static string TENANTID = "";
        public static string ZyURIServerTime
        {
            get
            {
                string serverURI = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                // The test compares against "" only. If SERVER_URL is null, the test passes,
                // serverURI becomes null, and the concatenation below returns just the path.
                if (SERVER_URL != "")
                    serverURI = SERVER_URL;
                serverURI = serverURI + PROJECTNAME +"/api/getServerTime";
                return serverURI;
            }
        }

        public static string ZyURIVerifyUsernameAndPswd
        {
            get
            {
                string serverURI = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    serverURI = SERVER_URL;
                serverURI = serverURI + "/api/blade-auth/oauth/token";
                return serverURI;
            }
        }

        public static string ZyURIFileSignInfo
        {
            get
            {
                string serverURI = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    serverURI = SERVER_URL;
                serverURI = serverURI + PROJECTNAME + "/api/uKey/sign/submit";
                return serverURI;
            }
        }

        public static string ZyURIVerifySESeal
        {
            get
            {
                string serverURI = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    serverURI = SERVER_URL;
                serverURI = serverURI + PROJECTNAME + "/api/verifySESeal";
                return serverURI;
            }
        }

        public static string ZyURIServerSignTime
        {
            get
            {
                string serverURI = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    serverURI = SERVER_URL;
                serverURI = serverURI + PROJECTNAME + "/api/getServerSignTime";
                return serverURI;
            }
        }

        public static string CertOfAccountURI
        {
            get
            {
                string str = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    str = SERVER_URL;
                // Only ESign_Server selects the /esign/rest/... form. Every other server type
                // falls through to /tgsign/rest/..., and the same two-way choice repeats in the
                // SOF_* properties below.
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    str = str + "/esign/rest/user!SOF_GetCloudCert.xml";
                }
                else
                {
                    str = str + "/tgsign/rest/sign-rest!SOF_GetCloudCert.xml";
                }
                return str;
            }
        }

        public static string SealOfCertURI
        {
            get
            {
                string str = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    str = SERVER_URL;
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    str = str + "/esign/rest/seal!SOF_GetCertSeals.xml";
                }
                else
                {
                    str = str + "/tgsign/rest/seal-rest!SOF_GetCertSeals.xml";
                }
                return str;
            }
        }

        public static string AddSignRecordURI
        {
            get
            {
                string str = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    str = SERVER_URL;
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    str = str + "/esign/rest/sign!SOF_AddSignLog.xml";
                }
                else
                {
                    str = str + "/tgsign/rest/sign-rest!SOF_AddSignLog.xml";
                }
                return str;
            }
        }


        public static string SignOfAccountURI
        {
            get
            {
                string str = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    str = SERVER_URL;
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    str = str + "/esign/rest/sign!SOF_SignDataByCloud.xml";
                }
                else
                {
                    str = str + "/tgsign/rest/sign-rest!SOF_SignDataByCloud.xml";
                }
                return str;
            }
        }

        public static string UpdateSignRecordURI
        {
            get
            {
                string str = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    str = SERVER_URL;
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    str = str + "/esign/rest/sign!SOF_UpdateSignLog.xml";
                }
                else
                {
                    str = str + "/tgsign/rest/sign-rest!SOF_UpdateSignLog.xml";
                }
                return str;
            }
        }

        public static string SendPwdMsgURI
        {
            get
            {
                string str = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    str = SERVER_URL;
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    str = str + "/esign/rest/user!SOF_SendPwdMsg.xml";
                }
                else
                {
                    // On the tgsign side this call goes through the sign-rest resource, while the
                    // esign side uses user.
                    str = str + "/tgsign/rest/sign-rest!SOF_SendPwdMsg.xml";
                }
                return str;
            }
        }

        public static string CreateESignUserURI
        {
            get
            {
                string str = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    str = SERVER_URL;
                // Unlike its neighbours, this URL ignores SYSTEM_SERVER_TYPE and always uses the
                // /esign path.
                return str + "/esign/rest/user!SOF_CreateUser.xml";
            }
        }

        public static string UploadSealURI
        {
            get
            {
                string str = "http://" + SERVER_HOST + ":" + SERVER_PORT;
                if (SERVER_URL != "")
                    str = SERVER_URL;
                if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
                {
                    str = str + "/esign/rest/seal!SOF_UploadCertSeal.xml";
                }
                else
                {
                    str = str + "/tgsign/rest/seal-rest!SOF_UploadCertSeal.xml";
                }
                return str;
            }
        }
    }
}
