/*
 * Holds certificate and authentication settings read from the child elements of one XML element.
 * LoadByXML must run first. It requires authType to be 1 or 3, and it copies each optional text
 * element only when that element is non-empty, so the getters return null for anything absent.
 * AuthType turns the stored number into a label, and Mobile and UserPwd have no setters, so their
 * values can only come from the XML.
 */
using System;
using System.Xml;

namespace PdfSignLib.pdfsign.param
{
    public class ParamCert
    {
        private string certLicFile;  //证书授权
        private string certId;  //厂商提供的证书ID
        private string certB64; //证书编码

        //认证方式：1 UsbKey认证，3 软证签认证
        private int authType;
        //手机验证码认证的手机号
        private string mobile;
        //本地证书认证UsbKey密码
        private string userPwd;

        public string CertLicFile
        {
            get
            {
                return certLicFile;
            }
            set
            {
                certLicFile = value;
            }
        }

        public string CertId
        {
            get
            {
                return certId;
            }
            set
            {
                certId = value;
            }
        }

        public string CertB64
        {
            get
            {
                return certB64;
            }
            set
            {
                certB64 = value;
            }
        }

        /// <summary>
        /// Only 3 maps to "SoftCert"; every other value reads as "UsbKey", including 0 before
        /// LoadByXML has run.
        /// </summary>
        public string AuthType
        {
            get
            {
                if (this.authType == 3)
                {
                    return "SoftCert";
                }
                else
                {
                    return "UsbKey";
                }
                
            }
        }
        
        public string Mobile
        {
            get
            {
                return mobile;
            }
        }

        public string UserPwd
        {
            get
            {
                return userPwd;
            }
        }

        /// <summary>
        /// Returns 0 on success, 1 when authType is missing, empty or not 1 or 3, and 9 when
        /// reading throws, for example when authType is not a number.
        /// </summary>
        public int LoadByXML(XmlElement parent)
        {
            try
            {
                string authTypeStr = Zalriza.Common.XmlUtil.GetElementText(parent, "authType");
                if (string.IsNullOrEmpty(authTypeStr))
                {
                    return 1;
                }
                // A field set before an early return stays set: an authType of 2 is stored here
                // and then rejected with 1.
                this.authType = Convert.ToInt32(authTypeStr);
                if (this.authType != 1 && this.authType != 3)
                {
                    return 1;
                }
                
                string mobileStr = Zalriza.Common.XmlUtil.GetElementText(parent, "mobile");
                // An empty or missing element keeps the field's earlier value, so loading a second
                // time does not clear it.
                if (!string.IsNullOrEmpty(mobileStr))
                {
                    this.mobile = mobileStr;
                }
                string userPwdStr = Zalriza.Common.XmlUtil.GetElementText(parent, "userPwd");
                if (!string.IsNullOrEmpty(userPwdStr))
                {
                    this.userPwd = userPwdStr;
                }
                string certB64Str = Zalriza.Common.XmlUtil.GetElementText(parent, "certB64");
                if (!string.IsNullOrEmpty(certB64Str))
                {
                    this.certB64 = certB64Str;
                }
                string certIdStr = Zalriza.Common.XmlUtil.GetElementText(parent, "certId");
                if (!string.IsNullOrEmpty(certIdStr))
                {
                    this.certId = certIdStr;
                }
                string certLicFileStr = Zalriza.Common.XmlUtil.GetElementText(parent, "certLicFile");
                if (!string.IsNullOrEmpty(certLicFileStr))
                {
                    this.certLicFile = certLicFileStr;
                }
            }
            catch (Exception)
            {
                return 9;
            }
            

            return 0;
        }

    }
}
