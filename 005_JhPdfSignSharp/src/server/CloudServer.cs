/*
 * Talks to a remote signing server over HTTP for one signing job: it builds XML request bodies
 * from the ParamSign it was given and from the Signature it keeps, posts them, and parses the XML
 * replies back into that same Signature. Calls pass data to each other through signature: the
 * certificate reply stores CertB64, which the seal request sends; the server-signing reply stores
 * SignResult, which the sign-record request sends; and the add-record reply stores the signID in
 * Sid, which later updates carry. Each XML call returns 0 on success or a positive code, and an
 * empty reply or any exception becomes 5110. A second group posts key=value forms and reads JSON
 * replies for login checks, seal verification, server time and sign-log upload. GetServerTime also
 * rewrites the static ServerURLConfig host and port and saves AppConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security;
using Zalriza.SESeal;
using PdfSignLib.pdfsign.param;
using PdfSignLib.server.util;
using PdfSignLib.server.config;
using Zalriza.Common;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PdfSignLib.pdfsign.config;

namespace JhPdfSignSharp.server
{
    /// <summary>
    /// 服务器端签章
    /// </summary>
    public class CloudServer
    {
        /// <summary>
        /// Set by every constructor except the parameterless one. Most request builders read Cert,
        /// File and Seal from it, so after the parameterless constructor only calls that avoid it,
        /// such as CreateESignAccount, SendSignPwd, VerifySESeal(sealCode), VerifySESealImg and the
        /// static methods, run without a NullReferenceException.
        /// </summary>
        private ParamSign paramSign;
        /// <summary>
        /// Working state shared by the calls of one job. Parse methods write into it (CertB64, the
        /// seal via LoadByXML, SignResult, Sid) and later request builders read those values back,
        /// so the order of server calls decides what each request carries.
        /// </summary>
        private Signature signature;
        /// <summary>
        /// Stays null unless the three- or four-argument constructor sets it. When it and esignPwd
        /// are both non-empty they are sent as payAccount/payPwd; otherwise the certificate's
        /// Mobile and UserPwd go in their place. It is also the USERNAME form value in
        /// GetServerSignTime and UploadSignLogToServer.
        /// </summary>
        private readonly string esignAccount;
        /// <summary>
        /// Only used as payPwd, and only together with a non-empty esignAccount.
        /// </summary>
        private readonly string esignPwd;

        /// <summary>
        /// 服务器端签名 签章信息
        /// </summary>
        public Signature SignInfo { get { return signature; } }
        /// <summary>
        /// 签章相关参数信息
        /// </summary>
        public ParamSign ParamSign { get { return paramSign; } }

        /// <summary>
        /// Leaves paramSign and signature null, so only methods that read neither field can be used
        /// on such an instance.
        /// </summary>
        public CloudServer()
        {

        }

        /// <summary>
        /// 服务器签章(e签宝）
        /// </summary>
        /// <param name="param"></param>
        /// <param name="algType"></param>
        public CloudServer(ParamSign param, int algType)
        {
            this.paramSign = param;
            // Copies page, position, certificate, seal data and SId out of param, so param.File,
            // param.Cert and param.Seal must all be non-null here. Unlike the four-argument
            // constructor, SignServerType and SignDate are not assigned.
            this.signature = new Signature(param.SignType, algType, param.File.PosPage, param.File.PosType, param.File.PosX, param.File.PosY,
                param.Cert.CertB64, param.Cert.CertId, param.Seal.SealData, param.SId);
        }

        /// <summary>
        /// 服务器签章（e签宝）
        /// </summary>
        /// <param name="param"></param>
        /// <param name="algType"></param>
        /// <param name="esignAccount"></param>
        /// <param name="esignPwd"></param>
        public CloudServer(ParamSign param, int algType, string esignAccount, string esignPwd)
        {
            this.paramSign = param;
            this.esignAccount = esignAccount;
            this.esignPwd = esignPwd;

            this.signature = new Signature(param.SignType, algType, param.File.PosPage, param.File.PosType, param.File.PosX, param.File.PosY,
                param.Cert.CertB64, param.Cert.CertId, param.Seal.SealData, param.SId);
            // Only this constructor assigns these two; the SignDate set here is sent as the
            // signDate element of CreateSignRequest when it is non-empty.
            this.signature.SignServerType = paramSign.SignServerType;
            this.signature.SignDate = param.SignDate;
        }

        /// <summary>
        /// 服务器印章验签（e签宝）
        /// </summary>
        /// <param name="param"></param>
        /// <param name="esignAccount"></param>
        /// <param name="esignPwd"></param>
        public CloudServer(ParamSign param, string esignAccount, string esignPwd)
        {
            this.paramSign = param;
            this.esignAccount = esignAccount;
            this.esignPwd = esignPwd;
            // This Signature overload takes only type, page and position, so no algorithm,
            // certificate or seal data is loaded. param.Cert and param.Seal are not read here, but
            // request builders called later would still read them.
            this.signature = new Signature(param.SignType, param.File.PosPage, param.File.PosX, param.File.PosY);
        }


        /// <summary>
        /// XML 文本转义
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeXml(object value)
        {
            // Null stays null, and StringBuilder.Append of a null string adds nothing, so that
            // element is sent empty. Otherwise the five XML special characters become entities,
            // e.g. "a&b<c" becomes "a&amp;b&lt;c".
            return value == null ? null : SecurityElement.Escape(value.ToString());
        }

        /// <summary>
        /// 证书获取请求
        /// </summary>
        /// <returns></returns>
        private string CreateCertRequest()
        {
            // Elements go out in a fixed order: account, password and identifyMode always, then
            // payAccount/payPwd and signType only when SYSTEM_SERVER_TYPE is ESign_Server.
            StringBuilder buffer = new StringBuilder();
            buffer.Append("<inDatas>");
            buffer.Append("<account>").Append(EscapeXml(paramSign.Cert.Mobile)).Append("</account>");
            buffer.Append("<password>").Append(EscapeXml(paramSign.Cert.UserPwd)).Append("</password>");
            buffer.Append("<identifyMode>").Append(EscapeXml(paramSign.Cert.AuthType)).Append("</identifyMode>");

            //收费用户
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                // Both values must be non-empty to be used. For example, esignAccount "acc" with
                // an empty esignPwd falls back to Mobile and UserPwd for both elements, so the
                // pair never mixes sources.
                if (!string.IsNullOrEmpty(this.esignAccount) && !string.IsNullOrEmpty(this.esignPwd))
                {
                    buffer.Append("<payAccount>").Append(EscapeXml(this.esignAccount)).Append("</payAccount>");
                    buffer.Append("<payPwd>").Append(EscapeXml(this.esignPwd)).Append("</payPwd>");
                }
                else
                {
                    buffer.Append("<payAccount>").Append(EscapeXml(paramSign.Cert.Mobile)).Append("</payAccount>");
                    buffer.Append("<payPwd>").Append(EscapeXml(paramSign.Cert.UserPwd)).Append("</payPwd>");
                }

                // SGD_SM3_SM2 selects SM2; any other configured algorithm sends RSA.
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    buffer.Append("<signType>").Append("SM2").Append("</signType>");
                }
                else
                {
                    buffer.Append("<signType>").Append("RSA").Append("</signType>");
                }
            }

            buffer.Append("</inDatas>");

            return buffer.ToString();
        }

        /// <summary>
        /// 印章获取请求
        /// </summary>
        /// <returns></returns>
        private string CreateSealRequest()
        {
            // Needs no account or password; the certificate alone identifies whose seals are asked
            // for.
            StringBuilder buffer = new StringBuilder();
            buffer.Append("<inDatas>");
            // CertB64 is either the certificate handed to the constructor or, after
            // GetCertFromServer succeeds, the trimmed one from its reply; with neither, the
            // element goes out empty.
            buffer.Append("<userCert>").Append(EscapeXml(signature.CertB64)).Append("</userCert>");
            //收费用户
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                // Unlike CreateCertRequest, no pay credentials are added here, only the algorithm
                // element, and only for ESign_Server.
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    buffer.Append("<signType>").Append("SM2").Append("</signType>");
                }
                else
                {
                    buffer.Append("<signType>").Append("RSA").Append("</signType>");
                }
            }

            buffer.Append("</inDatas>");

            return buffer.ToString();
        }

        /// <summary>
        /// 签章添加请求
        /// </summary>
        /// <returns></returns>
        private string CreateSignRequest()
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append("<inDatas>");
            // AddSignToServer and UpdateSignToServer both post this same body; only the URI
            // differs. signID is written only once Sid is non-empty, which ParseSignResponse
            // arranges after a successful add, so an update that follows an add names the record.
            if (!string.IsNullOrEmpty(signature.Sid))
            {
                buffer.Append("<signID>").Append(EscapeXml(signature.Sid)).Append("</signID>");
            }
            // certID and sesealId are always present, as empty elements when the values are null.
            buffer.Append("<certID>").Append(EscapeXml(signature.CertId)).Append("</certID>");
            buffer.Append("<sesealId>").Append(EscapeXml(signature.SealId)).Append("</sesealId>");
            if (!string.IsNullOrEmpty(signature.SignDate))
            {
                buffer.Append("<signDate>").Append(EscapeXml(signature.SignDate)).Append("</signDate>");
            }
            // SignResult is filled by SignFromServer; calling that first puts the server-made
            // signature into this record, otherwise the element is left out.
            if (!string.IsNullOrEmpty(signature.SignResult))
            {
                buffer.Append("<signature>").Append(EscapeXml(signature.SignResult)).Append("</signature>");
            }
            buffer.Append("<fileName>").Append(EscapeXml(paramSign.File.FileName)).Append("</fileName>");
            // The digest is optional here, whereas CreateSignCloudRequest always writes its inData
            // element.
            if (!string.IsNullOrEmpty(signature.HashB64))
            {
                buffer.Append("<fileDigist>").Append(EscapeXml(signature.HashB64)).Append("</fileDigist>");
            }

            //收费用户
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                if (!string.IsNullOrEmpty(this.esignAccount) && !string.IsNullOrEmpty(this.esignPwd))
                {
                    buffer.Append("<payAccount>").Append(EscapeXml(this.esignAccount)).Append("</payAccount>");
                    buffer.Append("<payPwd>").Append(EscapeXml(this.esignPwd)).Append("</payPwd>");
                }
                else
                {
                    buffer.Append("<payAccount>").Append(EscapeXml(paramSign.Cert.Mobile)).Append("</payAccount>");
                    buffer.Append("<payPwd>").Append(EscapeXml(paramSign.Cert.UserPwd)).Append("</payPwd>");
                }

                // The signer's own account and password follow the pay pair, so with no
                // esignAccount the same Mobile/UserPwd values appear twice in the body.
                buffer.Append("<account>").Append(EscapeXml(paramSign.Cert.Mobile)).Append("</account>");
                buffer.Append("<password>").Append(EscapeXml(paramSign.Cert.UserPwd)).Append("</password>");
                // From this request on the algorithm element is named serverType, whereas the
                // certificate and seal requests call it signType; the values SM2/RSA are the same.
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    buffer.Append("<serverType>").Append("SM2").Append("</serverType>");
                }
                else
                {
                    buffer.Append("<serverType>").Append("RSA").Append("</serverType>");
                }
            }

            buffer.Append("</inDatas>");

            return buffer.ToString();
        }

        /// <summary>
        /// 上传签名至云端(生成数字签名）
        /// </summary>
        /// <returns></returns>
        private string CreateSignCloudRequest()
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append("<inDatas>");
            // Carries the same account, password and identifyMode trio as CreateCertRequest.
            buffer.Append("<account>").Append(EscapeXml(paramSign.Cert.Mobile)).Append("</account>");
            buffer.Append("<password>").Append(EscapeXml(paramSign.Cert.UserPwd)).Append("</password>");
            buffer.Append("<identifyMode>").Append(EscapeXml(paramSign.Cert.AuthType)).Append("</identifyMode>");
            buffer.Append("<signType>pkcs7</signType>");//云签章添加pkcs7
            // inData is always written; if HashB64 has not been set on signature before
            // SignFromServer, it goes out empty.
            buffer.Append("<inData>").Append(EscapeXml(signature.HashB64)).Append("</inData>");

            //收费用户
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                // Same pay-credential fallback as in CreateCertRequest: both values must be
                // non-empty to be used.
                if (!string.IsNullOrEmpty(this.esignAccount) && !string.IsNullOrEmpty(this.esignPwd))
                {
                    buffer.Append("<payAccount>").Append(EscapeXml(this.esignAccount)).Append("</payAccount>");
                    buffer.Append("<payPwd>").Append(EscapeXml(this.esignPwd)).Append("</payPwd>");
                }
                else
                {
                    buffer.Append("<payAccount>").Append(EscapeXml(paramSign.Cert.Mobile)).Append("</payAccount>");
                    buffer.Append("<payPwd>").Append(EscapeXml(paramSign.Cert.UserPwd)).Append("</payPwd>");
                }

                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    buffer.Append("<serverType>").Append("SM2").Append("</serverType>");
                }
                else
                {
                    buffer.Append("<serverType>").Append("RSA").Append("</serverType>");
                }
            }
            buffer.Append("</inDatas>");

            return buffer.ToString();
        }

        /// <summary>
        /// 密码发送请求
        /// </summary>
        /// <returns></returns>
        private string CreateMobilePwdRequest(string mobile)
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append("<inDatas>");
            // The phone number comes from the argument, not from paramSign.Cert.Mobile, so this
            // request needs no ParamSign.
            buffer.Append("<telephone>").Append(EscapeXml(mobile)).Append("</telephone>");
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    buffer.Append("<serverType>").Append("SM2").Append("</serverType>");
                }
                else
                {
                    buffer.Append("<serverType>").Append("RSA").Append("</serverType>");
                }
            }

            buffer.Append("</inDatas>");

            return buffer.ToString();
        }

        /// <summary>
        /// 上传印章请求
        /// </summary>
        /// <returns></returns>
        private string CreateUploadSealRequest(string imgB64)
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append("<inDatas>");

            // SignInfo returns the same signature object, so CertB64 must already come from the
            // constructor or from GetCertFromServer.
            buffer.Append("<userCert>").Append(EscapeXml(this.SignInfo.CertB64)).Append("</userCert>");
            buffer.Append("<seal>");
            buffer.Append("<image>").Append(EscapeXml(imgB64)).Append("</image>");
            buffer.Append("<isSave>").Append(0).Append("</isSave>");//0临时印章 1永久入库印章
            buffer.Append("</seal>");
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    buffer.Append("<serverType>").Append("SM2").Append("</serverType>");
                }
                else
                {
                    buffer.Append("<serverType>").Append("RSA").Append("</serverType>");
                }
            }

            buffer.Append("</inDatas>");

            return buffer.ToString();
        }

        /// <summary>
        /// 解析申请证书返回结果
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private int ParseCertResponse(string response)
        {
            XmlDocument xDoc = new XmlDocument();
            // With XmlResolver set to null, loading fetches no external DTDs or entities. LoadXml
            // throws XmlException on malformed text, and the calling method turns that into 5110.
            xDoc.XmlResolver = null;
            xDoc.LoadXml(response);
            XmlElement rootElem = xDoc.DocumentElement;

            string retCodeStr = XmlUtil.GetElementText(rootElem, "retcode");
            if (string.IsNullOrEmpty(retCodeStr))
            {
                return 5110;
            }
            // A non-numeric retcode makes Convert.ToInt32 throw FormatException, which also ends
            // as 5110 in the caller.
            int retCode = Convert.ToInt32(retCodeStr);
            // Mapping: 1 gives 5111, 2 gives 5112, 4 gives 5113, 0 goes on to read the
            // certificate, and any other value, including 3, gives 5119.
            if (retCode == 1)
            {
                return 5111;
            }
            else if (retCode == 2)
            {
                return 5112;
            }
            else if (retCode == 4)
            {
                return 5113;
            }
            else if (retCode == 0)
            {

            }
            else
            {
                return 5119;
            }

            string certB64 = XmlUtil.GetElementText(rootElem, "Cert");
            // A success reply without Cert is treated like retcode 1 and returns 5111.
            if (string.IsNullOrEmpty(certB64))
            {
                return 5111;
            }
            // Trim drops whitespace or line breaks around the Base64 text before it is stored and
            // later sent as userCert.
            signature.CertB64 = certB64.Trim();
            return 0;
        }

        /// <summary>
        /// 解析申请印章返回结果
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private int ParseSealResponse(string response)
        {
            // Shared by GetSealFromServer and UploadSealToServer, so both pick and load a seal the
            // same way.
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(response);
            XmlElement rootElem = xDoc.DocumentElement;

            string retCodeStr = XmlUtil.GetElementText(rootElem, "retcode");
            if (string.IsNullOrEmpty(retCodeStr))
            {
                return 5110;
            }
            int retCode = Convert.ToInt32(retCodeStr);
            // Seal replies have their own mapping: 1→5116, 2→5117, 3→5125, 4→5126, 5→5127, 6→5128,
            // 7→5132, 0 continues, anything else 5119.
            if (retCode == 1)
            {
                return 5116;
            }
            else if (retCode == 2)
            {
                return 5117;
            }
            else if (retCode == 3)
            {
                return 5125;
            }
            else if (retCode == 4)
            {
                return 5126;
            }
            else if (retCode == 5)
            {
                return 5127;
            }
            else if (retCode == 6)
            {
                return 5128;
            }
            else if (retCode == 7)
            {
                return 5132;
            }
            else if (retCode == 0)
            {

            }
            else
            {
                return 5119;
            }
            XmlElement sealListElem = XmlUtil.GetElement(rootElem, "seallist");
            // A success reply without a seallist element, or with no seal inside it, gives 5118.
            if (sealListElem == null)
            {
                return 5118;
            }
            // GetElementsByTagName matches seal elements at any depth under seallist, in document
            // order.
            XmlNodeList sealNodeList = sealListElem.GetElementsByTagName("seal");
            if (sealNodeList == null || sealNodeList.Count <= 0)
            {
                return 5118;
            }
            // With a positive SealType, the first seal whose type matches is chosen; with no Seal,
            // or SealType 0 or below, the first seal is taken. For example, SealType 2 against
            // seals of types 1, 2, 2 picks the second one.
            if (paramSign.Seal != null && paramSign.Seal.SealType > 0)
            {
                for (int i = 0; i < sealNodeList.Count; i++)
                {
                    // sealListElem is reused as the loop cursor: break leaves it on the match, and
                    // each non-match resets it to null. Because Count is at least 1, the loop
                    // always overwrites the seallist element, so when nothing matches it ends as
                    // null. A non-numeric type throws FormatException.
                    sealListElem = (XmlElement)sealNodeList.Item(i);
                    string sealTypeStr = XmlUtil.GetElementText(sealListElem, "type");
                    if (!string.IsNullOrEmpty(sealTypeStr) && Convert.ToInt32(sealTypeStr) == paramSign.Seal.SealType)
                    {
                        break;
                    }
                    else
                    {
                        sealListElem = null;
                    }
                }
            }
            else
            {
                sealListElem = (XmlElement)sealNodeList.Item(0);
            }
            // Null here means no seal matched the requested SealType.
            if (sealListElem == null)
            {
                return 5118;
            }
            // LoadByXML fills signature from the chosen seal element; any positive result becomes
            // 5120.
            if (signature.LoadByXML(sealListElem) > 0)
            {
                return 5120;
            }
            return 0;
        }

        /// <summary>
        /// 解析签名添加结果
        /// </summary>
        /// <returns></returns>
        private int ParseSignResponse(string response)
        {
            // Used for both the add and the update reply.
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(response);
            XmlElement rootElem = xDoc.DocumentElement;

            string retCodeStr = XmlUtil.GetElementText(rootElem, "retcode");
            if (string.IsNullOrEmpty(retCodeStr))
            {
                return 5110;
            }
            int retCode = Convert.ToInt32(retCodeStr);
            // Sign-record replies map 1 to 5113 and 3 to 5112; 0 continues, and 2 or any other
            // value gives 5119.
            if (retCode == 1)
            {
                return 5113;
            }
            else if (retCode == 3)
            {
                return 5112;
            }
            else if (retCode == 0)
            {

            }
            else
            {
                return 5119;
            }

            string signID = XmlUtil.GetElementText(rootElem, "signID");
            // Sid is overwritten only when the reply carries a non-empty signID, so an update
            // reply without one keeps the id from the earlier add.
            if (!string.IsNullOrEmpty(signID))
            {
                signature.Sid = signID;
            }
            return 0;
        }

        /// <summary>
        /// 解析用户签名上传返回结果
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private int ParseSignCloudResponse(string response)
        {
            // Reads the server-made signature after SignFromServer posts the hash.
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(response);
            XmlElement rootElem = xDoc.DocumentElement;

            string retCodeStr = XmlUtil.GetElementText(rootElem, "retcode");
            if (string.IsNullOrEmpty(retCodeStr))
            {
                return 5110;
            }
            int retCode = Convert.ToInt32(retCodeStr);
            // Same retcode mapping as ParseCertResponse.
            if (retCode == 1)
            {
                return 5111;
            }
            else if (retCode == 2)
            {
                return 5112;
            }
            else if (retCode == 4)
            {
                return 5113;
            }
            else if (retCode == 0)
            {

            }
            else
            {
                return 5119;
            }

            string signatureStr = XmlUtil.GetElementText(rootElem, "SignedData");
            // A success reply without SignedData returns 5110, the same code as a transport
            // failure, not one of the retcode errors.
            if (string.IsNullOrEmpty(signatureStr))
            {
                return 5110;
            }
            // Stored untrimmed, unlike the certificate; CreateSignRequest later sends it as the
            // signature element.
            signature.SignResult = signatureStr;
            return 0;
        }

        /// <summary>
        /// 解析密码发送返回结果
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private int ParseMobilePwdResponse(string response)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(response);
            XmlElement rootElem = xDoc.DocumentElement;
            string retCodeStr = XmlUtil.GetElementText(rootElem, "retcode");
            if (string.IsNullOrEmpty(retCodeStr))
            {
                return 5110;
            }
            int retCode = Convert.ToInt32(retCodeStr);
            // There is no payload, so retcode 0 returns at once; 1→5130, 2→5131, 3→5113, anything
            // else 5119.
            if (retCode == 0)
            {
                return 0;
            }
            else if (retCode == 1)
            {
                return 5130;
            }
            else if (retCode == 2)
            {
                return 5131;
            }
            else if (retCode == 3)
            {
                return 5113;
            }
            else
            {
                return 5119;
            }
        }

        /// <summary>
        /// 解析创建个人用户返回结果
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private int ParseCreateUserResponse(string response)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(response);
            XmlElement rootElem = xDoc.DocumentElement;
            string retCodeStr = XmlUtil.GetElementText(rootElem, "retcode");
            if (string.IsNullOrEmpty(retCodeStr))
            {
                return 5110;
            }
            int retCode = Convert.ToInt32(retCodeStr);
            // 1→5141, 2→5142, 3→5113, anything else 5119; nothing beyond retcode is read on
            // success.
            if (retCode == 0)
            {
                return 0;
            }
            else if (retCode == 1)
            {
                return 5141;
            }
            else if (retCode == 2)
            {
                return 5142;
            }
            else if (retCode == 3)
            {
                return 5113;
            }
            else
            {
                return 5119;
            }
        }

        /// <summary>
        /// 获取远程服务器签名证书
        /// </summary>
        /// <returns></returns>
        public int GetCertFromServer()
        {
            // Same sequence for every XML call here: build the body, post it, treat an empty reply
            // as 5110, then let the parser map retcode and update signature.
            string xmlReqInfo = CreateCertRequest();
            if (string.IsNullOrEmpty(xmlReqInfo))
            {
                return 5114;
            }
            try
            {
                string uri = ServerURLConfig.CertOfAccountURI;
                string response = HttpUtil.PostResponse(uri, xmlReqInfo);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }
                int retCode = ParseCertResponse(response);
                // Parsers return only 0 or a positive code, so a positive value is passed straight
                // back and 0 reaches the final return.
                if (retCode > 0) { return retCode; }
            }
            catch (Exception ex)
            {
                // Any exception from posting, XML loading or number conversion is caught and
                // reported as 5110, the same as an empty reply.
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 获取远程服务器签名印章
        /// </summary>
        /// <returns></returns>
        public int GetSealFromServer()
        {
            string xmlReqInfo = CreateSealRequest();
            if (string.IsNullOrEmpty(xmlReqInfo))
            {
                return 5115;
            }
            try
            {
                // The request carries signature.CertB64, and a successful reply loads the chosen
                // seal into signature.
                string uri = ServerURLConfig.SealOfCertURI;
                string response = HttpUtil.PostResponse(uri, xmlReqInfo);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }
                int retCode = ParseSealResponse(response);
                if (retCode > 0) { return retCode; }
            }
            catch (Exception ex)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 增加服务器记录
        /// </summary>
        /// <returns></returns>
        public int AddSignToServer()
        {
            string xmlReqInfo = CreateSignRequest();
            if (string.IsNullOrEmpty(xmlReqInfo))
            {
                return 5122;
            }
            try
            {
                // On success ParseSignResponse stores the returned signID in signature.Sid, which
                // a later UpdateSignToServer then sends.
                string uri = ServerURLConfig.AddSignRecordURI;
                string response = HttpUtil.PostResponse(uri, xmlReqInfo);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }
                int retCode = ParseSignResponse(response);
                if (retCode > 0) { return retCode; }
            }
            catch (Exception ex)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 上传签名至云端
        /// </summary>
        /// <returns></returns>
        public int SignFromServer()
        {
            string xmlReqInfo = CreateSignCloudRequest();
            if (string.IsNullOrEmpty(xmlReqInfo))
            {
                return 5122;
            }
            try
            {
                // On success SignedData is kept as signature.SignResult, so calling this before
                // AddSignToServer or UpdateSignToServer carries it into the record.
                string uri = ServerURLConfig.SignOfAccountURI;
                string response = HttpUtil.PostResponse(uri, xmlReqInfo);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }
                int retCode = ParseSignCloudResponse(response);
                if (retCode > 0) { return retCode; }
            }
            catch (Exception ex)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 更新服务器记录
        /// </summary>
        /// <returns></returns>
        public int UpdateSignToServer()
        {
            string xmlReqInfo = CreateSignRequest();
            if (string.IsNullOrEmpty(xmlReqInfo))
            {
                return 5122;
            }
            try
            {
                // Same body as AddSignToServer, posted to the update URI; signID is included only
                // once Sid is set, for example by an earlier add.
                string uri = ServerURLConfig.UpdateSignRecordURI;
                string response = HttpUtil.PostResponse(uri, xmlReqInfo);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }
                int retCode = ParseSignResponse(response);
                if (retCode > 0) { return retCode; }
            }
            catch (Exception ex)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 发送登录密码
        /// </summary>
        /// <returns></returns>
        public int SendSignPwd(string mobile)
        {
            string xmlReqInfo = CreateMobilePwdRequest(mobile);
            if (string.IsNullOrEmpty(xmlReqInfo))
            {
                return 5122;
            }
            try
            {
                string uri = ServerURLConfig.SendPwdMsgURI;
                // The reply goes through ParseMobilePwdResponse, so only 0, 5130, 5131, 5113, 5119
                // or 5110 come back.
                string response = HttpUtil.PostResponse(uri, xmlReqInfo);

                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }
                int retCode = ParseMobilePwdResponse(response);
                if (retCode > 0) { return retCode; }
            }
            catch (Exception ex)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        ///创建个人用户
        /// </summary>
        /// <returns></returns>
        public int CreateESignAccount(string request)
        {
            try
            {
                // The body is posted exactly as the caller built it, and no instance field is
                // read, so this works after the parameterless constructor.
                string uri = ServerURLConfig.CreateESignUserURI;
                string response = HttpUtil.PostResponse(uri, request);

                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int retCode = ParseCreateUserResponse(response);
                if (retCode > 0) { return retCode; }
            }
            catch (Exception ex)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 上传印章
        /// </summary>
        /// <returns></returns>
        public int UploadSealToServer(string imgB64)
        {

            // The image is sent as a temporary seal, and the reply goes through ParseSealResponse,
            // so seal-list handling, SealType selection and loading into signature work as in
            // GetSealFromServer; paramSign must be non-null for that.
            string xmlReqInfo = CreateUploadSealRequest(imgB64);

            if (string.IsNullOrEmpty(xmlReqInfo))
            {
                return 5122;
            }
            try
            {
                string uri = ServerURLConfig.UploadSealURI;
                string response = HttpUtil.PostResponse(uri, xmlReqInfo);

                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int retCode = ParseSealResponse(response);
                if (retCode > 0) { return retCode; }
            }
            catch (Exception ex)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// Tries each address in AppConfig.SignLogUrlList in turn and returns the first server time
        /// obtained, or null.
        /// </summary>
        public static DateTime? GetServerTime(string reqInfo)
        {
            // When AppConfig.Load returns null, a fresh AppConfig is used, and it is saved back
            // after a successful reply.
            AppConfig appConfig = AppConfig.Load();
            if (appConfig == null)
                appConfig = new AppConfig();

            // The try sits inside the loop, so an exception ends only the current attempt and the
            // next address is tried.
            foreach (var logUrl in appConfig.SignLogUrlList)
            {
                DateTime? time = null;
                try
                {
                    // Each candidate is logged before use, empty ones included.
                    Zalriza.Common.MyLog.WritLog(logUrl);
                    if (!string.IsNullOrEmpty(logUrl))
                    {
                        // A parsed address replaces the static ServerURLConfig host and port,
                        // which are shared by the whole process. When the entry is empty or
                        // SmartParse returns null, the previous values stay in use.
                        var result = UrlParserUtility.SmartParse(logUrl);
                        if (result != null)
                        {
                            //解析正确
                            ServerURLConfig.SERVER_HOST = result.IpAddress;
                            ServerURLConfig.SERVER_PORT = result.Port;
                            Zalriza.Common.MyLog.WritLog("端口" + result.IpAddress + ", " + result.Port);
                        }
                    }
                    // An empty reply, or one that fails the checks below, returns null at once
                    // without trying the remaining addresses; only an exception moves the loop on.
                    string response = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIServerTime, reqInfo);
                    if (string.IsNullOrEmpty(response))
                    {
                        return null;
                    }

                    // A non-JSON reply, or a JSON array that fails the JObject cast, throws here
                    // and is handled by the catch as a failed address.
                    JObject responseJson = (JObject)JsonConvert.DeserializeObject(response);
                    // Success needs code "200" as text, a data object and data.ServerTime; an
                    // integer code 200 passes too, because the token prints as 200.
                    if (responseJson != null && responseJson["code"] != null && responseJson["code"].ToString() == "200" && responseJson["data"] != null && responseJson["data"]["ServerTime"] != null)
                    {
                        appConfig.LastUpdateTime = DateTime.Now;
                        // Each branding field is copied only when present and non-empty, so
                        // missing ones keep their saved values.
                        if (responseJson["data"]["SignSysName"] != null && !string.IsNullOrEmpty(responseJson["data"]["SignSysName"].ToString())) appConfig.AppName = responseJson["data"]["SignSysName"].ToString();
                        if (responseJson["data"]["SignSysUrl"] != null && !string.IsNullOrEmpty(responseJson["data"]["SignSysUrl"].ToString())) appConfig.SignSysUrl = responseJson["data"]["SignSysUrl"].ToString();
                        if (responseJson["data"]["SignSysLogoUrl"] != null && !string.IsNullOrEmpty(responseJson["data"]["SignSysLogoUrl"].ToString())) appConfig.SignSysLogoUrl = responseJson["data"]["SignSysLogoUrl"].ToString();
                        if (responseJson["data"]["SignSysErCodeUrl"] != null && !string.IsNullOrEmpty(responseJson["data"]["SignSysErCodeUrl"].ToString())) appConfig.SignSysErCodeUrl = responseJson["data"]["SignSysErCodeUrl"].ToString();
                        if (responseJson["data"]["SignSysVersion"] != null && !string.IsNullOrEmpty(responseJson["data"]["SignSysVersion"].ToString())) appConfig.SignSysVersion = responseJson["data"]["SignSysVersion"].ToString();
                        if (responseJson["data"]["SignSysCopyRight"] != null && !string.IsNullOrEmpty(responseJson["data"]["SignSysCopyRight"].ToString())) appConfig.SignSysCopyRight = responseJson["data"]["SignSysCopyRight"].ToString();

                        // Settings are saved before ServerTime is parsed; if DateTime.Parse then
                        // throws, the catch logs it, time stays null, and the loop tries the next
                        // address with these updates already saved.
                        appConfig.Save();
                        time = DateTime.Parse(responseJson["data"]["ServerTime"].ToString());
                    }
                    else
                    {
                        return null;
                    }

                }
                catch (Exception ex)
                {
                    MyLog.WritLog("请求地址: " + ServerURLConfig.ZyURIServerTime + ",执行GetServerTime失败:" + ex.Message);
                }
                if (time.HasValue)
                {
                    // The address that produced a time is remembered as SignLogUrl, so AppConfig
                    // is saved a second time.
                    appConfig.SignLogUrl = logUrl;
                    appConfig.Save();
                    return time;
                }
            }
            // Reached when the list is empty or every address threw.
            return null;
        }
        /// <summary>
        /// Static and independent of instance state. Returns true only when the reply has Code "0"
        /// and a Result that Convert.ToBoolean reads as true; every failure gives false, including
        /// a Result such as "yes" that throws FormatException.
        /// </summary>
        public static bool VerifyLogin(string username, string password)
        {
            try
            {
                Dictionary<string, string> pairs = new Dictionary<string, string>();
                StringBuilder buffer = new StringBuilder();

                // The body is sent as key=value pairs with a trailing '&', e.g.
                // USERNAME=u1&PASSWORD=p1&. The values are URL-encoded.
                pairs.Add("USERNAME", username);
                pairs.Add("PASSWORD", password);
                foreach (var key in pairs.Keys)
                {
                    buffer.AppendFormat("{0}={1}&", key, HttpUtil.UrlEncode(pairs[key], Encoding.UTF8));
                }

                string response = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifyUsernameAndPswd, buffer.ToString());
                if (string.IsNullOrEmpty(response))
                {
                    return false;
                }

                JObject responseJson = (JObject)JsonConvert.DeserializeObject(response);
                if (responseJson != null && responseJson["Code"] != null && responseJson["Code"].ToString() == "0" && responseJson["Result"] != null)
                {
                    return Convert.ToBoolean(responseJson["Result"].ToString());
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Unlike VerifyLogin, the values are appended as given, without URL-encoding.
        /// paramSign.SId is read directly, so a null paramSign throws and is reported as Code -100.
        /// </summary>
        public string VerifySESeal(string username, string sealCode)
        {
            try
            {
                Dictionary<string, string> pairs = new Dictionary<string, string>();
                StringBuilder buffer = new StringBuilder();

                pairs.Add("USERNAME", username);
                pairs.Add("SEALCODE", sealCode);
                pairs.Add("SignId", this.paramSign.SId);
                foreach (var key in pairs.Keys)
                {
                    // A null value prints as nothing; for example, a null SId gives "SignId=&".
                    buffer.AppendFormat("{0}={1}&", key, pairs[key]);
                }

                string response = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifySESeal, buffer.ToString());
                if (string.IsNullOrEmpty(response))
                {
                    return "{\"Code\":-1, \"Reason\":\"请求服务器异常.\"}";
                }

                JObject responseJson = (JObject)JsonConvert.DeserializeObject(response);
                if (responseJson != null && responseJson["Code"] != null && responseJson["Code"].ToString() == "0")
                {
                    // A Code "0" reply is returned unchanged for the caller to parse.
                    return response;
                }
                // Any other reply is wrapped in a Code -1 object. JsonConvert.ToString quotes and
                // escapes the message, so a reply containing quotes still yields valid JSON; for
                // example, {"Code":2} ends up whole inside Reason after the fixed prefix.
                return "{\"Code\":-1, \"Reason\":" + JsonConvert.ToString("请求服务器异常:" + response) + "}";
            }
            catch (Exception ex)
            {
                // Exceptions, such as non-JSON text or a JSON array failing the JObject cast, are
                // reported with Code -100 and the exception message.
                return "{\"Code\":-100, \"Reason\":" + JsonConvert.ToString("验证电子公章异常:" + ex.Message) + "}";
            }
        }
        /// <summary>
        /// Same endpoint and result shapes as the two-argument overload, but only SEALCODE is sent
        /// and no instance field is read.
        /// </summary>
        public string VerifySESeal(string sealCode)
        {
            try
            {
                Dictionary<string, string> pairs = new Dictionary<string, string>();
                StringBuilder buffer = new StringBuilder();

                pairs.Add("SEALCODE", sealCode);
                foreach (var key in pairs.Keys)
                {
                    buffer.AppendFormat("{0}={1}&", key, pairs[key]);
                }

                string response = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifySESeal, buffer.ToString());
                if (string.IsNullOrEmpty(response))
                {
                    return "{\"Code\":-1, \"Reason\":\"请求服务器异常.\"}";
                }

                JObject responseJson = (JObject)JsonConvert.DeserializeObject(response);
                if (responseJson != null && responseJson["Code"] != null && responseJson["Code"].ToString() == "0")
                {
                    return response;
                }
                return "{\"Code\":-1, \"Reason\":" + JsonConvert.ToString("请求服务器异常:" + response) + "}";
            }
            catch (Exception ex)
            {
                return "{\"Code\":-100, \"Reason\":" + JsonConvert.ToString("验证电子公章异常:" + ex.Message) + "}";
            }
        }
        /// <summary>
        /// Posts to the same verify-seal address, adding SEALIMAGEMD5 to SEALCODE; the result
        /// shapes match VerifySESeal.
        /// </summary>
        public string VerifySESealImg(string sealCode, string sealImgMd5)
        {
            try
            {
                Dictionary<string, string> pairs = new Dictionary<string, string>();
                StringBuilder buffer = new StringBuilder();

                pairs.Add("SEALCODE", sealCode);
                pairs.Add("SEALIMAGEMD5", sealImgMd5);
                foreach (var key in pairs.Keys)
                {
                    buffer.AppendFormat("{0}={1}&", key, pairs[key]);
                }

                string response = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifySESeal, buffer.ToString());
                if (string.IsNullOrEmpty(response))
                {
                    return "{\"Code\":-1, \"Reason\":\"请求服务器异常.\"}";
                }

                JObject responseJson = (JObject)JsonConvert.DeserializeObject(response);
                if (responseJson != null && responseJson["Code"] != null && responseJson["Code"].ToString() == "0")
                {
                    return response;
                }
                return "{\"Code\":-1, \"Reason\":" + JsonConvert.ToString("请求服务器异常:" + response) + "}";
            }
            catch (Exception ex)
            {
                return "{\"Code\":-100, \"Reason\":" + JsonConvert.ToString("验证电子公章异常:" + ex.Message) + "}";
            }
        }

        /// <summary>
        /// Returns the sign time the server holds, or null on an empty reply, a Code other than
        /// "0", a missing ServerSignTime, or any exception, including a failed DateTime.Parse.
        /// </summary>
        public DateTime? GetServerSignTime()
        {
            try
            {
                Dictionary<string, string> pairs = new Dictionary<string, string>();
                StringBuilder buffer = new StringBuilder();

                // esignAccount is null after the two-argument constructor, giving "USERNAME=&";
                // the ?. lets a null paramSign send an empty SignId instead of throwing.
                pairs.Add("USERNAME", esignAccount);
                pairs.Add("SignId", this.paramSign?.SId);
                foreach (var key in pairs.Keys)
                {
                    buffer.AppendFormat("{0}={1}&", key, pairs[key]);
                }

                string response = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIServerSignTime, buffer.ToString());
                if (string.IsNullOrEmpty(response))
                {
                    return null;
                }

                JObject responseJson = (JObject)JsonConvert.DeserializeObject(response);
                if (responseJson != null && responseJson["Code"] != null && responseJson["Code"].ToString() == "0" && responseJson["ServerSignTime"] != null)
                {
                    // ServerSignTime is read at the top level of the reply, not under data as in
                    // GetServerTime, and parsed with the current culture.
                    return DateTime.Parse(responseJson["ServerSignTime"].ToString());
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// 上传签章日志
        /// </summary>
        /// <returns></returns>
        public int UploadSignLogToServer()
        {
            // Unlike the XML methods, results here are 0 or negative: -1 for an empty reply, -2
            // for a Code other than "0", and -3 for any exception, such as a null paramSign or
            // unparsable JSON.
            try
            {
                Dictionary<string, string> pairs = new Dictionary<string, string>();
                StringBuilder buffer = new StringBuilder();

                pairs.Add("USERNAME", esignAccount);
                // No ?. here, so a null paramSign throws and yields -3.
                pairs.Add("SignId", this.paramSign.SId);
                foreach (var key in pairs.Keys)
                {
                    buffer.AppendFormat("{0}={1}&", key, pairs[key]);
                }

                // The form goes to the sign-log upload address, which answers a form post with Code.
                string response = new HttpHelper().GetHtml(new HttpItem() { URL = ServerURLConfig.ZyURIFileSignInfo, Encoding = Encoding.UTF8,
                    Method = "POST", ContentType = "application/x-www-form-urlencoded", Postdata = buffer.ToString() }).Html;
                if (string.IsNullOrEmpty(response))
                {
                    return -1;
                }

                // Only Code is checked; the rest of the reply is ignored.
                JObject responseJson = (JObject)JsonConvert.DeserializeObject(response);
                if (responseJson != null && responseJson["Code"] != null && responseJson["Code"].ToString() == "0")
                {
                    return 0;
                }

                return -2;
            }
            catch (Exception ex)
            {
                return -3;
            }
        }
    }
}
