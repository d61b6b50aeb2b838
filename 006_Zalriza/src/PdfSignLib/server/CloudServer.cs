/*
 * Talks to a remote signing service for one signing operation: an instance holds the sign
 * parameters, an optional payer account and a Signature object that server replies fill in. Each
 * instance method builds an XML <inDatas> request from that state, posts it with HttpUtil to a URI
 * from ServerURLConfig, then parses the XML reply. The parser turns the server's retcode into a
 * local code (0 on success) and copies returned data, such as the certificate, seal, signed data
 * or sign ID, back into the Signature. Later requests read what earlier replies stored, so call
 * order matters: the certificate fetch sets CertB64, which the seal request sends, and the cloud
 * signature result and sign ID go out again in sign-record requests. The static helpers and the
 * methods at the end use separate JSON endpoints for server time, login, seal checks and sign
 * logs. On failure they return null, false, a negative number or a JSON error string rather than
 * an XML-style error code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Utilities.Encoders;
using PdfSignLib.pdfsign.config;
using PdfSignLib.pdfsign.param;
using PdfSignLib.server.config;
using PdfSignLib.server.util;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Zalriza.Common;
using Zalriza.Common.gm;
using Zalriza.License;

namespace PdfSignLib.server
{
    /// <summary>
    /// 服务器上的操作.
    /// </summary>
    public class CloudServer
    {
        //签名参数
        private ParamSign paramSign;
        //签名信息
        private Zalriza.SESeal.Signature signature;
        //签章人账户
        private string esignAccount;
        //签章人账户密码
        private string esignPwd;

        /// <summary>
        /// Returns the same Signature instance that the Parse methods change, so callers can read
        /// fields such as CertB64, SignResult or Sid after each server call.
        /// </summary>
        public Zalriza.SESeal.Signature SignInfo
        {
            get
            {
                return signature;
            }
        }

        /// <summary>
        /// Returns the parameters given to the constructor, or null when the parameterless
        /// constructor was used.
        /// </summary>
        public ParamSign ParamSign
        {
            get
            {
                return paramSign;
            }
        }

        /// <summary>
        /// With this constructor paramSign and signature stay null. Only members that don't read
        /// them can be used, such as CreateESignAccount, the static helpers, the single-argument
        /// VerifySESeal, VerifySESealImg and GetServerSignTime; the request builders dereference
        /// both.
        /// </summary>
        public CloudServer() { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="param">签章相关参数</param>
        /// <param name="algType">使用的签章类型(1:SGD_SK_RSA ; 5:SGD_SM3_SM2) 详情请查看 GM0016-2012智能密码钥匙密码应用接口技术规范</param>
        public CloudServer(ParamSign param, int algType)
        {
            paramSign = param;
            // Position, certificate, certificate ID, seal data and sign ID are all taken from
            // param, so param.File, param.Cert and param.Seal must be non-null here or
            // construction throws.
            signature = new Zalriza.SESeal.Signature(param.SignType, algType, param.File.PosPage, param.File.PosType, param.File.PosX, param.File.PosY, param.Cert.CertB64, param.Cert.CertId, param.Seal.SealData, param.SId);
        }


        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="param">签章相关参数</param>
        /// <param name="algType">使用的签章类型(1:SGD_SK_RSA ; 5:SGD_SM3_SM2) 详情请查看 GM0016-2012智能密码钥匙密码应用接口技术规范</param>
        /// <param name="esignAccount">签章用户账户</param>
        /// <param name="esignPwd">签章用户账户密码</param>
        public CloudServer(ParamSign param, int algType, string esignAccount, string esignPwd)
        {
            this.paramSign = param;
            // The account pair stored here becomes payAccount/payPwd in ESign_Server requests when
            // both values are non-empty, and USERNAME in the JSON sign-time and sign-log calls.
            this.esignAccount = esignAccount;
            this.esignPwd = esignPwd;
            signature = new Zalriza.SESeal.Signature(param.SignType, algType, param.File.PosPage, param.File.PosType, param.File.PosX, param.File.PosY, param.Cert.CertB64, param.Cert.CertId, param.Seal.SealData, param.SId);
            // Of the three constructors, only this one copies SignServerType and SignDate onto the
            // signature. CreateSignRequest sends <signDate> only when that value is non-empty.
            signature.SignServerType = paramSign.SignServerType;
            signature.SignDate = param.SignDate;
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="param"></param>
        public CloudServer(ParamSign param, string esignAccount, string esignPwd)
        {
            this.paramSign = param;
            this.esignAccount = esignAccount;
            this.esignPwd = esignPwd;
            // Uses the short Signature constructor, which gets only sign type, page and X/Y.
            // Certificate, certificate ID, seal data and sign ID are not passed, so they are not
            // copied from param here.
            this.signature = new Zalriza.SESeal.Signature(param.SignType, param.File.PosPage, param.File.PosX, param.File.PosY);
        }


        private static string XmlText(object value)
        {
            // Null stays null, and StringBuilder.Append(null) appends nothing, so a null field
            // becomes an empty element such as <account></account>. Any other value goes through
            // ToString and SecurityElement.Escape, so text like "a<b" is written as "a&lt;b"
            // rather than opening a tag in the hand-built XML.
            return value == null ? null : System.Security.SecurityElement.Escape(value.ToString());
        }

        /// <summary>
        /// Builds the certificate request from the signer's login (paramSign.Cert.Mobile and
        /// UserPwd) and identify mode. Payer credentials and the algorithm are added only when the
        /// global server type is ESign_Server.
        /// </summary>
        private string CreateCertRequest()
        {
            System.Text.StringBuilder sb = new StringBuilder();
            sb.Append("<inDatas>");
            sb.Append("<account>").Append(XmlText(paramSign.Cert.Mobile)).Append("</account>");
            sb.Append("<password>").Append(XmlText(paramSign.Cert.UserPwd)).Append("</password>");
            //证据类型 1-手机短信验证码 2-手机密码验证 3-生物验证即指纹验证（准备废弃，排除使用）
            sb.Append("<identifyMode>").Append(XmlText(paramSign.Cert.AuthType)).Append("</identifyMode>");
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                // The separate account is used only when both account and password are non-empty.
                // If either is missing, the signer's own mobile and password are sent as the payer
                // too. The same rule is repeated in CreateSignRequest and CreateSignCloudRequest.
                if (!string.IsNullOrEmpty(esignAccount) && !string.IsNullOrEmpty(esignPwd))
                {
                    sb.Append("<payAccount>").Append(XmlText(esignAccount)).Append("</payAccount>");
                    sb.Append("<payPwd>").Append(XmlText(esignPwd)).Append("</payPwd>");
                }
                else
                {
                    sb.Append("<payAccount>").Append(XmlText(paramSign.Cert.Mobile)).Append("</payAccount>");
                    sb.Append("<payPwd>").Append(XmlText(paramSign.Cert.UserPwd)).Append("</payPwd>");
                }

                // The algorithm comes from the global SystemConfig, not from the algType given to
                // the constructor. This builder and CreateSealRequest send it as <signType>, while
                // the other builders send it as <serverType>.
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    sb.Append("<signType>").Append("SM2").Append("</signType>");
                }
                else
                {
                    sb.Append("<signType>").Append("RSA").Append("</signType>");
                }
            }
            // The result always contains at least the <inDatas></inDatas> wrapper, so it is never
            // an empty string.
            sb.Append("</inDatas>");

            return sb.ToString();
        }


        /// <summary>
        /// Sends the signature's current CertB64. That value comes either from param.Cert.CertB64
        /// in the full constructors or from ParseCertResponse. When the certificate isn't supplied,
        /// GetCertFromServer must succeed before GetSealFromServer has a certificate to send.
        /// </summary>
        private string CreateSealRequest()
        {
            System.Text.StringBuilder sb = new StringBuilder();
            sb.Append("<inDatas>");
            sb.Append("<userCert>").Append(XmlText(signature.CertB64)).Append("</userCert>");

            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    sb.Append("<signType>").Append("SM2").Append("</signType>");
                }
                else
                {
                    sb.Append("<signType>").Append("RSA").Append("</signType>");
                }
            }

            sb.Append("</inDatas>");

            return sb.ToString();
        }

        /// <summary>
        /// Shared by AddSignToServer and UpdateSignToServer; only the target URI differs. Optional
        /// elements are left out when empty. A first add sent before signing therefore omits
        /// &lt;signID&gt; and &lt;signature&gt;, while an update after SignFromServer and an add
        /// reply carries the stored SignResult and Sid.
        /// </summary>
        private string CreateSignRequest()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<inDatas>");
            // Sid is empty unless given in param or stored by ParseSignResponse from an earlier
            // add or update reply.
            if (!string.IsNullOrEmpty(signature.Sid))
            {
                sb.Append("<signID>").Append(XmlText(signature.Sid)).Append("</signID>");
            }
            // certID and sesealId are always written, even when empty, because XmlText turns null
            // into an empty element.
            sb.Append("<certID>").Append(XmlText(signature.CertId)).Append("</certID>");
            sb.Append("<sesealId>").Append(XmlText(signature.SealId)).Append("</sesealId>");
            if (!string.IsNullOrEmpty(signature.SignDate))
            {
                sb.Append("<signDate>").Append(XmlText(signature.SignDate)).Append("</signDate>");
            }
            if (!string.IsNullOrEmpty(signature.SignResult))
            {
                sb.Append("<signature>").Append(XmlText(signature.SignResult)).Append("</signature>");
            }
            sb.Append("<fileName>").Append(XmlText(paramSign.File.FileName)).Append("</fileName>");
            if (!string.IsNullOrEmpty(signature.HashB64))
            {
                sb.Append("<fileDigist>").Append(XmlText(signature.HashB64)).Append("</fileDigist>");
            }
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                if (!string.IsNullOrEmpty(esignAccount) && !string.IsNullOrEmpty(esignPwd))
                {
                    sb.Append("<payAccount>").Append(XmlText(esignAccount)).Append("</payAccount>");
                    sb.Append("<payPwd>").Append(XmlText(esignPwd)).Append("</payPwd>");
                }
                else
                {
                    sb.Append("<payAccount>").Append(XmlText(paramSign.Cert.Mobile)).Append("</payAccount>");
                    sb.Append("<payPwd>").Append(XmlText(paramSign.Cert.UserPwd)).Append("</payPwd>");
                }
                // ESign_Server sign-record requests carry both the payer pair and the signer's own
                // account and password. When no separate account was given, both pairs hold the
                // same mobile and password.
                sb.Append("<account>").Append(XmlText(paramSign.Cert.Mobile)).Append("</account>");
                sb.Append("<password>").Append(XmlText(paramSign.Cert.UserPwd)).Append("</password>");
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    sb.Append("<serverType>").Append("SM2").Append("</serverType>");
                }
                else
                {
                    sb.Append("<serverType>").Append("RSA").Append("</serverType>");
                }
            }

            sb.Append("</inDatas>");

            return sb.ToString();
        }

        /// <summary>
        /// Asks the server to sign signature.HashB64 and return PKCS#7 data. HashB64 must be set
        /// before SignFromServer; otherwise &lt;inData&gt; is sent empty.
        /// </summary>
        private string CreateSignCloudRequest()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<inDatas>");
            sb.Append("<account>").Append(XmlText(paramSign.Cert.Mobile)).Append("</account>");//注册用户的手机号
            sb.Append("<password>").Append(XmlText(paramSign.Cert.UserPwd)).Append("</password>");
            sb.Append("<identifyMode>").Append(XmlText(paramSign.Cert.AuthType)).Append("</identifyMode>");//证据类型 1-手机短信验证码 2-手机号密码串验证
            sb.Append("<signType>pkcs7</signType>");
            // The digest goes out as-is; this class never computes it, and it only reads
            // signature.HashB64.
            sb.Append("<inData>").Append(XmlText(signature.HashB64)).Append("</inData>");
            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                if (!string.IsNullOrEmpty(esignAccount) && !string.IsNullOrEmpty(esignPwd))
                {
                    sb.Append("<payAccount>").Append(XmlText(esignAccount)).Append("</payAccount>");
                    sb.Append("<payPwd>").Append(XmlText(esignPwd)).Append("</payPwd>");
                }
                else
                {
                    sb.Append("<payAccount>").Append(XmlText(paramSign.Cert.Mobile)).Append("</payAccount>");
                    sb.Append("<payPwd>").Append(XmlText(paramSign.Cert.UserPwd)).Append("</payPwd>");
                }
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    sb.Append("<serverType>").Append("SM2").Append("</serverType>");
                }
                else
                {
                    sb.Append("<serverType>").Append("RSA").Append("</serverType>");
                }
            }
            sb.Append("</inDatas>");

            return sb.ToString();
        }

        /// <summary>
        /// Needs only the mobile number passed in, plus the algorithm for ESign_Server, so
        /// SendSignPwd doesn't read the signing state.
        /// </summary>
        private string CreateMobilePwdRequest(string mobile)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            sb.Append("<inDatas>");
            sb.Append("<telephone>").Append(XmlText(mobile)).Append("</telephone>");

            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    sb.Append("<serverType>").Append("SM2").Append("</serverType>");
                }
                else
                {
                    sb.Append("<serverType>").Append("RSA").Append("</serverType>");
                }
            }

            sb.Append("</inDatas>");

            return sb.ToString();
        }

        /// <summary>
        /// Wraps the base64 image in a &lt;seal&gt; element next to the user certificate.
        /// &lt;isSave&gt; is always 0. The reply is parsed by ParseSealResponse, so the server is
        /// expected to answer with a seal list just as for GetSealFromServer.
        /// </summary>
        private string CreateUploadSealRequest(string imgB64)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            sb.Append("<inDatas>");
            sb.Append("<userCert>").Append(XmlText(this.SignInfo.CertB64)).Append("</userCert>");

            sb.Append("<seal>");
            sb.Append("<image>").Append(XmlText(imgB64)).Append("</image>");
            sb.Append("<isSave>").Append(0).Append("</isSave>");
            sb.Append("</seal>");

            if (SystemConfig.SYSTEM_SERVER_TYPE == SystemConfig.ServerType.ESign_Server)
            {
                if (SystemConfig.SYSTEM_SIGN_ALGORITHM == SystemConfig.SignatureAlgorithm.SGD_SM3_SM2)
                {
                    sb.Append("<serverType>").Append("SM2").Append("</serverType>");
                }
                else
                {
                    sb.Append("<serverType>").Append("RSA").Append("</serverType>");
                }
            }

            sb.Append("</inDatas>");

            return sb.ToString();
        }



        /// <summary>
        /// Returns 0 on success or a positive local code. A missing retcode gives 5110, the same
        /// code callers use for an empty response or any exception. Malformed XML makes LoadXml
        /// throw, and a non-numeric retcode makes Convert.ToInt32 throw; the callers catch both and
        /// return 5110.
        /// </summary>
        private int ParseCertResponse(string response)
        {
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlElement node = doc.DocumentElement as XmlElement;

            String tag = XmlUtil.GetElementText(node, "retcode");
            if (string.IsNullOrEmpty(tag))
            {
                return 5110;
            }
            else
            {
                int retcode = System.Convert.ToInt32(tag);
                if (retcode != 0)
                {
                    // Each server retcode maps to a fixed local code. For example retcode 2
                    // returns 5112, while an unlisted non-zero value such as 3 returns 5119.
                    switch (retcode)
                    {
                        case 1:
                            return 5111;
                        case 2:
                            return 5112;
                        case 4:
                            return 5113;
                        default:
                            return 5119;
                    }
                }
                else
                {
                    // A success reply with no Cert element is reported as 5111, the same code as
                    // retcode 1.
                    tag = XmlUtil.GetElementText(node, "Cert");
                    if (string.IsNullOrEmpty(tag))
                    {
                        return 5111;
                    }
                    // Trim removes the whitespace and line breaks the element text may carry
                    // around the base64. The trimmed certificate is what CreateSealRequest and
                    // CreateUploadSealRequest later send.
                    signature.CertB64 = tag.Trim();
                }
            }

            return 0;
        }

        /// <summary>
        /// Shared by GetSealFromServer and UploadSealToServer. It checks retcode the same way as
        /// the other parsers, then picks one &lt;seal&gt; from &lt;seallist&gt; and loads it into
        /// the signature.
        /// </summary>
        private int ParseSealResponse(string response)
        {
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlElement node = doc.DocumentElement as XmlElement;

            String tag = XmlUtil.GetElementText(node, "retcode");
            if (string.IsNullOrEmpty(tag))
            {
                return 5110;
            }
            else
            {
                int retcode = System.Convert.ToInt32(tag);
                if (retcode != 0)
                {
                    // Seal replies have their own table, covering retcodes 1 through 7; for
                    // example retcode 3 returns 5125 and retcode 7 returns 5132.
                    switch (retcode)
                    {
                        case 1:
                            return 5116;
                        case 2:
                            return 5117;
                        case 3:
                            return 5125;
                        case 4:
                            return 5126;
                        case 5:
                            return 5127;
                        case 6:
                            return 5128;
                        case 7:
                            return 5132;
                        default:
                            return 5119;
                    }
                }

                // A missing <seallist> and a list with no <seal> children both return 5118, so
                // callers can't tell them apart.
                node = XmlUtil.GetElement(node, "seallist");
                if (node == null)
                {
                    return 5118;
                }

                XmlNodeList subNodeList = node.GetElementsByTagName("seal");
                if (subNodeList == null || subNodeList.Count <= 0)
                {
                    return 5118;
                }

                //一个人可能对应多种类型的章 默认取第一个类型的章
                //如果有指定类型 就按指定类型查找
                if (paramSign.Seal != null && paramSign.Seal.SealType > 0)
                {
                    // node is reset to null at the end of every non-matching pass, so leaving the
                    // loop without a break leaves it null and the method returns 5118. Example:
                    // with SealType 2, seals of types 1 and 3 give 5118, while types 1 and 2
                    // select the second seal. A seal with an empty <type> is skipped; a
                    // non-numeric type throws and the caller maps it to 5110.
                    for (int i = 0; i < subNodeList.Count; i++)
                    {
                        node = (XmlElement)subNodeList.Item(i);
                        tag = XmlUtil.GetElementText(node, "type");
                        if (!string.IsNullOrEmpty(tag) && System.Convert.ToInt32(tag) == paramSign.Seal.SealType)
                        {
                            break;
                        }

                        node = null;
                    }
                }
                else
                {
                    // When paramSign.Seal is null or SealType is 0 or less, the first seal in
                    // document order is used.
                    node = (XmlElement)subNodeList.Item(0);
                }

                if (node == null)
                {
                    return 5118;
                }

                // The chosen <seal> element is handed to Signature.LoadByXML. A positive result
                // from it becomes 5120.
                if (signature.LoadByXML(node) > 0)
                {
                    return 5120;
                }

            }

            return 0;
        }

        /// <summary>
        /// Only the success path changes state. If the reply carries a non-empty &lt;signID&gt;, it
        /// replaces signature.Sid; a reply without one still counts as success and leaves Sid
        /// unchanged. Here retcode 2 falls to the default 5119.
        /// </summary>
        private int ParseSignResponse(string response)
        {
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlElement node = doc.DocumentElement as XmlElement;

            String tag = XmlUtil.GetElementText(node, "retcode");
            if (string.IsNullOrEmpty(tag))
            {
                return 5110;
            }
            else
            {
                int retcode = System.Convert.ToInt32(tag);
                if (retcode != 0)
                {
                    switch (retcode)
                    {
                        case 1:
                            return 5113;
                        case 3:
                            return 5112;
                        default:
                            return 5119;
                    }
                }

                tag = XmlUtil.GetElementText(node, "signID");
                if (!string.IsNullOrEmpty(tag))
                {
                    signature.Sid = tag;
                }
            }

            return 0;
        }

        /// <summary>
        /// Requires &lt;SignedData&gt; in a success reply. Without it the method returns 5110 even
        /// though retcode was 0.
        /// </summary>
        private int ParseSignCloudResponse(string response)
        {
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlElement node = doc.DocumentElement as XmlElement;

            String tag = XmlUtil.GetElementText(node, "retcode");
            if (string.IsNullOrEmpty(tag))
            {
                return 5110;
            }
            else
            {
                int retcode = System.Convert.ToInt32(tag);
                if (retcode != 0)
                {
                    switch (retcode)
                    {
                        case 1:
                            return 5111;
                        case 2:
                            return 5112;
                        case 4:
                            return 5113;
                        default:
                            return 5119;
                    }
                }

                tag = XmlUtil.GetElementText(node, "SignedData");
                if (string.IsNullOrEmpty(tag))
                {
                    return 5110;
                }

                // The stored result is later sent as the <signature> element by CreateSignRequest
                // when the sign record is added or updated.
                signature.SignResult = tag;
            }

            return 0;
        }

        /// <summary>
        /// Carries no payload; only retcode is read. 0 returns at once, and for example retcode 3
        /// maps to 5113.
        /// </summary>
        private int ParseMobilePwdResponse(string response)
        {
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlElement node = doc.DocumentElement as XmlElement;

            String tag = XmlUtil.GetElementText(node, "retcode");
            if (string.IsNullOrEmpty(tag))
            {
                return 5110;
            }
            else
            {
                int retcode = System.Convert.ToInt32(tag);
                if (retcode == 0)
                {
                    return 0;
                }

                switch (retcode)
                {
                    case 1:
                        return 5130;
                    case 2:
                        return 5131;
                    case 3:
                        return 5113;
                    default:
                        return 5119;
                }
            }
        }

        /// <summary>
        /// Same shape as the mobile-password parser, with account-specific codes: retcode 1 gives
        /// 5141 and retcode 2 gives 5142.
        /// </summary>
        private int ParseCreateUserResponse(string response)
        {
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlElement node = doc.DocumentElement as XmlElement;

            String tag = XmlUtil.GetElementText(node, "retcode");
            if (string.IsNullOrEmpty(tag))
            {
                return 5110;
            }
            else
            {
                int retcode = System.Convert.ToInt32(tag);
                if (retcode == 0)
                {
                    return 0;
                }

                switch (retcode)
                {
                    case 1:
                        return 5141;
                    case 2:
                        return 5142;
                    case 3:
                        return 5113;
                    default:
                        return 5119;
                }
            }
        }

        /// <summary>
        /// 从指定服务器上 获取证书信息
        /// </summary>
        /// <returns>
        /// 成功返回0 否则返回错误码
        /// </returns>
        public int GetCertFromServer()
        {
            // Follows the pattern every XML call below uses: build the request, post it, parse the
            // reply. The build step runs outside the try, so an exception while reading paramSign
            // there reaches the caller instead of becoming 5110. On success signature.CertB64
            // holds the server's certificate.
            string request = CreateCertRequest();
            if (string.IsNullOrEmpty(request))
            {
                return 5114;
            }

            try
            {
                string response = HttpUtil.PostResponse(ServerURLConfig.CertOfAccountURI, request);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int rt = ParseCertResponse(response);
                // The parsers return 0 or a positive code, so a positive value is passed through
                // and 0 falls through to the final success return.
                if (rt > 0)
                {
                    return rt;
                }
            }
            catch (Exception)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 从指定服务器上 获取印章数据
        /// </summary>
        /// <returns>
        /// 成功返回0 否则返回错误码
        /// </returns>
        public int GetSealFromServer()
        {
            // Sends the current CertB64. On success the seal selected by ParseSealResponse is
            // loaded into the signature.
            string request = CreateSealRequest();
            if (string.IsNullOrEmpty(request))
            {
                return 5115;
            }

            try
            {
                string response = HttpUtil.PostResponse(ServerURLConfig.SealOfCertURI, request);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int rt = ParseSealResponse(response);
                if (rt > 0)
                {
                    return rt;
                }
            }
            catch (Exception)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 上传印章数据请求 默认不保留
        /// </summary>
        /// <param name="imgB64"></param>
        /// <returns>
        /// 成功返回0 否则返回错误码
        /// </returns>
        public int UploadSealToServer(string imgB64)
        {
            // Because the reply goes through ParseSealResponse, a successful upload also loads the
            // returned seal into the signature. The choice still follows paramSign.Seal.SealType
            // when it is greater than 0.
            string request = CreateUploadSealRequest(imgB64);
            if (string.IsNullOrEmpty(request))
            {
                return 5122;
            }

            try
            {
                string response = HttpUtil.PostResponse(ServerURLConfig.UploadSealURI, request);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int rt = ParseSealResponse(response);
                if (rt > 0)
                {
                    return rt;
                }
            }
            catch (Exception)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 添加签章记录信息(异步要等图片领取成功后使用)
        /// </summary>
        /// <returns></returns>
        public int AddSignToServer()
        {
            // A success reply may carry a sign ID, which ParseSignResponse stores in
            // signature.Sid. A later UpdateSignToServer then sends it as <signID>.
            string request = CreateSignRequest();
            if (string.IsNullOrEmpty(request))
            {
                return 5122;
            }

            try
            {
                string response = HttpUtil.PostResponse(ServerURLConfig.AddSignRecordURI, request);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int rt = ParseSignResponse(response);
                if (rt > 0)
                {
                    return rt;
                }
            }
            catch (Exception)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 云平台签名接口
        /// </summary>
        /// <returns></returns>
        public int SignFromServer()
        {
            // On success signature.SignResult holds the server's PKCS#7 data for HashB64. The
            // request carries the signer's account, password and identify mode, so a code sent by
            // SendSignPwd may be needed first, depending on that mode.
            string request = CreateSignCloudRequest();
            if (string.IsNullOrEmpty(request))
            {
                return 5122;
            }

            try
            {
                string response = HttpUtil.PostResponse(ServerURLConfig.SignOfAccountURI, request);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int rt = ParseSignCloudResponse(response);
                if (rt > 0)
                {
                    return rt;
                }
            }
            catch (Exception)
            {
                return 5110;
            }

            return 0;
        }


        /// <summary>
        /// 修改签章记录信息(异步后完善数据)
        /// </summary>
        /// <returns></returns>
        public int UpdateSignToServer()
        {
            // Sends the same body as AddSignToServer, built from whatever the signature holds now.
            // This includes any Sid from the add reply and any SignResult from SignFromServer; the
            // reply can update Sid again.
            string request = CreateSignRequest();
            if (string.IsNullOrEmpty(request))
            {
                return 5122;
            }

            try
            {
                string response = HttpUtil.PostResponse(ServerURLConfig.UpdateSignRecordURI, request);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int rt = ParseSignResponse(response);
                if (rt > 0)
                {
                    return rt;
                }
            }
            catch (Exception)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 请求签报短信验证码
        /// </summary>
        /// <returns></returns>
        public int SendSignPwd(string mobile)
        {
            // Uses only the mobile argument, not paramSign, so it works whichever constructor
            // built the instance.
            string request = CreateMobilePwdRequest(mobile);
            if (string.IsNullOrEmpty(request))
            {
                return 5122;
            }

            try
            {
                string response = HttpUtil.PostResponse(ServerURLConfig.SendPwdMsgURI, request);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int rt = ParseMobilePwdResponse(response);
                if (rt > 0)
                {
                    return rt;
                }
            }
            catch (Exception)
            {
                return 5110;
            }

            return 0;
        }


        /// <summary>
        /// 创建签章用户账户
        /// </summary>
        /// <returns></returns>
        public int CreateESignAccount(string request)
        {
            try
            {
                // The caller supplies the whole request body; nothing from the instance is added.
                // A null or empty request is not checked here and is posted as given.
                string response = HttpUtil.PostResponse(ServerURLConfig.CreateESignUserURI, request);
                if (string.IsNullOrEmpty(response))
                {
                    return 5110;
                }

                int rt = ParseCreateUserResponse(response);
                if (rt > 0)
                {
                    return rt;
                }
            }
            catch (Exception)
            {
                return 5110;
            }

            return 0;
        }

        /// <summary>
        /// 获取服务器时间
        /// </summary>
        /// <returns></returns>
        public static DateTime? GetServerTime()
        {
            try
            {
                // Posts an empty body to the time endpoint and expects JSON with Code and
                // ServerTime. DateTime.Parse uses the current culture. Any failure, including a
                // parse error, is logged and gives null.
                string strResponse = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIServerTime, "");
                if (string.IsNullOrEmpty(strResponse))
                {
                    return null;
                }

                JObject rp = JsonConvert.DeserializeObject(strResponse) as JObject;
                // JValue.ToString gives "0" for both a numeric 0 and the string "0", so either
                // form of Code passes. Any other code, or a reply that isn't a JSON object,
                // returns null.
                if (rp != null && rp["Code"] != null && rp["Code"].ToString() == "0" && rp["ServerTime"] != null)
                {
                    return DateTime.Parse(rp["ServerTime"].ToString());
                }
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog("请求地址: " + ServerURLConfig.ZyURIServerTime + ",执行GetServerTime失败:" + ex.Message);
                return null;
            }            

            return null;
        }

        /// <summary>
        /// Post请求签章接口验证用户名和密码正确性
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool VerifyLogin(string username, string password)
        {
            // Posts the password as given, with an empty tenantId. The method returns true only
            // when Code is "0" and Result converts to a boolean. Convert.ToBoolean accepts "True"
            // or "false" in any case; other text throws FormatException, which the catch turns
            // into false.
            try
            {
                Dictionary<string, string> reqDic = new Dictionary<string, string>();
                reqDic.Add("tenantId", "");
                reqDic.Add("grant_type", "password");
                reqDic.Add("scope", "all");
                reqDic.Add("type", "account");
                reqDic.Add("username", username);
                reqDic.Add("password", password);

                string strResponse = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifyUsernameAndPswd, reqDic);
                if (string.IsNullOrEmpty(strResponse))
                    return false;

                JObject rp = JsonConvert.DeserializeObject(strResponse) as JObject;
                if (rp != null && rp["Code"] != null && rp["Code"].ToString() == "0" && rp["Result"] != null)
                {
                    return Convert.ToBoolean(rp["Result"].ToString());
                }


            }
            catch (Exception)
            {             
                return false;
            }

            return false;
        }

        /// <summary>
        /// Post请求签章接口验证用户名和密码是否正确
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static BladexAuthInfo LoginServer(string username, string password)
        {
            try
            {
                string publicKey = "04797c73566d6928849e02232b6728998b4a9c997b03dbf31e2ca99833515a4712c9565a08943401cc146a119f6ffc9d8d8b7201041370b30b8d47721403b3c100";
                // The password is SM2-encrypted with the embedded hex public key through SM2Utils,
                // and the ciphertext is sent hex-encoded in place of the plain password.
                byte[] encryptData = SM2Utils.SM2Encrypt_bykey(Hex.Decode(publicKey), Encoding.UTF8.GetBytes(password));
                string encyptPswd = Hex.ToHexString(encryptData);

                Dictionary<string, string> reqDic = new Dictionary<string, string>();
                reqDic.Add("tenantId", "YOUR_TENANT_ID");
                reqDic.Add("grant_type", "password");
                reqDic.Add("scope", "all");
                reqDic.Add("type", "account");
                reqDic.Add("username", username);
                reqDic.Add("password", encyptPswd);

                string strResponse = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifyUsernameAndPswd, reqDic);
                if (string.IsNullOrEmpty(strResponse))
                    return null;

                JObject rp = JsonConvert.DeserializeObject(strResponse) as JObject;
                // Success is judged by the presence of tenant_id, user_id and access_token, not by
                // a Code field. Fields read after that check use ToString directly. If one of them
                // is absent the indexer gives null and the call throws, which the catch logs and
                // turns into null.
                if (rp != null && rp["tenant_id"] != null && rp["user_id"] != null  && rp["access_token"] != null)
                {
                    BladexAuthInfo authInfo = new BladexAuthInfo();
                    authInfo.TenantId = rp["tenant_id"].ToString();
                    authInfo.UserId = rp["user_id"].ToString();
                    authInfo.UserName = rp["user_name"].ToString();
                    authInfo.Account = rp["account"].ToString();
                    authInfo.RealName = rp["real_name"].ToString();
                    authInfo.AccessToken = rp["access_token"].ToString();
                    authInfo.RefreshToken = rp["refresh_token"].ToString();
                    authInfo.TokenType = rp["token_type"].ToString();
                    // expires_in must be an integer string. Anything else makes int.Parse throw,
                    // with the same logged null result.
                    authInfo.ExpiresIn = int.Parse(rp["expires_in"].ToString());
                    authInfo.License = rp["license"].ToString();
                    // The full raw JSON reply is kept alongside the parsed fields.
                    authInfo.UserInfo = strResponse;

                    return authInfo;
                }
            }
            catch (Exception ex)
            {
                Zalriza.Common.MyLog.WritLog("CloudServer 中 LoginServer:" + ex.Message);
                return null;
            }

            return null;
        }

        /// <summary>
        /// Sends a form-style string built by joining key=value pairs, each followed by "&amp;".
        /// For example username u, seal code s and sign ID 7 give
        /// "USERNAME=u&amp;SEALCODE=s&amp;SignId=7&amp;". It returns the server's JSON unchanged
        /// when Code is "0". Otherwise it returns a JSON object with Code -1 for an empty or
        /// rejected reply, or -100 for an exception. Reading paramSign.SId needs a non-null
        /// paramSign; otherwise the -100 form is returned.
        /// </summary>
        public string VerifySESeal(string username,string sealCode)
        {
            try
            {
                Dictionary<string, string> reqDic = new Dictionary<string, string>();
                StringBuilder sbParams = new StringBuilder();
                reqDic.Add("USERNAME", username);
                reqDic.Add("SEALCODE", sealCode);
                reqDic.Add("SignId", paramSign.SId);

                foreach (string key in reqDic.Keys)
                {
                    sbParams.AppendFormat("{0}={1}&", key, reqDic[key]);
                }

                string strResponse = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifySESeal, sbParams.ToString());
                if (string.IsNullOrEmpty(strResponse))
                    return "{\"Code\":-1, \"Reason\":\"请求服务器异常.\"}";

                JObject rp = JsonConvert.DeserializeObject(strResponse) as JObject;
                if (rp != null && rp["Code"] != null && rp["Code"].ToString() == "0")
                {
                    return strResponse;
                }
                else
                    return "{\"Code\":-1, \"Reason\":" + JsonConvert.ToString("请求服务器异常:" + strResponse) + "}";
            }
            catch (Exception ex)
            {                
                return "{\"Code\":-100, \"Reason\":" + JsonConvert.ToString("验证电子公章异常:" + ex.Message) + "}";
            }
        }
        /// <summary>
        /// Sends only SEALCODE, so it doesn't read paramSign or the account and works with the
        /// parameterless constructor. Results follow the same -1 / -100 rules as the overload
        /// above.
        /// </summary>
        public string VerifySESeal(string sealCode)
        {
            try
            {
                Dictionary<string, string> reqDic = new Dictionary<string, string>();
                StringBuilder sbParams = new StringBuilder();
                reqDic.Add("SEALCODE", sealCode);

                foreach (string key in reqDic.Keys)
                {
                    sbParams.AppendFormat("{0}={1}&", key, reqDic[key]);
                }

                string strResponse = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifySESeal, sbParams.ToString());
                if (string.IsNullOrEmpty(strResponse))
                    return "{\"Code\":-1, \"Reason\":\"请求服务器异常.\"}";

                JObject rp = JsonConvert.DeserializeObject(strResponse) as JObject;
                if (rp != null && rp["Code"] != null && rp["Code"].ToString() == "0")
                {
                    return strResponse;
                }
                else
                    return "{\"Code\":-1, \"Reason\":" + JsonConvert.ToString("请求服务器异常:" + strResponse) + "}";
            }
            catch (Exception ex)
            {
                return "{\"Code\":-100, \"Reason\":" + JsonConvert.ToString("验证电子公章异常:" + ex.Message) + "}";
            }
        }

        /// <summary>
        /// Posts to the same seal-check URI as VerifySESeal, adding SEALIMAGEMD5 next to the seal
        /// code. The reply is handled the same way.
        /// </summary>
        public string VerifySESealImg(string sealCode, string sealImgMd5)
        {
            try
            {
                Dictionary<string, string> reqDic = new Dictionary<string, string>();
                StringBuilder sbParams = new StringBuilder();
                reqDic.Add("SEALCODE", sealCode);
                reqDic.Add("SEALIMAGEMD5", sealImgMd5);

                foreach (string key in reqDic.Keys)
                {
                    sbParams.AppendFormat("{0}={1}&", key, reqDic[key]);
                }

                string strResponse = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIVerifySESeal, sbParams.ToString());
                if (string.IsNullOrEmpty(strResponse))
                    return "{\"Code\":-1, \"Reason\":\"请求服务器异常.\"}";

                JObject rp = JsonConvert.DeserializeObject(strResponse) as JObject;
                if (rp != null && rp["Code"] != null && rp["Code"].ToString() == "0")
                {
                    return strResponse;
                }
                else
                    return "{\"Code\":-1, \"Reason\":" + JsonConvert.ToString("请求服务器异常:" + strResponse) + "}";
            }
            catch (Exception ex)
            {
                return "{\"Code\":-100, \"Reason\":" + JsonConvert.ToString("验证电子公章异常:" + ex.Message) + "}";
            }
        }


        /// <summary>
        /// The null-conditional read lets this run without paramSign. AppendFormat writes a null
        /// value as empty text, so with no account and no params the body is
        /// "USERNAME=&amp;SignId=&amp;". Errors give null without logging, unlike GetServerTime.
        /// </summary>
        public DateTime? GetServerSignTime()
        {
            try
            {
                Dictionary<string, string> reqDic = new Dictionary<string, string>();
                StringBuilder sbParams = new StringBuilder();
                reqDic.Add("USERNAME", esignAccount);
                reqDic.Add("SignId", paramSign?.SId);

                foreach (string key in reqDic.Keys)
                {
                    sbParams.AppendFormat("{0}={1}&", key, reqDic[key]);
                }

                string strResponse = HttpUtil.PostJsonResponse(ServerURLConfig.ZyURIServerSignTime, sbParams.ToString());
                if (string.IsNullOrEmpty(strResponse))
                    return null;

                JObject rp = JsonConvert.DeserializeObject(strResponse) as JObject;
                if (rp != null && rp["Code"] != null && rp["Code"].ToString() == "0" && rp["ServerSignTime"] != null)
                {
                    return DateTime.Parse(rp["ServerSignTime"].ToString());
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Posts the account and sign ID through HttpHelper as a UTF-8
        /// application/x-www-form-urlencoded POST rather than through HttpUtil. It returns 0 when
        /// Code is "0", -1 for an empty reply, -2 for any other reply and -3 for any exception.
        /// These are negative codes, unlike the positive codes of the XML methods.
        /// </summary>
        public int UploadSignLogToServer()
        {
            try
            {
                Dictionary<string, string> reqDic = new Dictionary<string, string>();
                StringBuilder sbParams = new StringBuilder();
                reqDic.Add("USERNAME", esignAccount);
                reqDic.Add("SignId", paramSign.SId);

                foreach (string key in reqDic.Keys)
                {
                    sbParams.AppendFormat("{0}={1}&", key, reqDic[key]);
                }

                HttpItem item = new HttpItem()
                {
                    URL = ServerURLConfig.ZyURIFileSignInfo,
                    Encoding = Encoding.UTF8,
                    Method = "POST",
                    ContentType = "application/x-www-form-urlencoded",
                    Postdata = sbParams.ToString()
                };
                string strResponse = new HttpHelper().GetHtml(item).Html;
                if (string.IsNullOrEmpty(strResponse))
                    return -1;

                JObject rp = JsonConvert.DeserializeObject(strResponse) as JObject;
                if (rp != null && rp["Code"] != null && rp["Code"].ToString() == "0")
                {
                    return 0;
                }

                return -2;

            }
            catch (Exception)
            {
                return -3;
            }

        }


    }
}
