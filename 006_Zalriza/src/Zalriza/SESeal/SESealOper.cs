/*
 * Wraps USB key devices, the native CardApi library and certificate checks to make, store, read,
 * sign with and verify electronic seals. Most methods return hand-built JSON with Code and Reason,
 * where Code 0 means success. UsbKeyIsEnable instead puts the device count in Code, and three
 * callers test that with 0 < Code before a CAPICOM certificate pick. Seal signing reads the seal
 * from the key, rechecks its maker certificate (issuer root, validity at creation, CRL) and packs
 * a signature; verification later unpacks it and compares hashes. Some methods read the static
 * Ukey._curX509Certificate2 right after a call on a Ukey instance, so that call must come first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CAPICOM;
using iTextSharp.text.pdf.security;
using Zalriza.Common;
using Zalriza.Common.gm;
using Zalriza.Common.WinOper;
using Zalriza.License;
using Zalriza.SESeal.asn1;

namespace Zalriza.SESeal
{
    /// <summary>
    /// 电子印章操作
    /// </summary>
    public class SESealOper
    {
        /// <summary>
        /// 生成电子印章XML数据
        /// </summary>
        /// <returns></returns>
        public static string GetSealInfoDataFormat(string productName)
        {
            // Builds the whole seal template as one XML string. It holds numbered composite-format
            // placeholders {0} to {24} for a caller to fill. Only productName is put in now, and
            // it is concatenated as is, without XML escaping. The fixed header values and the
            // split into esealInfo and signInfo are the same for every template.
            System.Text.StringBuilder localBuilder = new System.Text.StringBuilder();
            localBuilder.Append("<eseal>");
            localBuilder.Append("<esealInfo>");
            localBuilder.Append("<header>");
            localBuilder.Append("<sesID>ES</sesID>");
            localBuilder.Append("<version>1</version>");
            localBuilder.Append("<makerid>" + productName + "</makerid>");
            localBuilder.Append("</header>");
            // Placeholder 0 is the seal ID. Placeholders 1 to 8 fill the property block, 9 to 12
            // the picture, 13 to 21 the physical-seal fields under extDatas, and 22 to 24 the
            // signer certificate, signature algorithm and signature value.
            localBuilder.Append("<esID>{0}</esID>");
            localBuilder.Append("<property>");
            localBuilder.Append("<type>{1}</type><name>{2}</name><sealCertSN>{3}</sealCertSN>");
            localBuilder.Append("<certList>{4}</certList>");
            localBuilder.Append("<createDate>{5}</createDate><validStart>{6}</validStart><validEnd>{7}</validEnd><userRight>{8}</userRight>");
            localBuilder.Append("</property>");
            localBuilder.Append("<picture>");
            localBuilder.Append("<type>{9}</type><data>{10}</data><width>{11}</width><height>{12}</height>");
            localBuilder.Append("</picture>");
            localBuilder.Append("<extDatas>");
            localBuilder.Append("<PhysicalSealInfo>");
            localBuilder.Append("<phySealCode>{13}</phySealCode><phySealName>{14}</phySealName><phyApprDept>{15}</phyApprDept><phyApprDate>{16}</phyApprDate><enterprise>{17}</enterprise><orgCodeCert>{18}</orgCodeCert><legalPerson>{19}</legalPerson><sealWidth>{20}</sealWidth><sealHeight>{21}</sealHeight>");
            localBuilder.Append("</PhysicalSealInfo>");
            localBuilder.Append("</extDatas>");
            localBuilder.Append("</esealInfo>");
            localBuilder.Append("<signInfo>");
            localBuilder.Append("<cert>{22}</cert><signatureAlgorithm>{23}</signatureAlgorithm><signData>{24}</signData>");
            localBuilder.Append("</signInfo>");
            localBuilder.Append("</eseal>");

            // The template is returned unformatted, so every {n} marker is still in place for the
            // caller.
            return localBuilder.ToString();
        }

        /// <summary>
        /// 读取UsbKey凭证数据
        /// </summary>
        /// <returns></returns>
        public static string GetUSBKeyAuthInfo()
        {
            // The fixed no-key message is replaced at once by the UsbKeyIsEnable reply. That
            // reply's Code is the number of devices found when positive, so the test below uses 0
            // < Code rather than Code == 0.
            string strVal = "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
            strVal = UsbKeyIsEnable();
            Newtonsoft.Json.Linq.JObject Rspstr = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(strVal);
            //如果USBKey有效
            if (null != Rspstr && 0 < int.Parse(Rspstr["Code"].ToString()))
            {
                // Data is serialized again and read back as List<UKeyInfo>. This turns the JObject
                // array into typed device records, each carrying its ContainerInfos.
                string jarr = Newtonsoft.Json.JsonConvert.SerializeObject(Rspstr["Data"]);
                List<UKeyInfo> ukyinfo = Newtonsoft.Json.JsonConvert.DeserializeObject<List<UKeyInfo>>(jarr);
                // An empty device list returns the UsbKeyIsEnable reply unchanged.
                if (1 > ukyinfo.Count)
                {
                    return strVal;
                }
                //cert
                CAPICOM.CertificatesClass certs = new CAPICOM.CertificatesClass();
                foreach (UKeyInfo uinfo in ukyinfo)
                {
                    foreach (var cont in uinfo.ContainerInfos)
                    {
                        try
                        {
                            CAPICOM.CertificateClass cert = new CAPICOM.CertificateClass();
                            cert.Import(cont.CertDataBase64);//导入证书
                            certs.Add(cert);
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("GetUSBKeyAuthInfo中,解析证书失败:" + ex.Message);
                        }
                    }
                }

                // CAPICOM collections are 1-based, so index 1 is the first item. With more than
                // one certificate, Select shows a picker, and an empty result means the user
                // cancelled. With exactly one, it is taken without asking. With none, the method
                // fails with 读取证书失败.
                CAPICOM.Certificate selectedCert = null;
                if (certs.Count > 1)
                {
                    CAPICOM.Certificates selectCerts = certs.Select("", "", false);
                    if (0 >= selectCerts.Count)
                    {
                        return "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                    }
                    selectedCert = selectCerts[1] as CAPICOM.Certificate;
                }
                else if (certs.Count == 1)
                {
                    selectedCert = certs[1] as CAPICOM.Certificate;
                }
                else
                {
                    return "{\"Code\":-1, \"Reason\":\"读取证书失败!\"}"; 
                }
                // The selection yields only a certificate, so a second pass imports each container
                // again and matches it by serial number to recover the device, CSP and container.
                // If two containers share a serial, the last one scanned wins. Fields that stay
                // empty mean no container matched.
                string containerName = "";
                string UKeyDevName = "";
                string UKeyCSP = "";
                string ESID = "";
                string ESName = "";
                string SubjectName = "";
                string strSN = "";
                string certBase64 = "";
                string ProductAuth = "";
                string ProductAuthValid = "";

                //证书主体信息
                foreach (UKeyInfo uinfo in ukyinfo)
                {
                    foreach (var cont in uinfo.ContainerInfos)
                    {
                        try
                        {
                            CAPICOM.CertificateClass cert = new CAPICOM.CertificateClass();
                            cert.Import(cont.CertDataBase64);
                            if (cert.SerialNumber == selectedCert.SerialNumber)
                            {
                                containerName = cont.ContainerName;
                                certBase64 = cont.CertDataBase64;
                                strSN = cert.SerialNumber;
                                SubjectName = cert.SubjectName;
                                UKeyDevName = uinfo.UKeyDevName;
                                UKeyCSP = uinfo.UKeyCSP;
                                // sealInfo is null when the key had no seal file that could be
                                // parsed; ESID and ESName then stay empty.
                                if (null != uinfo.sealInfo)
                                {
                                    ESID = uinfo.sealInfo.GetESID();
                                    if (null != uinfo.sealInfo.GetPropertyInfo())
                                        ESName = uinfo.sealInfo.GetPropertyInfo().GetName();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("GetUSBKeyAuthInfo中,解析证书失败:" + ex.Message);
                        }

                    }
                }

                // License data is read only when a device and driver were matched above.
                // UKeyAuthInfo is the JSON of the whole RegisterInformationV2 object and is
                // inserted without quotes, so a null info becomes the JSON literal null.
                string UKeyAuthInfo = "";
                string UKeySN = "";
                if (UKeyCSP != "" && UKeyDevName != "")
                {
                    using (Ukey ukey = new Ukey(UKeyDevName, UKeyCSP))
                    {
                        Zalriza.License.RegisterInformationV2 info = ukey.ReadFromXml();
                        if (null != info)
                        {
                            ProductAuth = info.LevelOfProducts;
                            ProductAuthValid = info.ValidOfProducts;
                        }
                        UKeyAuthInfo = Newtonsoft.Json.JsonConvert.SerializeObject(info);
                        UKeySN = ukey.ReadSerialId();
                    }
                    
                }

                // The reply is assembled by concatenation. Each value goes between quotes exactly
                // as read from the certificate or key. UKeyAuthInfo is the one value inserted as a
                // raw JSON value.
                return "{\"Code\":0, \"Reason\":\"获取成功\",  \"CertSN\":\"" + strSN + "\",  \"UKeySerialNumber\":\"" + UKeySN + "\",  \"SubjectName\":\"" + SubjectName + "\",  \"SESealID\":\"" + ESID + "\",  \"SESealName\":\"" + ESName + "\",  \"DevName\":\"" + UKeyDevName + "\",  \"CspName\":\"" + UKeyCSP + "\",  \"ContainerName\":\"" + containerName + "\",  \"CertRawData\":\"" + certBase64 + "\",  \"ProductAuth\":\"" + ProductAuth + "\",  \"ProductAuthValid\":\"" + ProductAuthValid + "\",  \"UKeyAuthInfo\":" + UKeyAuthInfo + "}";
            }
            // Reached when UsbKeyIsEnable reported no device; its own error JSON is passed through
            // to the caller.
            return (strVal);
        }

        /// <summary>
        /// 写入UsbKey凭证数据
        /// </summary>
        /// <param name="xmlUserInfo"></param>
        /// <returns></returns>
        public static string WriteUSBKeyAuthInfo( string xmlUserInfo)
        {
            // Device discovery is done by UsbKeyIsEnable, whose positive Code counts keys;
            // anything else skips to the pass-through return at the end.
            string strVal = "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
            strVal = UsbKeyIsEnable();
            Newtonsoft.Json.Linq.JObject Rspstr = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(strVal);
            //如果USBKey有效
            if (null != Rspstr && 0 < int.Parse(Rspstr["Code"].ToString()))
            {
                string jarr = Newtonsoft.Json.JsonConvert.SerializeObject(Rspstr["Data"]);
                List<UKeyInfo> ukyinfo = Newtonsoft.Json.JsonConvert.DeserializeObject<List<UKeyInfo>>(jarr);
                // An empty device list gives the fixed no-key message here, not the raw
                // UsbKeyIsEnable reply.
                if (1 > ukyinfo.Count)
                {
                    return "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";                                   
                }
                //cert
                CAPICOM.CertificatesClass certs = new CAPICOM.CertificatesClass();
                foreach (UKeyInfo uinfo in ukyinfo)
                {
                    foreach (var cont in uinfo.ContainerInfos)
                    {
                        try
                        {
                            CAPICOM.CertificateClass cert = new CAPICOM.CertificateClass();
                            cert.Import(cont.CertDataBase64);//导入证书
                            certs.Add(cert);
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("执行WriteUSBKeyAuthInfo函数失败,解析证书失败:" + ex.Message);
                        }

                    }
                }

                // Same choice rule as GetUSBKeyAuthInfo: a picker for two or more certificates (an
                // empty pick means cancelled), automatic for one, and failure for none. CAPICOM
                // indexes start at 1.
                CAPICOM.Certificate selectedCert = null;
                if (certs.Count > 1)
                {
                    CAPICOM.Certificates selectCerts = certs.Select("", "", false);
                    if (0 >= selectCerts.Count)
                    {
                        return "{\"Code\":-1, \"Reason\":\"用户取消操作\"}"; 
                    }
                    selectedCert = selectCerts[1] as CAPICOM.Certificate;
                }
                else if (certs.Count == 1)
                {
                    selectedCert = certs[1] as CAPICOM.Certificate;
                }
                else
                {
                    return "{\"Code\":-1, \"Reason\":\"读取证书失败!\"}"; 
                }

                string UKeyDevName = "";
                string UKeyCSP = "";
                // bResult turns true only after both writes complete for a matching container. If
                // no container matches the chosen serial, the method reports 写入授权失败.
                bool bResult = false;

                //证书主体信息
                foreach (UKeyInfo uinfo in ukyinfo)
                {
                    foreach (var cont in uinfo.ContainerInfos)
                    {
                        try
                        {
                            CAPICOM.CertificateClass cert = new CAPICOM.CertificateClass();
                            cert.Import(cont.CertDataBase64);
                            if (cert.SerialNumber == selectedCert.SerialNumber)
                            {
                                UKeyDevName = uinfo.UKeyDevName;
                                UKeyCSP = uinfo.UKeyCSP;

                                // The registration XML is written first, and then
                                // GenerateRegXmlSecret is called with the same XML. The pair runs
                                // for each container whose serial matches, so a key holding
                                // duplicate certificates is written more than once.
                                using (Ukey ukey = new Ukey(UKeyDevName, UKeyCSP))
                                {
                                    ukey.WriteRegisterInformationXml(xmlUserInfo);
                                    ukey.GenerateRegXmlSecret(xmlUserInfo);
                                    bResult = true;
                                }
                            }
                        }
                        catch (Ukey.ReadError e)
                        {
                            // A Ukey.ReadError ends the whole scan at once, and the reason carries
                            // the name of SESeal.Error.ReadUkeyError. Any other exception also
                            // ends it. Its line breaks become spaces because raw CR/LF is not
                            // allowed inside a JSON string.
                            MyLog.WritLog("执行WriteUSBKeyAuthInfo函数失败:" + e.Message);
                            return ("{\"Code\":-1, \"Reason\":\"" + e.Message + " error:" + SESeal.Error.ReadUkeyError.ToString() + "\"}");
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("执行WriteUSBKeyAuthInfo函数失败:"+ex.Message);
                            return ("{\"Code\":-1, \"Reason\":\"写入授权失败: " + ex.Message.Replace("\r\n", " ") + "\"}");
                        }

                    }
                }
                // Success needs at least one completed write; a scan with no match falls to the
                // failure reply.
                if (bResult) return ("{\"Code\":0, \"Reason\":\"写入授权成功\"}");
                else return ("{\"Code\":-1, \"Reason\":\"写入授权失败\"}");

            }
            return (strVal);

        }

        /// <summary>
        ///  修改UsbKey的用户密码
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <returns></returns>
        public static string UKeyChangPassword(string devName, string dllName)
        {
            // Opens the key by device name and driver DLL and asks it to change the user PIN. The
            // PINs are not passed in here.
            string strVal = "{\"Code\":-1, \"Reason\":\"修改密码失败\"}";
            try
            {
                using (Ukey ukey = new Ukey(devName, dllName))
                {
                    // retry starts at 1000 and is passed by reference. After a failed change, a
                    // retry of 0 means the key is locked, and any other value is shown as the
                    // attempts left. A return of -1 with retries left keeps the generic 修改密码失败
                    // text.
                    uint retry = 1000;
                    int ret = ukey.ChangeUserPin(ref retry);
                    if (ret == 0)
                        strVal = "{\"Code\":0, \"Reason\":\"修改密码成功\"}";
                    else
                    {
                        if (ret != 0 && retry == 0)
                            strVal = "{\"Code\":-1, \"Reason\":\"修改密码失败！该Key已经锁住，请联系我们进行解锁！\"}";
                        else if (ret != -1)
                            strVal = "{\"Code\":-1, \"Reason\":\"修改密码失败！可重试次数：" + retry + "\"}";
                    }
                }
            }
            catch (Ukey.ReadError e)
            {
                // Exceptions, including the key's own ReadError, become a failure reply that
                // carries the exception message.
                strVal = ("{\"Code\":-1, \"Reason\":\"修改密码失败！" + e.Message + "\"}");
            }
            catch (Exception ex)
            {
                strVal = ("{\"Code\":-1, \"Reason\":\"修改密码失败！" + ex.Message + "\"}");
            }
            return strVal;

        }


        /// <summary>
        /// 指定的UKey是否存在
        /// </summary>
        /// <param name="dllName"></param>
        /// <param name="devName"></param>
        /// <returns></returns>
        public static bool UKeyIsExist(string dllName, string devName)
        {
            bool bRet = false;
            global::Zalriza.Common.gm.UkeyOper ukeyOper = new global::Zalriza.Common.gm.UkeyOper();
            // The driver DLL is looked up in the drivers folder beside the running executable. A
            // missing file returns false before anything is loaded.
            string UKeyDriveDll = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "drivers\\" + dllName);
            if (!File.Exists(UKeyDriveDll))
            {
                return false;
            }
            // The driver is loaded into this UkeyOper instance, and the device enumeration below
            // goes through it.
            ukeyOper.LoadDll(UKeyDriveDll);

            // size goes in as the buffer capacity of 1024. The enumeration fills byDev with device
            // names separated by NUL. For example, "K1\0K2" followed by zero padding is trimmed
            // and split into K1 and K2.
            uint size = 1024;
            byte[] byDev = new byte[size];

            int nRet = ukeyOper.skf_EnumDev(true, byDev, ref size);
            if (nRet == 0)
            {
                if (Encoding.UTF8.GetString(byDev) != null && Encoding.UTF8.GetString(byDev).Trim('\0') != null)
                {
                    string[] strDevs = Encoding.UTF8.GetString(byDev).Trim('\0').Split('\0');
                    // The match is an exact, case-sensitive string comparison against each listed
                    // name. The loop keeps running after a match.
                    for (int i = 0; i < strDevs.Length; i++)
                    {
                        if (devName == strDevs[i])
                        {
                            bRet = true;
                        }
                    }
                }

            }
            // UnLoadDll runs on every normal path once the driver was loaded, whether or not the
            // device was found, because the only early return comes before LoadDll.
            ukeyOper.UnLoadDll();
            return bRet;

        }



        /// <summary>
        /// 获取电子印章编号
        /// </summary>
        /// <param name="seseal"></param>
        /// <returns></returns>
        public string GetSESealID(string seseal)
        {
            // This is an instance method, unlike the rest of the class. It parses the seal XML and
            // returns the text of the esID child of the first esealInfo element. Malformed XML or
            // any other exception during the lookup returns an empty string.
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(seseal);
                // Only the first esealInfo element is used; any later ones are ignored.
                IEnumerator xmlEnum = xmlDoc.GetElementsByTagName("esealInfo").GetEnumerator();
                xmlEnum.MoveNext();
                XmlElement xmlEle = (XmlElement)xmlEnum.Current;

                return RegisterInformationV2.ReadText(xmlEle, "esID");
            }
            catch (Exception)
            {
                return "";
            }
        }


        /// <summary>
        /// 验证本地证书
        /// </summary>
        /// <returns></returns>
        public static string VerifyLocalCertAuth()
        {
            // The USB key path is tried first, and only a Code of exactly 0 from VerifyUsbKeyAuth
            // counts. A cancelled picker, no key or no certificate falls through to
            // CertOper.GetMyCertBase64, whose reply is returned unchanged whatever its Code.
            String strVal = "{\"Code\":-1, \"Reason\":\"验证本地证书失败\"}";

            string USBAuthInfo = VerifyUsbKeyAuth();
            Newtonsoft.Json.Linq.JObject RspUSBAuthInfo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(USBAuthInfo);
            //如果USBKey有效
            if (null != RspUSBAuthInfo && RspUSBAuthInfo["Code"].ToString() == "0")
            {
                return USBAuthInfo;
            }

            //usb验证失败,采用默认证书
            strVal = CertOper.GetMyCertBase64();
            return strVal;
        }

        /// <summary>
        /// 证书登录
        /// </summary>
        /// <returns></returns>
        public static string CertLogin()
        {
            // Success is the same Code 0 test on the VerifyLocalCertAuth reply. Any other reply,
            // including an error from the fallback certificate path, is replaced by the generic
            // 登录失败.
            String strVal = "{\"Code\":-1, \"Reason\":\"登录失败\"}";
            //读取本地证书和印章信息,如果有USBKey,优先读取USBKey中的证书和印章信
            string asyCertInfo = VerifyLocalCertAuth();
            Newtonsoft.Json.Linq.JObject RspasyCertInfo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(asyCertInfo);
            //如果读取成功
            if (null != RspasyCertInfo && RspasyCertInfo["Code"].ToString() == "0")
            {
                return asyCertInfo;
            }
            return strVal;
        }


        /// <summary>
        /// 通过登陆密码测试制章人的USBKey
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="conName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string CertLoginByPassword(string devName, string dllName, string conName, string password)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            // The device is opened by name through the given driver. If it did not open, Code -2
            // is returned before any PIN attempt is made.
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }

                // VerifyUserPin returns 0 on success. On failure, a non-zero value other than -100
                // is shown as the number of attempts left, while -100 keeps the plain 验证密码失败
                // reason.
                int iVerify = skf.VerifyUserPin(password);

                strVal = "{\"Code\":-1, \"Reason\":\"验证密码失败\"}";
                if (0 == iVerify)
                {
                    try
                    {
                        ContainerInfo oneContainer = new ContainerInfo();

                       
                        // The certificate is read from the named container. Its fields are copied
                        // into a ContainerInfo, which is serialized whole as the CertInfo object
                        // in the reply.
                        X509Certificate2 cert2 = skf.ReadCertificate(conName);

                        oneContainer.ContainerName = skf.ContainerName.ToString();//容器名称，即证书名称
                        oneContainer.CertDataBase64 = Convert.ToBase64String(cert2.RawData); //证书内容
                        oneContainer.PublicKey = cert2.GetPublicKeyString();  //公钥信息
                        oneContainer.CertSN = cert2.SerialNumber;//证书序列号
                        oneContainer.Issuer = cert2.Issuer;
                        oneContainer.Subject = cert2.Subject;
                        oneContainer.SubjectName = cert2.SubjectName.Name;  //使用者
                        oneContainer.SignatureAlgorithm = cert2.SignatureAlgorithm.ToString();
                        oneContainer.IssuerName = cert2.IssuerName.Name;  //颁发者

                        // Validity dates use a fixed 24-hour text format, so the reply does not
                        // depend on the machine's culture settings.
                        oneContainer.BeginVaildDate = cert2.NotBefore.ToString("yyyy-MM-dd HH:mm:ss");
                        oneContainer.EndVaildDate = cert2.NotAfter.ToString("yyyy-MM-dd HH:mm:ss");

                        string ProductAuth = "";
                        string ProductAuthValid = "";


                        RegisterInformationV2 info = skf.ReadFromXml();
                        if (null != info)
                        {
                            ProductAuth = info.LevelOfProducts;
                            ProductAuthValid = info.ValidOfProducts;
                        }
                        //读电子印章数据
                        byte[] asnSealData = new byte[102400];
                        // Seal info is read into a fixed 100 KB buffer of 102400 bytes. Bytes past
                        // the data stay zero and are trimmed as NUL characters before parsing. A
                        // non-zero result skips to the 读取电子印章信息失败 reply.
                        int ret = skf.ReadFileSealInfo(asnSealData);

                        if (ret == 0)//成功
                        {

                            string strESID = "";
                            string certInfo = Newtonsoft.Json.JsonConvert.SerializeObject(oneContainer);

                            //解析xml数据
                            XmlDocument xmlDoc = new XmlDocument();
                            // The content is wrapped in a root element so that sibling top-level
                            // elements parse as one document. SerializeXmlNode then turns the
                            // whole tree, root included, into the JSON value placed under SESeal.
                            xmlDoc.LoadXml("<root>" + System.Text.Encoding.UTF8.GetString(asnSealData).Trim('\0') + "</root>");
                            if (null != xmlDoc.GetElementsByTagName("esealInfo") && null != xmlDoc.GetElementsByTagName("esealInfo").GetEnumerator())
                            {
                                IEnumerator xmlEnum = xmlDoc.GetElementsByTagName("esealInfo").GetEnumerator();
                                xmlEnum.MoveNext();
                                XmlElement xmlEle = (XmlElement)xmlEnum.Current;
                                // The esID comes from the first esealInfo element only; strESID
                                // stays empty when the text is not found.
                                strESID = RegisterInformationV2.ReadText(xmlEle, "esID");
                            }
                            string jsonSealInfo = Newtonsoft.Json.JsonConvert.SerializeXmlNode(xmlDoc);

                            return ("{\"Code\":0, \"Reason\":\"登录成功\",  \"CertSN\":\"" + oneContainer.CertSN + "\",  \"SubjectName\":\"" + oneContainer.SubjectName + "\",  \"SESealID\":\"" + strESID + "\",  \"ProductAuth\":\"" + ProductAuth + "\",  \"ProductAuthValid\":\"" + ProductAuthValid + "\",  \"CertInfo\":" + certInfo + ",  \"SESeal\":" + jsonSealInfo + "}");
                        }

                        // Reached when the PIN was right but ReadFileSealInfo returned non-zero;
                        // this is reported with Code -2 to tell it apart from a PIN failure.
                        strVal = "{\"Code\":-2, \"Reason\":\"读取电子印章信息失败\"}";
                    }
                    catch (System.Exception ex)
                    {
                        MyLog.WritLog("执行CertLoginByPassword函数异常:" + ex.Message);
                        // An exception while reading the certificate, license or seal XML becomes
                        // a -1 reply, with line breaks flattened so the JSON string stays valid.
                        strVal = ("{\"Code\":-1, \"Reason\":\"登录失败" + ex.Message.Replace("\r\n", " ") + "\"}");
                    }

                }
                else if (-100 != iVerify)
                    strVal = "{\"Code\":-1, \"Reason\":\"PIN码输入错误，剩余次数：" + iVerify + "次\"}";
            }
            return strVal;

        }

        /// <summary>
        /// 获取制章人证书
        /// </summary>
        /// <returns></returns>
        public static string GetLocalSignCert()
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"验证失败\"}";
            try
            {
                //本地文件证书
                X509Certificate2 cert = new X509Certificate2(SM2CertOper.GetSM2TestPublickey());
                // The certificate comes from SM2CertOper.GetSM2TestPublickey rather than from a
                // key. Its DER bytes are returned base64-encoded in Data.
                string Base64Cert = Convert.ToBase64String(cert.RawData);
                strVal = "{\"Code\":0, \"Reason\":\"获取成功\", \"Data\":\"" + Base64Cert + "\"}";
            }
            catch (System.Exception e)
            {
                strVal = ("{\"Code\":-1, \"Reason\":\"" + e.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行GetLocalSignCert函数失败:" + e.Message);
            }
            return strVal;
        }

        /// <summary>
        /// 使用本地文件证书签名
        /// </summary>
        /// <param name="UnSignedData"></param>
        /// <returns></returns>
        public static string LocalCertSignData(string UnSignedData)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"异常失败\"}";
            try
            {
                //本地文件
                byte[] signdata = Encoding.UTF8.GetBytes(UnSignedData);
                // The text is signed as its UTF-8 bytes with the key from
                // SM2CertOper.GetSM2TestPrivatekey and the fixed string argument "sesealca". An
                // empty signature array is treated as a failure.
                byte[] privKey = SM2CertOper.GetSM2TestPrivatekey();
                byte[] sbtSign = SM2CertOper.SignatureSM2(signdata, privKey, "sesealca");
                if (sbtSign.Length != 0)
                {
                    string signstr = Convert.ToBase64String(sbtSign);
                    strVal = "{\"Code\":0, \"Reason\":\"签名成功\", \"Data\":\"" + signstr + "\"}";
                }
                else
                {
                    strVal = ("{\"Code\":-1, \"Reason\":\"签名失败\"}");
                }

            }
            catch (System.Exception e)
            {
                strVal = ("{\"Code\":-1, \"Reason\":\"" + e.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行LocalCertSignData函数失败:" + e.Message);
            }
            return strVal;
        }

        /// <summary>
        /// 获取UKey中的签名证书
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="conName"></param>
        /// <returns></returns>
        public static string GetUKeySignCert(string devName, string dllName, string conName)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"验证失败\"}";
            try
            {
                using (Ukey skf = new Ukey(devName, dllName))
                {
                    // ReadCertificateBase64 returns only a status code. The certificate itself is
                    // then taken from the static Ukey._curX509Certificate2, which all Ukey
                    // instances share, so it is read straight after this call. A null there is
                    // reported as 证书丢失.
                    int nRet = skf.ReadCertificateBase64(conName);

                    if (0 == nRet)
                    {
                        if (null != Ukey._curX509Certificate2)
                        {
                            string certString = Convert.ToBase64String(Ukey._curX509Certificate2.RawData);
                            strVal = "{\"Code\":0, \"Reason\":\"获取成功\", \"Data\":\"" + certString + "\"}";
                        }
                        else
                            strVal = ("{\"Code\":-1, \"Reason\":\"证书丢失\"}");
                    }
                    else
                    {
                        strVal = ("{\"Code\":-1, \"Reason\":\"获取失败\"}");
                    }
                }
            }
            catch (System.Exception e)
            {
                strVal = ("{\"Code\":-1, \"Reason\":\"" + e.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行GetUKeySignCert函数失败:" + e.Message);
            }
            return strVal;
        }

        /// <summary>
        /// 检查证书是否在有效期内
        /// </summary>
        /// <param name="CertBase64">证书内容BASE64编码</param>
        /// <returns></returns>
        public static string CheckCertValid(string CertBase64)
        {
            // Checks run in order: not yet valid, then revoked per the CRL, then the expiry bands.
            // TimeSpan.Days truncates toward zero. A NotBefore 36 hours ahead gives Days 1 and
            // fails, while one 20 hours ahead gives 0 and passes on.
            string RetInfo = "{\"Code\":-1, \"Reason\":\"验证失败\"}";
            try
            {
                byte[] CertData = Convert.FromBase64String(CertBase64);
                X509Certificate2 cert = new X509Certificate2(CertData);
                TimeSpan tmSpan = cert.NotBefore - DateTime.Now;
                if (tmSpan.Days > 0)
                {
                    RetInfo = "{\"Code\":-1, \"Reason\":\"" + "您的证书尚未生效!距离生效日期还剩" + tmSpan.Days + "天" + "\"}";
                }
                else
                {
                    DateTime? revokeTime = null;
                    // SM2CertOper.GetCACrlFile supplies the CRL file path for this certificate,
                    // and VerifyCertCRLIsRevoked downloads the file if it is missing. A result of
                    // -1 means revoked. Any other non-zero result, such as -97 for a failed
                    // download or -99 for an error, stops with a generic CRL failure.
                    int certState = VerifyCertCRLIsRevoked(cert, SM2CertOper.GetCACrlFile(cert), ref revokeTime);
                    if (certState == -1)   //被吊销
                    {
                        RetInfo = "{\"Code\":-1, \"Reason\":\"" + "您的证书在" + revokeTime.ToString() + " 被吊销!" + "\"}";
                        MyLog.WritLog("执行SESealSign_Signature:您的证书在" + revokeTime.ToString() + " 被吊销!");
                        return RetInfo;
                    }
                    else if (certState != 0)  //没有验证吊销列表
                        return "{\"Code\":-1, \"Reason\":\"验证吊销列表失败!\"}";
                    //超期检查
                    tmSpan = cert.NotAfter - DateTime.Now;
                    // Expiry bands on the days until NotAfter: -45 or less fails hard, 0 to 60 is
                    // a warning with Code -1, -1 to -44 is also Code -1, and more than 60 is Code
                    // 0. For example, NotAfter 30 days away gives Code -1 with 30 in the text; 90
                    // days away gives Code 0.
                    if (tmSpan.Days <= -45) //超出宽限期45天，废除此证书
                    {
                        RetInfo = "{\"Code\":-1, \"Reason\":\"" + "您的证书已过期" + (-tmSpan.Days) + " 天，超过了最后使用期限,请尽快更新!" + "\"}";
                        return RetInfo;
                    }
                    if (0 <= tmSpan.Days && tmSpan.Days <= 60)
                    {
                        RetInfo = ("{\"Code\":-1, \"Reason\":\"" + "您的证书还有" + tmSpan.Days + "天过期，请尽快更新!" + "\"}");
                    }
                    else if (tmSpan.Days < 0)
                    {
                        RetInfo = ("{\"Code\":-1, \"Reason\":\"" + "您的证书已过期" + tmSpan.Days + " 天，请尽快更新!" + "\"}");
                    }
                    else
                    {  //未超期处理
                        RetInfo = ("{\"Code\":0, \"Reason\":\"" + "证书在有效期内" + "\"}");
                    }
                }
            }
            catch (System.Exception e)
            {
                // Bad base64, an unreadable certificate or other exceptions end up here as a -1
                // reply with the exception message.
                RetInfo = ("{\"Code\":-1, \"Reason\":\"" + e.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行CheckCertValid函数失败:" + e.Message);
            }
            return RetInfo;
        }

        /// <summary>
        /// 检查证书是否在有效期内
        /// </summary>
        /// <param name="CertBase64">证书内容BASE64编码</param>
        /// <param name="isCrl">是否检查吊销列表和过期</param>
        /// <returns></returns>
        public static string CheckCertValid(string CertBase64, bool isCrl)
        {
            string RetInfo = "{\"Code\":-1, \"Reason\":\"验证失败\"}";
            try
            {
                byte[] CertData = Convert.FromBase64String(CertBase64);
                X509Certificate2 cert = new X509Certificate2(CertData);
                TimeSpan tmSpan = cert.NotBefore - DateTime.Now;
                if (tmSpan.Days > 0)
                {
                    RetInfo = "{\"Code\":-1, \"Reason\":\"" + "您的证书尚未生效!距离生效日期还剩" + tmSpan.Days + "天" + "\"}";
                }
                else
                {
                    // Same checks as the one-argument overload, except that with isCrl false only
                    // the not-yet-valid test runs. In that case the CRL and expiry are skipped,
                    // and any certificate already past NotBefore is reported as valid.
                    if (isCrl)
                    {
                        DateTime? revokeTime = null;
                        int certState = VerifyCertCRLIsRevoked(cert, SM2CertOper.GetCACrlFile(cert), ref revokeTime);
                        if (certState == -1)   //被吊销
                        {
                            RetInfo = "{\"Code\":-1, \"Reason\":\"" + "您的证书在" + revokeTime.ToString() + " 被吊销!" + "\"}";
                            MyLog.WritLog("执行SESealSign_Signature:您的证书在" + revokeTime.ToString() + " 被吊销!");
                            return RetInfo;
                        }
                        else if (certState != 0)  //没有验证吊销列表
                            return "{\"Code\":-1, \"Reason\":\"验证吊销列表失败!\"}";
                        //超期检查
                        tmSpan = cert.NotAfter - DateTime.Now;
                        if (tmSpan.Days <= -45) //超出宽限期45天，废除此证书
                        {
                            RetInfo = "{\"Code\":-1, \"Reason\":\"" + "您的证书已过期" + (-tmSpan.Days) + " 天，超过了最后使用期限,请尽快更新!" + "\"}";
                            return RetInfo;
                        }
                        if (0 <= tmSpan.Days && tmSpan.Days <= 60)
                        {
                            RetInfo = ("{\"Code\":-1, \"Reason\":\"" + "您的证书还有" + tmSpan.Days + "天过期，请尽快更新!" + "\"}");
                        }
                        else if (tmSpan.Days < 0)
                        {
                            RetInfo = ("{\"Code\":-1, \"Reason\":\"" + "您的证书已过期" + tmSpan.Days + " 天，请尽快更新!" + "\"}");
                        }
                        else
                        {  //未超期处理
                            RetInfo = ("{\"Code\":0, \"Reason\":\"" + "证书在有效期内" + "\"}");
                        }
                    }
                    else
                    {
                        RetInfo = ("{\"Code\":0, \"Reason\":\"" + "证书在有效期内" + "\"}");
                    }

                }
            }
            catch (System.Exception e)
            {
                RetInfo = ("{\"Code\":-1, \"Reason\":\"" + e.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行CheckCertValid函数失败:" + e.Message);
            }
            return RetInfo;
        }

        /// <summary>
        /// 验证原始数据的签名
        /// </summary>
        /// <param name="certBase64">数字证书，base64编码</param>
        /// <param name="data">原始数据</param>
        /// <param name="signedDataBase64">原始数据签名后的数据，base64编码</param>
        /// <returns></returns>
        public static string VerifySignedData(string certBase64,String data,String signedDataBase64)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"调用失败\"}";
            try
            {
                // The data is verified as its UTF-8 bytes, so the caller must pass exactly the
                // text that was signed. The certificate and signature arrive base64-encoded, and a
                // decoding error lands in the catch.
                byte[] pbdata = Encoding.UTF8.GetBytes(data);
                byte[] bySign = Convert.FromBase64String(signedDataBase64);
                byte[] byCertData = Convert.FromBase64String(certBase64);
                // SM2CertOper.VerifySM2 takes the raw data, the signature and the DER certificate;
                // false becomes the SM2签名验证失败 reply.
                bool bret = SM2CertOper.VerifySM2(pbdata, bySign, byCertData);
                if (bret) strVal = "{\"Code\":0, \"Reason\":\"验证成功\"}";
                else strVal = ("{\"Code\":-1, \"Reason\":\"SM2签名验证失败\"}");

            }
            catch (System.Exception e)
            {
                strVal = ("{\"Code\":-1, \"Reason\":\"" + e.Message + "\"}");
                MyLog.WritLog("执行VerifySignedData函数失败:" + e.Message);
            }
            return strVal;
        }


        /// <summary>
        /// 使用UKey签名数据
        /// </summary>
        /// <param name="UnSignedData"></param>
        /// <returns></returns>
        public static string UKeySignedData(string devName, string dllName, string conName, string UnSignedData)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"验证失败\"}";
            try
            {
                // The text is signed as UTF-8 bytes, matching how VerifySignedData rebuilds the
                // data it checks.
                byte[] pbdata = Encoding.UTF8.GetBytes(UnSignedData);
                using (Ukey skf = new Ukey(devName, dllName))
                {
                    //签名数据
                    byte[] sbtSign = new byte[200];
                    // The signature buffer holds 200 bytes. sbtSignLen goes in as that capacity
                    // and is then used as the number of signature bytes kept.
                    uint sbtSignLen = 200;

                    int iRet = skf.SM2Signature(conName, pbdata, pbdata.Length, sbtSign, ref sbtSignLen);

                    if (0 == iRet)
                    {
                        byte[] sealdata = new byte[sbtSignLen];
                        Array.Copy(sbtSign, sealdata, sbtSignLen);

                        string signedData = Convert.ToBase64String(sealdata);
                        // The certificate comes from the static Ukey._curX509Certificate2 after
                        // SM2Signature. It is returned as SignCertBase64 next to the signature, so
                        // the caller can verify with VerifySignedData.
                        string certBase64 = Convert.ToBase64String(Ukey._curX509Certificate2.RawData);
                        //验签
                        VerifySignedData(certBase64, UnSignedData, signedData);
                        strVal = "{\"Code\":0, \"Reason\":\"签名成功\", \"Data\":\"" + signedData + "\", \"SignCertBase64\":\"" + certBase64 + "\"}";
                    }
                    else
                        strVal = ("{\"Code\":-1, \"Reason\":\"签名失败\"}");
                }
            }
            catch (System.Exception e)
            {
                strVal = ("{\"Code\":-1, \"Reason\":\"" + e.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行UKeySignedData函数失败:" + e.Message);
            }
            return strVal;
        }

        /// <summary>
        /// 读取UsbKey凭证数据
        /// </summary>
        /// <returns></returns>
        public static string VerifyUsbKeyAuth()
        {
            // Same discovery and selection flow as GetUSBKeyAuthInfo. Here a certificate that
            // fails to import opens a message box instead of only being logged. The reply adds CN,
            // OU, O and a validity range, and leaves out the key serial, seal name and license
            // JSON.
            String strVal = "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
            strVal = UsbKeyIsEnable();
            Newtonsoft.Json.Linq.JObject Rspstr = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(strVal);
            //如果USBKey有效
            if (null != Rspstr && 0 < int.Parse(Rspstr["Code"].ToString()))
            {
                string jarr = Newtonsoft.Json.JsonConvert.SerializeObject(Rspstr["Data"]);
                List<UKeyInfo> ukyinfo = Newtonsoft.Json.JsonConvert.DeserializeObject<List<UKeyInfo>>(jarr);
                if (1 > ukyinfo.Count)
                {
                    return strVal;
                }
                //cert
                CAPICOM.CertificatesClass certs = new CAPICOM.CertificatesClass();
                foreach (UKeyInfo uinfo in ukyinfo)
                {
                    foreach (var cont in uinfo.ContainerInfos)
                    {
                        try
                        {
                            CAPICOM.CertificateClass cert = new CAPICOM.CertificateClass();
                            cert.Import(cont.CertDataBase64);//导入证书
                            certs.Add(cert);
                        }
                        catch (Exception ex)
                        {
                            System.Windows.Forms.MessageBox.Show("解析证书失败:"+ex.Message);
                        }

                    }
                }
                CAPICOM.Certificate selectedCert = null;
                // The picker only appears for two or more certificates. CAPICOM items are numbered
                // from 1, and an empty pick means the user cancelled.
                if (certs.Count >1)
                {
                    CAPICOM.Certificates selectCerts = certs.Select("", "", false);
                    if (0 >= selectCerts.Count)
                    {
                        return "{\"Code\":-1, \"Reason\":\"用户取消操作\"}"; 
                    }
                    selectedCert = selectCerts[1] as CAPICOM.Certificate;
                }
                else if (certs.Count == 1)
                {
                    selectedCert = certs[1] as CAPICOM.Certificate;
                }
                else
                {
                    return "{\"Code\":-1, \"Reason\":\"读取证书失败!\"}"; 
                }

                string containerName = "";
                string UKeyDevName = "";
                string UKeyCSP = "";
                string ESID = "";
                string SubjectName = "";
                string strSN ="";
                string certBase64 = "";
                string CertCN = "";
                string certOU = "";
                string certO = "";
                string ValidTime = "";

                string ProductAuth = "";
                string ProductAuthValid = "";

                //证书主体信息
                foreach (UKeyInfo uinfo in ukyinfo)
                {
                    foreach (var cont in uinfo.ContainerInfos)
                    {
                        try
                        {
                            CAPICOM.CertificateClass cert = new CAPICOM.CertificateClass();
                            cert.Import(cont.CertDataBase64);
                            if (cert.SerialNumber == selectedCert.SerialNumber)
                            {
                                containerName = cont.ContainerName;
                                certBase64 = cont.CertDataBase64;
                                strSN = cert.SerialNumber;
                                SubjectName = cert.SubjectName;
                                // ExtractValueFromDN pulls single attribute values out of
                                // CAPICOM's subject string. ValidTime joins the two dates in the
                                // form yyyy-MM-dd至yyyy-MM-dd.
                                CertCN = CertificateUtility.ExtractValueFromDN(cert.SubjectName,"CN");
                                certOU = CertificateUtility.ExtractValueFromDN(cert.SubjectName,"OU");
                                certO = CertificateUtility.ExtractValueFromDN(cert.SubjectName,"O");
                                ValidTime = cert.ValidFromDate.ToString("yyyy-MM-dd") + "至" + cert.ValidToDate.ToString("yyyy-MM-dd");
                                UKeyDevName = uinfo.UKeyDevName;
                                UKeyCSP = uinfo.UKeyCSP;
                                if (null != uinfo.sealInfo)
                                    ESID = uinfo.sealInfo.GetESID();
                            }
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("VerifyUsbKeyAuth,解析证书异常:" + ex.Message);
                        }
                        
                    }
                }

                // License levels are read only when a device was matched by serial; otherwise
                // ProductAuth and ProductAuthValid stay empty.
                if (UKeyCSP != "" && UKeyDevName != "")
                {
                    using (Ukey ukey = new Ukey(UKeyDevName, UKeyCSP))
                    {
                        Zalriza.License.RegisterInformationV2 info = ukey.ReadFromXml();
                        if (null != info)
                        {
                            ProductAuth = info.LevelOfProducts;
                            ProductAuthValid = info.ValidOfProducts;
                        }
                    }
                }

                // The reply is built by concatenation, with each value placed between quotes
                // exactly as read.
                return "{\"Code\":0, \"Reason\":\"获取成功\",  \"CertSN\":\"" + strSN + "\",  \"CertCN\":\"" + CertCN + "\",  \"certOU\":\"" + certOU + "\",  \"CertO\":\"" + certO + "\",  \"SubjectName\":\"" + SubjectName + "\",  \"ValidTime\":\"" + ValidTime + "\",  \"SESealID\":\"" + ESID + "\",  \"DevName\":\"" + UKeyDevName + "\",  \"CspName\":\"" + UKeyCSP + "\",  \"ContainerName\":\"" + containerName + "\",  \"CertRawData\":\"" + certBase64 + "\",  \"ProductAuth\":\"" + ProductAuth + "\",  \"ProductAuthValid\":\"" + ProductAuthValid + "\"}";

            }
            return (strVal);
        }

        /// <summary>
        /// 检测USBKEY的数量
        /// </summary>
        /// <returns></returns>
        public static int CheckUsbKeyNums()
        {
            // Counts devices through the default driver that CardApi.GetDevs uses. A result of
            // zero or less from GetDevs returns -1, and no names are parsed.
            int ret = 0;        //USBKEY的数量
            //设备名
            byte[] pbDev = new byte[1024];
             //获取设备数量
            ret = CardApi.GetDevs(pbDev);
            if (ret <= 0)
            {
                return -1;
            }
            
            //USBKEY名称
            string strDev =  System.Text.Encoding.UTF8.GetString(pbDev);
            // Names are separated by NUL, and empty entries are not counted. For example, "A\0B"
            // followed by zero padding trims to "A\0B" and counts 2.
            string[] arrDev = strDev.Trim('\0').Split('\0');
            int retcnt = 0;
            foreach (string onedev in arrDev)
            {
                if( onedev != "")
                    retcnt++;
            }            
            
            return retcnt;
        }
        /// <summary>
        /// 获取USBKEY设备及证书信息
        /// </summary>
        /// <returns></returns>
        public static string UsbKeyIsEnable()
        {
            // Scans every compatible driver returned by UKeyDetector.DetectUniqueUKeys and builds
            // one UKeyInfo per device found. On success, Code is the device count rather than 0
            // (two keys give Code 2), and the list is serialized into Data.
            string strVal = "{\"Code\":-1, \"Reason\":\"获取失败\"}";
            int ret = 0;
            List<UKeyDriveInfo> uKeys = UKeyDetector.DetectUniqueUKeys(global::Zalriza.License.Ukey.getCompatibleUKeyDriveList());
            
            //取得设备信息集合
            List<UKeyInfo> uInfolist = new List<UKeyInfo>();

            //遍历加载所有驱动列表
            foreach (UKeyDriveInfo onekey in uKeys)
            {
                string itemDllName = onekey.dll;
                byte[] byDev = new byte[1024];
                // Each driver DLL is looked up in the drivers folder next to the executable; a
                // driver whose file is missing is skipped.
                string UKeyDriveDll = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "drivers\\" + onekey.dll);
                if (!File.Exists(UKeyDriveDll))
                {
                    continue;
                }

                //USBKEY  文件
                StringBuilder strDllName = new StringBuilder(128);
                // The full driver path is passed to the native calls as a StringBuilder.
                // ListHWByDll fills byDev with this driver's device names. A non-zero status, or a
                // buffer that is all zeros, skips the driver.
                strDllName.Append(UKeyDriveDll);   
                //获取设备数量
                if (CardApi.ListHWByDll(strDllName, byDev) != 0)
                {
                    continue;
                }

                //如果设备名无效则是无效设备
                if (Array.TrueForAll<byte>(byDev, (byte b) => 0 == b))
                {
                    continue;
                }
                //USBKEY名称
                string strDev = System.Text.Encoding.UTF8.GetString(byDev);
                // Device names are separated by NUL. Trimming the zero padding first keeps the
                // split from producing a long run of empty entries, and any empty entries left are
                // skipped below.
                string[] arrDev = strDev.Trim('\0').Split('\0');
                
                foreach (string onedev in arrDev)
                {
                    if (onedev == "")
                    {
                        continue;
                    }
                    // UKeyType starts at 0 and is raised to 1 later only if the seal-making file
                    // is found on the device.
                    UKeyInfo UkeyDevItem = new UKeyInfo();
                    UkeyDevItem.UKeyCSP = itemDllName;
                    UkeyDevItem.UKeyDevName = onedev;
                    UkeyDevItem.UKeyType = 0;
                    UkeyDevItem.ContainerInfos = new List<ContainerInfo>();

                    IntPtr hDev = IntPtr.Zero;

                    //连接设备
                    ret = CardApi.ConnectDevByDll(Encoding.UTF8.GetBytes(onedev), strDllName, ref hDev);
                    // A connection failure leaves this driver's device loop with break, so later
                    // devices behind the same driver are not scanned. Devices already added stay
                    // in the list.
                    if (ret != 0)
                    {
                        //设备连接失败，跳出不处理
                        break;
                    }

                    //获取设备序列号
                    byte[] byDevSerialNumber = new byte[128];
                    // The serial number is stored only when the call succeeds; otherwise UKeySN
                    // keeps its default.
                    ret = CardApi.GetSerialID(hDev, byDevSerialNumber);
                    if (ret == 0)
                    {
                        UkeyDevItem.UKeySN = System.Text.Encoding.UTF8.GetString(byDevSerialNumber).Trim('\0');
                    }

                    //获取所有容器名称
                    byte[] byContainerName = new byte[1024];
                    uint nNameLen = 1024;
                    // Container names come back in a 1 KB buffer, separated by NUL; nNameLen is
                    // passed in as the capacity.
                    ret = CardApi.GetKeyContainerName(hDev, byContainerName, ref nNameLen);
                    if (ret == 0)
                    {
                        string strConname = System.Text.Encoding.UTF8.GetString(byContainerName);
                        string[] arrConName = strConname.Trim('\0').Split('\0');
                        int indexCert = 0;
                        foreach (string oneConName in arrConName)
                        {
                            // indexCert counts from 1. When there are several containers, each one
                            // except the last is kept only if SM2CertOper.VerifyCertValid accepts
                            // its certificate for the current time. The last container, or a sole
                            // one, is kept regardless. With three containers, the first two are
                            // filtered by validity and the third is always added.
                            indexCert++;
                            ContainerInfo oneInfo = new ContainerInfo();
                            oneInfo.ContainerName = oneConName;//容器名称，即证书名称

                            // Each certificate is read into a 10240-byte buffer. nCertLen is the
                            // capacity going in and is then used to copy out exactly the
                            // certificate bytes.
                            uint nCertLen = 10240;
                            byte[] byCert = new byte[nCertLen];
                            StringBuilder strConName = new StringBuilder(256);
                            strConName.Append(oneConName);
                            //导出证书
                            ret = CardApi.ReadCertFromUKey(hDev, strConName, byCert, ref nCertLen);
                            // A certificate that cannot be read or parsed leaves its container out
                            // of the list; the device itself is still recorded.
                            if (ret == 0)
                            {
                                //解析证书
                                try
                                {
                                    byte[] tmpcert = new byte[nCertLen];
                                    Array.Copy(byCert, tmpcert, nCertLen);

                                    X509Certificate2 cert2 = new X509Certificate2(tmpcert);
                                    bool bCertValid = SM2CertOper.VerifyCertValid(cert2, DateTime.Now);

                                    oneInfo.CertDataBase64 = Convert.ToBase64String(cert2.GetRawCertData());
                                    oneInfo.PublicKey = cert2.GetPublicKeyString();
                                    oneInfo.CertSN = cert2.SerialNumber;
                                    oneInfo.Issuer = cert2.Issuer;
                                    oneInfo.Subject = cert2.Subject;
                                    oneInfo.SubjectName = cert2.SubjectName.Name;  //使用者
                                    oneInfo.SignatureAlgorithm = cert2.SignatureAlgorithm.ToString();
                                    oneInfo.IssuerName = cert2.IssuerName.Name;  //颁发者

                                    oneInfo.BeginVaildDate = cert2.NotBefore.ToString("yyyy-MM-dd HH:mm:ss");
                                    oneInfo.EndVaildDate = cert2.NotAfter.ToString("yyyy-MM-dd HH:mm:ss");
                                    if (arrConName.Length > 1 && indexCert < arrConName.Length)
                                    {
                                        if (bCertValid)
                                            UkeyDevItem.ContainerInfos.Add(oneInfo);
                                    }
                                    else
                                        UkeyDevItem.ContainerInfos.Add(oneInfo);
                                }
                                catch (Exception ex)
                                {
                                    MyLog.WritLog("执行UsbKeyIsEnable函数异常:" + ex.Message);
                                }
                            }
                        }
                    }

                    // uiFileSize is reused. The first query only tests whether file 17 exists, and
                    // its size is ignored. The second query, on file 10, sizes the buffer that the
                    // seal data is read into.
                    uint uiFileSize = 0;
                    //获取制章卡标志
                    if (0 == CardApi.GetFileSizeFromUKey(hDev, 17, ref uiFileSize)) //如果有此文件则为制章USBKEY
                    {
                        UkeyDevItem.UKeyType = 1;
                    }
                    //读取印章数据
                    if (0 == CardApi.GetFileSizeFromUKey(hDev, 10, ref uiFileSize))
                    {
                        uint pbDataSize;
                        byte[] inData = new byte[uiFileSize];
                        pbDataSize = uiFileSize;
                        // The file content is parsed as an ASN.1 SESSeal, and only its esealInfo
                        // is kept. A parse error is logged and the device is still listed, just
                        // without sealInfo.
                        if (0 == CardApi.ReadCommonFileFromUKey(hDev, 10, inData, ref pbDataSize))
                        {
                            try
                            {
                                SESSeal Useal = SESSeal.GetInstance(inData);
                                UkeyDevItem.sealInfo = Useal.esealInfo;
                            }
                            catch (Exception ex)
                            {
                                MyLog.WritLog("执行UsbKeyIsEnable函数异常:" + ex.Message);
                            }
                        }
                    }

                    //关闭设备
                    ret = CardApi.DisconnectDevAndRelease(hDev);
                    // The device handle is released before the license read below, which opens the
                    // same key again through Ukey. A failed release breaks out of this driver's
                    // device loop, and the current device is then not added.
                    if (ret != 0)
                    {
                        break;
                    }
                    //取得产品授权信息
                    using (Zalriza.License.Ukey ukey = new Zalriza.License.Ukey(onedev, itemDllName))
                    {
                        // The product license levels are read from the key through Ukey and
                        // attached to the device record; a null info leaves them unset.
                        Zalriza.License.RegisterInformationV2 info = ukey.ReadFromXml();
                        if (null != info)
                        {
                            UkeyDevItem.ProductAuth = info.LevelOfProducts;
                            UkeyDevItem.ProductAuthValid = info.ValidOfProducts;
                        }
                    }
                    uInfolist.Add(UkeyDevItem);
                }
            }
            // An empty result list becomes the no-key message with Code -1, which callers treat
            // the same as a failed scan.
            if (uInfolist.Count > 0)
                strVal = "{\"Code\":" + uInfolist.Count + ", \"Reason\":\"成功\", \"Data\":" + Newtonsoft.Json.JsonConvert.SerializeObject(uInfolist) + "}";
            else strVal = "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";

            return strVal;
        }

        /// <summary>
        /// Looks for the seal-making card: a key for which SESealMakeCardIsExist is true and whose
        /// default certificate can be read. Every driver and device is checked, and the details of
        /// the last match are kept. nCardCount decides the reply: exactly one match succeeds, while
        /// none or several fail.
        /// </summary>
        public static string GetMakeSealUKey()
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"获取失败\"}";
            List<UKeyDriveInfo> uKeys = UKeyDetector.DetectUniqueUKeys(global::Zalriza.License.Ukey.getCompatibleUKeyDriveList());

            // No compatible driver at all is reported as no key inserted, before any device is
            // opened.
            if (uKeys.Count <= 0)
            {
                strVal = ("{\"Code\":-1, \"Reason\":\"USBKey没有插入\"}");
                return strVal;
            }
            int nCardCount = 0;
            string curDevName = "";
            string curDllName = "";
            string curContainerName = "";
            string curCert = "";
            string curSigAlg = "";
            string curSN = "";
            //USBKEY  文件
            foreach (UKeyDriveInfo onekey in uKeys)
            {
                string itemDllName = onekey.dll;
                // Entries with an empty DLL name are skipped, since no driver path can be built
                // from them.
                if (itemDllName == "")
                {
                    continue;
                }

                byte[] byDev = new byte[1024];
                string UKeyDriveDll = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "drivers\\" + onekey.dll);
                if (!File.Exists(UKeyDriveDll))
                {
                    continue;
                }
                
                StringBuilder strDll = new StringBuilder(128);
                strDll.Append(UKeyDriveDll);
                //获取设备数量
                if (CardApi.ListHWByDll(strDll, byDev) != 0)
                {
                    continue;
                }
                // A driver that reports success but leaves the name buffer all zeros has no usable
                // device and is skipped.
                if (Array.TrueForAll<byte>(byDev, (byte b) => 0 == b))
                {
                    continue ;
                }
                //USBKEY名称
                string strDev = Encoding.UTF8.GetString(byDev);
                string[] arrDev = strDev.Trim('\0').Split('\0');


                foreach (string onedev in arrDev)
                {
                    if (onedev == "")
                    {
                        continue;
                    }
                    using (Ukey skf = new Ukey(onedev, itemDllName))
                    {
                        //得到证书数据和签名算法
                        if (skf.SESealMakeCardIsExist())
                        {
                            // ReadCertificate is called without a container name. The reply's
                            // ContainerName is taken from skf.ContainerName after the call.
                            X509Certificate2 Cert = skf.ReadCertificate();
                            if (Cert != null)
                            {
                                curDevName = onedev;
                                curDllName = itemDllName;
                                curContainerName = skf.ContainerName.ToString();

                                curSN = Cert.SerialNumber;
                                curCert = Convert.ToBase64String(Cert.RawData);
                                // SignatureAlgorithm.Value is the OID string, not the friendly
                                // name. Callers compare it the way GMOid.sm2sign_with_sm3 is
                                // compared elsewhere in this class.
                                curSigAlg = Cert.SignatureAlgorithm.Value;
                                nCardCount++;
                            }
                        }
                    }
                }

            }

            // Only a single seal-making card gives success; a second card is refused rather than
            // picking one of them.
            if (nCardCount == 1)
                strVal = "{\"Code\":0, \"Reason\":\"成功\",  \"CertSN\":\"" + curSN + "\",  \"DevName\":\"" + curDevName + "\",  \"CspName\":\"" + curDllName + "\",  \"ContainerName\":\"" + curContainerName + "\",  \"CertRawData\":\"" + curCert + "\",  \"SignatureAlgorithm\":\"" + curSigAlg + "\"}";
            else if (nCardCount == 0)
                strVal = ("{\"Code\":-1, \"Reason\":\"没有制章卡插入\"}");
            else
                strVal = ("{\"Code\":-1, \"Reason\":\"一次只能插入一个制章卡\"}");

            return (strVal);
        }

        #region 制Gm-1/T-0028-2014 章工具
        /// <summary>
        /// 获取电子印章USBKEY硬件信息
        /// </summary>
        /// <returns></returns>
        public static string SESeal_UsbKeyIsEnable()
        {
            // Delegates straight to UsbKeyIsEnable, so its reply, and its Code equal to the device
            // count, are returned as they are.
            return UsbKeyIsEnable();
        }


        /// <summary>
        /// 获取Ukey中的证书
        /// </summary>
        /// <returns></returns>
        public static List<UKeyInfo> GetUKeyCerts()
        {
            // Returns null, not an empty list, when no compatible driver is found. Unlike
            // UsbKeyIsEnable, it does not skip empty device names, keeps every certificate that
            // parses without a validity check, writes dates in the short date format, and reads
            // the seal info from file 11 as XML.
            int ret = 0;
            List<UKeyDriveInfo> uKeys = UKeyDetector.DetectUniqueUKeys(global::Zalriza.License.Ukey.getCompatibleUKeyDriveList());
            if (uKeys.Count <= 0)
            {
                return null;
            }
            //取得设备信息集合
            List<UKeyInfo> uInfolist = new List<UKeyInfo>();

            //遍历加载所有驱动列表
            foreach (UKeyDriveInfo onekey in uKeys)
            {
                string itemDllName = onekey.dll;
                byte[] byDev = new byte[1024];
                // Drivers whose DLL is not in the drivers folder are skipped.
                string UKeyDriveDll = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "drivers\\" + onekey.dll);
                if (!File.Exists(UKeyDriveDll))
                {
                    continue;
                }

                StringBuilder strDll = new StringBuilder(128);
                strDll.Append(UKeyDriveDll);
                //获取设备数量
                if (CardApi.ListHWByDll(strDll, byDev) !=0)
                {
                    continue;
                }

                //如果设备名无效则是无效设备
                if (Array.TrueForAll<byte>(byDev, (byte b) => 0 == b))
                {
                    continue;
                }
                //USBKEY名称
                string strDev = Encoding.UTF8.GetString(byDev);
                // The split is done without skipping empty names, so an empty entry still gets a
                // connection attempt, and a failure there breaks out of this driver's loop.
                string[] arrDev = strDev.Trim('\0').Split('\0');

                foreach (string onedev in arrDev)
                {
                    UKeyInfo UkeyDevItem = new UKeyInfo();
                    UkeyDevItem.UKeyCSP = itemDllName;
                    UkeyDevItem.UKeyDevName = onedev;
                    UkeyDevItem.ContainerInfos = new List<ContainerInfo>();

                    IntPtr hDev = IntPtr.Zero;

                    //连接设备
                    ret = CardApi.ConnectDevByDll(Encoding.UTF8.GetBytes(onedev), strDll, ref hDev);
                    // A failed connection ends the loop for this driver; devices handled before it
                    // stay in the result.
                    if (ret != 0)
                    {
                        //设备连接失败，跳出不处理
                        break;
                    }

                    //获取设备序列号
                    byte[] byDevSerialNumber = new byte[128];
                    ret = CardApi.GetSerialID(hDev, byDevSerialNumber);
                    if (ret == 0)
                    {
                        UkeyDevItem.UKeySN = System.Text.Encoding.UTF8.GetString(byDevSerialNumber).Trim('\0');
                    }

                    //获取所有容器名称
                    byte[] byContainerName = new byte[1024];
                    uint nNameLen = 1024;
                    // Container names come back separated by NUL, in a 1 KB buffer whose capacity
                    // is passed by reference.
                    ret = CardApi.GetKeyContainerName(hDev, byContainerName, ref nNameLen);
                    if (ret == 0)
                    {

                        string strConname = Encoding.UTF8.GetString(byContainerName);
                        string[] arrConName = strConname.Trim('\0').Split('\0');

                        foreach (string oneConName in arrConName)
                        {
                            ContainerInfo oneInfo = new ContainerInfo();
                            oneInfo.ContainerName = oneConName;


                            uint nCertLen = 10240;
                            byte[] byCert = new byte[nCertLen];
                            StringBuilder strConName = new StringBuilder(256);
                            strConName.Append(oneConName);
                            //导出证书
                            ret = CardApi.ReadCertFromUKey(hDev, strConName, byCert, ref nCertLen);
                            if (ret == 0)
                            {
                                //解析证书
                                try
                                {
                                    byte[] tmpcert = new byte[nCertLen];
                                    Array.Copy(byCert, tmpcert, nCertLen);
                                    // The certificate is kept as the exact bytes copied out,
                                    // base64-encoded, rather than re-exported from the parsed
                                    // object.
                                    X509Certificate2 cert2 = new X509Certificate2(tmpcert);
                                    oneInfo.PublicKey = cert2.PublicKey.ToString();
                                    oneInfo.CertDataBase64 = Convert.ToBase64String(tmpcert);

                                    oneInfo.CertSN = cert2.SerialNumber;
                                    oneInfo.Issuer = cert2.Issuer;
                                    oneInfo.Subject = cert2.Subject;
                                    oneInfo.SubjectName = cert2.SubjectName.Name;  //使用者
                                    oneInfo.SignatureAlgorithm = cert2.SignatureAlgorithm.ToString();
                                    oneInfo.IssuerName = cert2.IssuerName.Name;  //颁发者

                                    oneInfo.BeginVaildDate = cert2.NotBefore.ToShortDateString();
                                    oneInfo.EndVaildDate = cert2.NotAfter.ToShortDateString();

                                    UkeyDevItem.ContainerInfos.Add(oneInfo);
                                }
                                catch (Exception ex)
                                {
                                    MyLog.WritLog("执行GetUKeyCerts函数异常:" + ex.Message);
                                }
                            }
                        }
                    }

                    #region 读取印章数据
                    uint uiFileSize = 0;
                    //读取印章信息文件长度
                    CardApi.GetFileSizeFromUKey(hDev, 11, ref uiFileSize);
                    uint pbDataSize;
                    byte[] inData = new byte[uiFileSize];
                    pbDataSize = uiFileSize;
                    if (0 == CardApi.ReadCommonFileFromUKey(hDev, 11, inData, ref pbDataSize))
                    {
                        UkeyDevItem.sealInfo = new SESSealInfo();
                        // The seal info is loaded as UTF-8 XML text into a new SESSealInfo; it is
                        // set only when the read succeeds.
                        UkeyDevItem.sealInfo.LoadByXMLString(Encoding.UTF8.GetString(inData));
                    }
                    #endregion

                    // Closing the device must succeed before the record is added; a failure breaks
                    // out of this driver's loop.
                    ret = CardApi.DisconnectDevAndRelease(hDev);
                    if (ret != 0)
                    {
                        break;
                    }
                    uInfolist.Add(UkeyDevItem);

                }

            }
            // The result can be empty when drivers exist but no device answered.
            return uInfolist;
        }


        /// <summary>
        /// 验证签名印章制章人密码
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string SESeal_VerifyPIN(string devName, string dllName, string password)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            // The key must open before the PIN is tried; otherwise Code -2 is returned.
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }

                // 0 means the PIN is correct. Any other value except -100 is reported as the
                // number of attempts left, and -100 keeps the plain 验证失败.
                int iVerify = skf.VerifyUserPin(password);

                strVal = "{\"Code\":-1, \"Reason\":\"验证失败\"}";
                if (0 == iVerify)
                    strVal = "{\"Code\":0, \"Reason\":\"验证成功\"}";
                else if (-100 != iVerify)
                    strVal = "{\"Code\":-1, \"Reason\":\"PIN码输入错误，剩余次数：" + iVerify + "次\"}";
            }
            return strVal;

        }

        /// <summary>
        /// 修改制章的USBKEY密码
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="oldPassword"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string SESeal_ChangePassword(string devName, string dllName, string oldPassword, string password)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }
                // Same result rules as UKeyChangPassword, but the old and new PINs are passed in.
                // retry starts at 1000, a retry of 0 after failure means the key is locked, and -1
                // keeps the generic 失败.
                uint retry = 1000;
                int ret = skf.ChangeUserPin(oldPassword, password, ref retry);


                if (ret == 0)
                {
                    strVal = "{\"Code\":0, \"Reason\":\"修改密码成功\"}";
                }
                else
                {
                    if (ret != 0 && retry == 0)
                        strVal = "{\"Code\":-1, \"Reason\":\"修改密码失败！该Key已经锁住，请联系我们进行解锁！\"}";
                    else if (ret != -1)
                        strVal = "{\"Code\":-1, \"Reason\":\"修改密码失败！可重试次数：" + retry + "次\"}";
                }
            }
            return strVal;


        }

        /// <summary>
        /// 打包电子印章数据XML
        /// </summary>
        /// <param name="xmlData"></param>
        /// <returns></returns>
        public static string SESeal_EncodeSESealInfoToAsn(string xmlData)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"打包数据到ASN失败\"}";
            // Converts seal-info XML to DER through CardApi with no certificate, passed as null.
            // pbASNDataSize goes in as the 100 KB buffer capacity and is then used as the number
            // of bytes kept.
            byte[] byOut = new byte[102400];
            int pbASNDataSize = 102400;

            byte[] xmlDataBytes = new byte[xmlData.Length];
            xmlDataBytes = Encoding.UTF8.GetBytes(xmlData);

            bool bret = CardApi.SESealParse_SESealInfoDataXmlToASN(xmlDataBytes, null, ref (byOut[0]), ref pbASNDataSize);

            byte[] retbytes = new byte[pbASNDataSize];
            Array.Copy(byOut, retbytes, pbASNDataSize);
            if (bret)
            {
                // The packed DER is returned base64-encoded in Data; a false result from the
                // native call becomes Code -2.
                strVal = "{\"Code\":0, \"Reason\":\"打包电子印章信息成功\", \"Data\":\"" + Convert.ToBase64String(retbytes).Trim('\0') + "\"}";
            }
            else
                strVal = "{\"Code\":-2, \"Reason\":\"打包数据到ASN失败\"}";

            return strVal;

        }

        /// <summary>
        /// 打包电子印章数据XML
        /// </summary>
        /// <param name="authDataBase64"></param>
        /// <param name="xmlData"></param>
        /// <returns></returns>
        public static string SESeal_EncodeSESealInfoByAuth(string authDataBase64,string xmlData)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"打包数据到ASN失败\"}";
            // Same packing as SESeal_EncodeSESealInfoToAsn, but an authorization value goes along
            // with the XML to a different native routine.
            byte[] byOut = new byte[102400];
            int pbASNDataSize = 102400;

            byte[] xmlDataBytes = new byte[xmlData.Length];
            xmlDataBytes = Encoding.UTF8.GetBytes(xmlData);

            byte[] authDataBytes = new byte[authDataBase64.Length];
            // authDataBase64 is passed as the UTF-8 bytes of its base64 text, not decoded, so the
            // native routine receives the text form.
            authDataBytes = Encoding.UTF8.GetBytes(authDataBase64);
            bool bret = CardApi.SESeal_SESealInfoDataXmlToASNByAuth(authDataBytes, xmlDataBytes, ref (byOut[0]), ref pbASNDataSize);

            byte[] retbytes = new byte[pbASNDataSize];
            Array.Copy(byOut, retbytes, pbASNDataSize);
            if (bret)
            {
                strVal = "{\"Code\":0, \"Reason\":\"打包电子印章信息成功\", \"Data\":\"" + Convert.ToBase64String(retbytes).Trim('\0') + "\"}";
            }
            else
                strVal = "{\"Code\":-2, \"Reason\":\"打包数据到ASN失败\"}";

            return strVal;

        }

        /// <summary>
        /// 打包电子印章数据XML
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="conName"></param>
        /// <param name="xmlData"></param>
        /// <returns></returns>
        public static string SESeal_EncodeSESealInfo(string devName, string dllName, string conName, string xmlData)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"打开设备失败\"}";
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }

                // The container's certificate is read first. skf.certData is then passed to the
                // ASN conversion, so the packed seal info takes the key's certificate. Codes: -2
                // means the device failed to open or packing failed, and -3 means the certificate
                // could not be read.
                int ret = skf.ReadCertificateBase64(conName);

                strVal = "{\"Code\":-1, \"Reason\":\"读取证书失败\"}";
                if (0 == ret)
                {
                    byte[] byOut = new byte[102400];
                    int pbASNDataSize = 102400;

                    byte[] xmlDataBytes = new byte[xmlData.Length];
                    xmlDataBytes = Encoding.UTF8.GetBytes(xmlData);

                    // pbASNDataSize is the 100 KB capacity going in and the length of the DER that
                    // is kept afterwards.
                    bool bret = CardApi.SESealParse_SESealInfoDataXmlToASN(xmlDataBytes, skf.certData, ref (byOut[0]), ref pbASNDataSize);

                    byte[] retbytes = new byte[pbASNDataSize];
                    Array.Copy(byOut, retbytes, pbASNDataSize);
                    if (bret)
                    {
                        strVal = "{\"Code\":0, \"Reason\":\"打包电子印章信息成功\", \"Data\":\"" + Convert.ToBase64String(retbytes) + "\"}";
                    }
                    else
                        strVal = "{\"Code\":-2, \"Reason\":\"打包数据到ASN失败\"}";
                }
                else
                    strVal = "{\"Code\":-3, \"Reason\":\"读取证书失败\"}";
            }
            return strVal;

        }

        /// <summary>
        /// 打包未签名的电子印章数据XML
        /// </summary>
        /// <param name="xmlData"></param>
        /// <returns></returns>
        public static string SESeal_EncodeUnSignSESeal(string xmlData)
        {
            String strVal = "{\"Code\":-1, \"Reason\":\"打包未签名数据到ASN失败\"}";
            // The unsigned seal XML is packed into a 64 KB buffer; the returned size trims the
            // copy before base64 encoding.
            byte[] byOut = new byte[65536];
            int pbASNDataSize = 65536;

            byte[] xmlDataBytes = new byte[xmlData.Length];
            xmlDataBytes = Encoding.UTF8.GetBytes(xmlData);
            
            bool bret = CardApi.SESealParse_UnSignSESealXmlToASN(xmlDataBytes, ref (byOut[0]), ref pbASNDataSize);

            byte[] retbytes = new byte[pbASNDataSize];
            Array.Copy(byOut, retbytes, pbASNDataSize);
            if (bret)
            {
                strVal = "{\"Code\":0, \"Reason\":\"打包电子印章信息成功\", \"Data\":\"" + Convert.ToBase64String(retbytes) + "\"}";
            }
            else
                strVal = "{\"Code\":-2, \"Reason\":\"打包数据到ASN失败\"}";

            return strVal;

        }

        /// <summary>
        /// 制作电子印章
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="conName"></param>
        /// <param name="unSignSESealAsnDataBase64">未签名的电子印章ASN数据</param>
        /// <returns></returns>
        public static string SESeal_MakeSESeal(string devName, string dllName, string conName, string unSignSESealAsnDataBase64)
        {
            // Signs the unsigned seal DER on the key, then wraps the signature, signer certificate
            // and an algorithm flag into a signed seal. Failures inside the try, including a null
            // certificate or bad base64, come back as Code -2 with the exception message.
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            try
            {
                using (Ukey skf = new Ukey(devName, dllName))
                {
                    if (!skf.IsOpenDev)
                    {
                        return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                    }
                    //签名数据
                    byte[] signdata = Convert.FromBase64String(unSignSESealAsnDataBase64);

                    //获取证书对象
                    X509Certificate2 Cert = skf.ReadCertificate(conName);
                    //算法,如果是国密证书是1
                    int nHashAlg = 1;
                    // nHashAlg is 1 when the certificate's signature OID equals
                    // GMOid.sm2sign_with_sm3, and 2 otherwise; the flag is passed on to the
                    // packing routine.
                    if (Cert.SignatureAlgorithm.Value == GMOid.sm2sign_with_sm3)
                    {
                        nHashAlg = 1;
                    }
                    else
                        nHashAlg = 2;

                    //签名数据
                    byte[] sbtSign = new byte[200];
                    uint sbtSignLen = 200;

                    // The key signs the unsigned seal bytes directly. 0 means success, and
                    // sbtSignLen, starting at the 200-byte capacity, becomes the signature length
                    // copied out.
                    int iRet = skf.SM2Signature(conName, signdata, signdata.Length, sbtSign, ref sbtSignLen);
                    if (0 != iRet)
                        return ("{\"Code\":-2, \"Reason\":\"签名失败\"}");
                    byte[] signatureData = new byte[sbtSignLen];
                    Array.Copy(sbtSign, signatureData, sbtSignLen);

                    //打包签名数据
                    byte[] signedData = new byte[65536]; // 给当作ASN数据的内存开更大
                    int signedSize = 65536;
                    // The signer certificate is read from the static Ukey._curX509Certificate2
                    // right after the calls on skf. If it is null, the method returns its default
                    // 失败 reply.
                    byte[] signCert = Ukey._curX509Certificate2.RawData;
                    if (null != signCert)
                    {
                        // signedSize goes in as the 65536-byte capacity and is then used as the
                        // length of the signed seal.
                        bool bRet = CardApi.SESealParse_SignSESealToASN(signdata, signdata.Length, signCert, signCert.Length, nHashAlg, signatureData, (int)sbtSignLen, ref signedData[0], ref signedSize);
                        byte[] signedSESealASNInfo = new byte[signedSize];
                        Array.Copy(signedData, signedSESealASNInfo, signedSize);

                        // Parsing the packed result back into SESSeal and reading its certificate
                        // throws on malformed output. That exception is reported through the catch
                        // before bRet is looked at.
                        SESSeal obj = SESSeal.GetInstance(signedSESealASNInfo);
                        X509Certificate2 X509Cert = new X509Certificate2(Convert.FromBase64String(obj.signInfo.Cert));
                        string base64Signdata = Convert.ToBase64String(signedSESealASNInfo).Trim('\0');
                        // Only after the result parses does bRet pick between success and
                        // 打包ASN数据错误.
                        if (bRet)
                        {
                            return ("{\"Code\":0, \"Reason\":\"制作电子印章成功\", \"Data\":\"" + base64Signdata + "\"}");
                        }
                        else
                            return ("{\"Code\":-2, \"Reason\":\"打包ASN数据错误\"}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                strVal = ("{\"Code\":-2, \"Reason\":\"" + ex.Message + "\"}");
                MyLog.WritLog("执行SESeal_MakeSESeal函数异常:" + ex.Message);
            }
            return strVal;
        }

        /// <summary>
        /// 授权制章 制作电子签章
        /// </summary>
        /// <param name="authDataBase64"></param>
        /// <param name="SESealInfoAsnDataBase64"></param>
        /// <returns></returns>
        public static string SESeal_MakeSESealByAuth(string authDataBase64, string SESealInfoAsnDataBase64)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";

            // Both inputs are passed as the UTF-8 bytes of their base64 text, not decoded.
            byte[] authDataBytes = new byte[authDataBase64.Length];
            authDataBytes = Encoding.UTF8.GetBytes(authDataBase64);

            byte[] SESealInfoAsnDataBytes = new byte[SESealInfoAsnDataBase64.Length];
            SESealInfoAsnDataBytes = Encoding.UTF8.GetBytes(SESealInfoAsnDataBase64);
            //打包签名数据
            byte[] asnData = new byte[102400]; // 给当作ASN数据的内存开更大

            // The native call writes text into a 100 KB buffer and returns no length. Success is
            // the value 1 here, unlike the 0 most key calls use. The reply is that text with
            // trailing NULs trimmed, placed in Data as it is.
            int iRet = CardApi.SESeal_MakeByAuth(authDataBytes, SESealInfoAsnDataBytes, ref asnData[0]);
            if (1 == iRet)
            {
                strVal = ("{\"Code\":0, \"Reason\":\"制作电子印章成功\", \"Data\":\"" + Encoding.UTF8.GetString(asnData).Trim('\0') + "\"}");
                
            }
            else
                strVal = ("{\"Code\":-2, \"Reason\":\"打包ASN数据错误\"}");
            return strVal;
        }



        /// <summary>
        /// 软证书制作电子印章
        /// </summary>
        /// <param name="certInfo"></param>
        /// <param name="unSignSESealAsnDataBase64">未签名的电子印章ASN数据</param>
        /// <returns></returns>
        public static string SESeal_MakeSESealBySoftCert(StaticCertInfo certInfo, string unSignSESealAsnDataBase64)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            try
            {
                // Same steps as SESeal_MakeSESeal, but with a SoftCert built from StaticCertInfo
                // instead of a USB key. Its certificate comes from skf.ReadCertificate rather than
                // from the static Ukey field.
                using (SoftCert skf = new SoftCert(certInfo))
                {
                    if (!skf.IsOpen)
                    {
                        return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                    }
                    //签名数据
                    byte[] signdata = Convert.FromBase64String(unSignSESealAsnDataBase64);
                    X509Certificate2 Cert = skf.ReadCertificate();
                    
                    //算法,如果是国密证书是1
                    int nHashAlg = 1;
                    // The algorithm flag follows the same OID rule: 1 for GMOid.sm2sign_with_sm3
                    // and 2 for anything else.
                    if (Cert.SignatureAlgorithm.Value == GMOid.sm2sign_with_sm3)
                    {
                        nHashAlg = 1;
                    }
                    else
                        nHashAlg = 2;

                    //签名数据
                    byte[] sbtSign = new byte[200];
                    uint sbtSignLen = 200;

                    // SoftCert.SM2Signature reports success as 1, unlike Ukey.SM2Signature, which
                    // uses 0. Any other value returns 签名失败.
                    int iRet = skf.SM2Signature(signdata, signdata.Length, sbtSign, ref sbtSignLen);
                    if(1!=iRet)
                        return ("{\"Code\":-2, \"Reason\":\"签名失败\"}");
                    byte[] signatureData = new byte[sbtSignLen];
                    Array.Copy(sbtSign, signatureData, sbtSignLen);

                    //打包签名数据
                    byte[] signedData = new byte[65536]; // 给当作ASN数据的内存开更大
                    int signedSize = 65536;
                    byte[] signCert = Cert.RawData;
                    if (null != signCert)
                    {
                        bool bRet = CardApi.SESealParse_SignSESealToASN(signdata, signdata.Length, signCert, signCert.Length, nHashAlg, signatureData, (int)sbtSignLen, ref signedData[0], ref signedSize);
                        byte[] signedSESealASNInfo = new byte[signedSize];
                        Array.Copy(signedData, signedSESealASNInfo, signedSize);

                        // The packed seal is parsed back so that malformed output throws into the
                        // catch before bRet is checked.
                        SESSeal obj = SESSeal.GetInstance(signedSESealASNInfo);
                        string base64Signdata = Convert.ToBase64String(signedSESealASNInfo).Trim('\0');
                        if (bRet)
                        {
                            return ("{\"Code\":0, \"Reason\":\"制作电子印章成功\", \"Data\":\"" + base64Signdata + "\"}");
                        }
                        else
                            return ("{\"Code\":-2, \"Reason\":\"打包ASN数据错误\"}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                strVal = ("{\"Code\":-2, \"Reason\":\"" + ex.Message + "\"}");
                MyLog.WritLog("执行SESeal_MakeSESeal函数异常:" + ex.Message);
            }
            return strVal;
        }

        /// <summary>
        /// 下载电子印章
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="conName"></param>
        /// <param name="SESealInfoXML">电子印章XML数据</param>
        /// <param name="SESealAsnDataBase64">电子印章ASN数据</param>
        /// <returns></returns>
        public static string SESeal_DownloadSealInfoAndSESeal(string devName, string dllName, string conName,
            string SESealInfoXML, string SESealAsnDataBase64)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            // The key must open before anything is written; otherwise Code -2 is returned.
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }
                try
                {
                    //签名数据
                    byte[] bySESealData = Convert.FromBase64String(SESealAsnDataBase64);
                    
                    // SESealInfoXML is expected base64-encoded here and is decoded, while
                    // SESeal_DownloadSealInfo takes plain XML text.
                    byte[] byXmlData = Convert.FromBase64String(SESealInfoXML);
                    
                    //下载印章XML数据
                    int ret = skf.WriteFileSealInfo(byXmlData);

                    // The seal info is written first and must then exist as file 0x0b (11), named
                    // SealInfo.xml, before the seal DER is written. A failure after the first
                    // write leaves the info on the key.
                    if (ret == 0 && skf.IsFileExist(0x0b, "SealInfo.xml"))
                    {
                        //下载印章asn数据
                        ret = skf.WriteFileSESeal(bySESealData);
                        if (ret == 0)
                        {
                            strVal = ("{\"Code\":0, \"Reason\":\"下载电子印章成功\"}");
                        }
                        else
                            strVal = ("{\"Code\":-2, \"Reason\":\"下载电子印章失败\"}");
                    }
                    else
                        strVal = ("{\"Code\":-2, \"Reason\":\"下载电子印章信息失败\"}");
                }
                catch (System.Exception ex)
                {
                    // Bad base64 and write exceptions end up here with Code -2 and a flattened
                    // message.
                    strVal = ("{\"Code\":-2, \"Reason\":\"" + ex.Message.Replace("\r\n", " ") + "\"}");
                    MyLog.WritLog("执行SESeal_DownloadSealInfoAndSESeal函数异常:" + ex.Message);
                }
            }
            return strVal;
        }

        /// <summary>
        /// 下载电子印章和产品授权
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="conName"></param>
        /// <param name="SESealInfoXML">电子印章XML数据</param>
        /// <param name="SESealAsnDataBase64">电子印章ASN数据</param>
        /// <param name="strXmlRegInfo">产品授权XML数据</param>
        /// <returns></returns>
        public static string SESeal_DownloadSealInfoAndSESealAndAuth(string devName, string dllName, string conName,
            string SESealInfoXML, string SESealAsnDataBase64,string strXmlRegInfo)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }
                try
                {
                    //签名数据
                    byte[] bySESealData = Convert.FromBase64String(SESealAsnDataBase64);

                    // As in SESeal_DownloadSealInfoAndSESeal, the seal info arrives base64-encoded
                    // and the seal DER is base64 too.
                    byte[] byXmlData = Convert.FromBase64String(SESealInfoXML);

                    //下载印章XML数据
                    int ret = skf.WriteFileSealInfo(byXmlData);

                    if (ret == 0 && skf.IsFileExist(0x0b, "SealInfo.xml"))
                    {
                        //下载印章asn数据
                        ret = skf.WriteFileSESeal(bySESealData);
                        if (ret == 0)
                        {
                            //产品授权写入USBKEY
                            skf.WriteRegisterInformationXml(strXmlRegInfo);
                            // After both seal writes succeed, the registration XML is written and
                            // GenerateRegXmlSecret is called with the same XML. Their return
                            // values are not checked, so only an exception turns the reply into a
                            // failure.
                            skf.GenerateRegXmlSecret(strXmlRegInfo);

                            strVal = ("{\"Code\":0, \"Reason\":\"下载电子印章成功\"}");
                        }
                        else
                            strVal = ("{\"Code\":-2, \"Reason\":\"下载电子印章失败\"}");
                    }
                    else
                        strVal = ("{\"Code\":-2, \"Reason\":\"下载电子印章信息失败\"}");
                }
                catch (System.Exception ex)
                {
                    strVal = ("{\"Code\":-2, \"Reason\":\"" + ex.Message.Replace("\r\n", " ") + "\"}");
                    MyLog.WritLog("执行SESeal_DownloadSealInfoAndSESeal函数异常:" + ex.Message);
                }
            }
            return strVal;
        }

        /// <summary>
        /// 下载电子印章信息
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="SESealInfoXML">电子印章XML数据</param>
        /// <returns></returns>
        public static string SESeal_DownloadSealInfo(string devName, string dllName, string SESealInfoXML)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }

                // The seal info is taken as plain text and written as its UTF-8 bytes, with no
                // decoding.
                byte[] byXmlData = Encoding.UTF8.GetBytes(SESealInfoXML);

                //下载印章XML数据
                int ret = skf.WriteFileSealInfo(byXmlData);
                // There is no try block here, so an exception from the write goes to the caller
                // after the key is disposed.
                if (ret == 0)
                {
                    strVal = ("{\"Code\":0, \"Reason\":\"写入印章信息成功\"}");
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"写入印章信息失败\"}");
            }
            return strVal;
        }

        /// <summary>
        /// 下载电子印章ASN
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="SesealASNBase64">电子印章ASN数据</param>
        /// <returns></returns>
        public static string SESeal_DownloadSESealASN(string devName, string dllName, string SesealASNBase64)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }

                //签名数据
                byte[] bySESealData = Convert.FromBase64String(SesealASNBase64);

                //下载印章asn数据
                int ret = skf.WriteFileSESeal(bySESealData);
                if (ret == 0)
                {
                    strVal = ("{\"Code\":0, \"Reason\":\"下载电子印章成功\"}");
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"下载电子印章失败\"}");
            }
            return strVal;
        }
        /// <summary>
        /// 获取USBKEY中的印章数据
        /// </summary>
        /// <returns></returns>
        public static string SESeal_GetUsbKeySESealJson(string devName, string dllName)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }
                byte[] byBuff = new byte[102400];
                // nLen is the 100 KB capacity going in and the length kept afterwards. The copy
                // runs before retVal is checked.
                int nLen = 102400;
                int retVal = skf.ReadFileSESeal(byBuff, ref nLen);
                byte[] byASNData = new byte[nLen];
                Array.Copy(byBuff, byASNData, nLen);
                if (retVal == 0)//成功
                {

                    byte[] tmpRetData = new byte[61440];
                    // The DER is turned into XML in a fixed 60 KB buffer of 61440 bytes, with no
                    // length returned. Trailing NULs are trimmed before parsing.
                    bool bret = CardApi.SESealParse_SESealDataASNToXml(byASNData, byASNData.Length, ref tmpRetData[0]);
                    if (bret)
                    {
                        try
                        {
                            XmlDocument doc = new XmlDocument();
                            //外面嵌套一个root是因为电子印章的根节点esealInfo和signInfo同级,解析不了
                            doc.LoadXml("<root>" + System.Text.Encoding.UTF8.GetString(tmpRetData).Trim('\0') + "</root>");
                            // The seal XML, wrapped in root, becomes a JSON object that is placed
                            // unquoted in Data.
                            string sealJson = Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc);
                            strVal = "{\"Code\":0, \"Reason\":\"从key中读取读取电子印章XML成功\", \"Data\":" + sealJson + "}";

                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("SESealOper类中,函数SESeal_GetUsbKeySESealJson异常:" + ex.Message);
                            strVal = "{\"Code\":-2, \"Reason\":\"解析xml数据失败\"}";
                        }
                    }
                    else
                        strVal = ("{\"Code\":-2, \"Reason\":\"解析Asn数据失败\"}");
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"读取电子印章失败\"}");
            }
            return (strVal);

        }

        /// <summary>
        /// 获取USBKEY中的印章数据
        /// </summary>
        /// <returns></returns>
        public static string SESeal_GetUsbKeySESealXML(string devName, string dllName)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";

            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }
                byte[] byBuff = new byte[102400];
                int nLen = 102400;
                int retVal = skf.ReadFileSESeal(byBuff, ref nLen);
                byte[] byASNData = new byte[nLen];
                Array.Copy(byBuff, byASNData, nLen);
                if (retVal == 0)//成功
                {

                    byte[] tmpRetData = new byte[61440];
                    bool bret = CardApi.SESealParse_SESealDataASNToXml(byASNData, byASNData.Length, ref tmpRetData[0]);

                    if (bret)
                    {
                        // JsonConvert.ToString quotes and escapes the XML, so it goes into Data as
                        // a JSON string rather than an object.
                        strVal = "{\"Code\":0, \"Reason\":\"从key中读取读取电子印章XML成功\", \"Data\":" + Newtonsoft.Json.JsonConvert.ToString(System.Text.Encoding.UTF8.GetString(tmpRetData).Trim('\0')) + "}";
                    }
                    else
                        strVal = ("{\"Code\":-2, \"Reason\":\"解析Asn数据失败\"}");
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"读取电子印章失败\"}");
            }
            return (strVal);

        }

        /// <summary>
        /// 获取USBKEY中的印章数据
        /// </summary>
        /// <returns></returns>
        public static string SESeal_GetUsbKeySESealASN(string devName, string dllName)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";

            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }
                byte[] byBuff = new byte[102400];
                int nLen = 102400;
                int retVal = skf.ReadFileSESeal(byBuff, ref nLen);
                byte[] byASNData = new byte[nLen];
                Array.Copy(byBuff, byASNData, nLen);
                if (retVal == 0)//成功
                {
                    // The raw seal DER is returned base64-encoded, without parsing, so any seal
                    // bytes the key gives back pass through.
                    strVal = "{\"Code\":0, \"Reason\":\"从key中读取电子印章成功\", \"Data\":\"" + Convert.ToBase64String(byASNData).Trim('\0') + "\"}";

                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"读取电子印章失败\"}");
            }
            return (strVal);

        }

        /// <summary>
        /// 获取USBKEY中的印章信息
        /// </summary>
        /// <returns></returns>
        public static string SESeal_GetUsbKeySealInfo(string devName, string dllName)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";

            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }
                byte[] byInfoData = new byte[102400];
                // The seal info file is read into a 100 KB buffer, and the whole buffer is
                // decoded. Zero padding after the text therefore becomes NUL characters inside the
                // Data string.
                int retVal = skf.ReadFileSealInfo(byInfoData);
                if (retVal == 0)//成功
                {
                    strVal = "{\"Code\":0, \"Reason\":\"从key中读取读取电子印章XML成功\", \"Data\":\"" + System.Text.Encoding.UTF8.GetString(byInfoData) + "\"}";
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"读取电子印章失败\"}");
            }
            return (strVal);

        }


        /// <summary>
        /// 解析电子印章数据XML数据
        /// </summary>
        /// <returns></returns>
        public static string SESeal_DecodeSESeal(string asnDataBase64)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            try
            {
                // The caller supplies the seal DER as base64. Decoding and native parsing errors
                // become Code -2.
                byte[] asnData = Convert.FromBase64String(asnDataBase64);

                byte[] tmpRetData = new byte[61440];
                bool bret = CardApi.SESealParse_SESealDataASNToXml(asnData, asnData.Length, ref tmpRetData[0]);
                if (bret)
                {
                    // The XML text from the native parser is JSON-escaped with
                    // JsonConvert.ToString before it goes into Data.
                    strVal = "{\"Code\":0, \"Reason\":\"成功\", \"Data\":" + Newtonsoft.Json.JsonConvert.ToString(System.Text.Encoding.UTF8.GetString(tmpRetData).Trim('\0')) + "}";
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"解析Asn数据失败\"}");
            }
            catch (System.Exception ex)
            {
                strVal = ("{\"Code\":-2, \"Reason\":\"" + ex.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行SESeal_DecodeSESeal函数异常:" + ex.Message);
            }
            return strVal;
        }

        /// <summary>
        /// 验证电子印章ASN数据
        /// </summary>
        /// <returns></returns>
        public static string SESeal_VerifySESeal(string asnDataBase64)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            try
            {
                // Order: the native signature check of the seal DER, then parsing, then the maker
                // certificate's issuer root, its validity at the seal's CreateDate and the CRL,
                // and last the seal's ValidStart to ValidEnd window against now. Code -2 marks a
                // signature failure or exception, and -3 marks a content check failure.
                byte[] asnData = Convert.FromBase64String(asnDataBase64);
                //验证签名
                int bret = CardApi.SESealParse_VerifySESealASNData(asnData, asnData.Length);
                if (0 == bret)
                {
                    //取制章人证书
                    SESSeal seal = SESSeal.GetInstance(asnData);
                    // The maker certificate and the property block must both be present before any
                    // certificate check runs; otherwise the reply is 制章人证书信息错误.
                    if (null != seal && null != seal.signInfo && "" != seal.signInfo.Cert
                        && null != seal.esealInfo && null != seal.esealInfo.property)
                    {
                        try
                        {
                            //验证制章人证书的信任链是否正确
                            X509Certificate2 tmpCert = new X509Certificate2(Convert.FromBase64String(seal.signInfo.Cert));
                            string ErrVerifyInfo = "";
                            if (VerifyCertRoot(tmpCert, ref ErrVerifyInfo) == false)
                            {
                                return "{\"Code\":-3, \"Reason\":\"验证制章人证书的信任链根证书失败. " + ErrVerifyInfo + "\"}";
                            }
                            //验证证书有效期
                            if (false == SM2CertOper.VerifyCertValid(tmpCert, seal.esealInfo.property.CreateDate))
                            {
                                return "{\"Code\":-3, \"Reason\":\"制章人证书超期制作电子印章\"}";
                            }
                            //验证证书吊销
                            DateTime? revokeTime = null;
                            // A revoked certificate does not always reject the seal: only a
                            // revocation dated before CreateDate does. For example, if a seal is
                            // created on day 5 and the revocation is dated day 10, the check
                            // passes. A seal created on day 12 fails.
                            int certState = VerifyCertCRLIsRevoked(tmpCert, SM2CertOper.GetCACrlFile(tmpCert), ref revokeTime);
                            if (certState == -1)   //被吊销
                            {
                                //判断证书被吊销之后就是无效印章
                                if (revokeTime != null)
                                {
                                    if ((DateTime)revokeTime < seal.esealInfo.property.CreateDate)
                                        return "{\"Code\":-3, \"Reason\":\"制章人证书被吊销之后制作的电子印章无效\"}";
                                }
                                else
                                    return "{\"Code\":-3, \"Reason\":\"吊销时间获取失败\"}";
                            }
                            else if (certState != 0)  //没有验证吊销列表，超期等失败
                            {
                                return "{\"Code\":-3, \"Reason\":\"验证吊销列表失败!\"}";
                            }
                        }
                        catch (Exception ex)
                        {
                            // A certificate that cannot be parsed, or any other exception in these
                            // checks, becomes the -3 parsing error rather than the outer -2.
                            MyLog.WritLog("执行SESeal_VerifySESeal函数异常:" + ex.Message + "\r\n");
                            return "{\"Code\":-3, \"Reason\":\"解析制章人证书信息错误\"}";
                        }
                    }
                    else
                    {
                        return "{\"Code\":-3, \"Reason\":\"制章人证书信息错误\"}";
                    }
                    //验证电子印章的使用时间
                    if (null != seal && null != seal.esealInfo && null != seal.esealInfo.property
                        && null != seal.esealInfo.property.CertList && seal.esealInfo.property.CertList.Count>0)
                    {
                        // Reached only when CertList has entries. A missing or empty list is
                        // 电子印章格式错误 even if the dates would pass.
                        if (false == SM2CertOper.VerifyDatetimeValid(seal.esealInfo.property.ValidStart, seal.esealInfo.property.ValidEnd, System.DateTime.Now))
                        {
                            return "{\"Code\":-3, \"Reason\":\"电子印章不在有效期之内\"}";
                        }
                    }
                    else
                    {
                        return "{\"Code\":-3, \"Reason\":\"电子印章格式错误\"}";
                    }
                    strVal = "{\"Code\":0, \"Reason\":\"验证通过\"}";
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"验证失败\"}");
            }
            catch (System.Exception ex)
            {
                strVal = ("{\"Code\":-2, \"Reason\":\"" + ex.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行SESeal_VerifySESeal函数异常:" + ex.Message);
            }
            return strVal;

        }

        /// <summary>
        /// 验证电子印章ASN数据 通过key
        /// </summary>
        /// <returns></returns>
        public static string SESeal_VerifySESeal_byKey(string devName, string dllName,string conatinerName)
        {

            // Reads the seal DER from the key into a 64 KB buffer and closes the key. It then runs
            // the same checks as SESeal_VerifySESeal on that DER. Start time, end time and elapsed
            // milliseconds are logged, but the early returns inside the try skip the closing log
            // lines.
            MyLog.WritLog("执行SESeal_VerifySESeal: 开始，当前时间--" + string.Format("{0:yyyyMMddHHmmssffff}", DateTime.Now));
            //录制开始时间.
            Stopwatch  st = new Stopwatch();
            st.Start(); //开始计时
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            try
            {
                string pbase64Data = "";

                using (Ukey skf = new Ukey(devName, dllName))
                {
                    if (!skf.IsOpenDev)
                    {
                        MyLog.WritLog("执行SESealSign_Signature:打开设备失败");
                        return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                    }
                    byte[] byBuff = new byte[65536];
                    int nLen = 65536;
                    // nLen is the 64 KB capacity going in and the length of the seal DER
                    // afterwards; a non-zero result means the key holds no seal.
                    int retVal = skf.ReadFileSESeal( byBuff,ref nLen);
                    if (retVal != 0)
                    {
                        MyLog.WritLog("执行SESealSign_Signature:Ukey电子印章不存在");
                        return ("{\"Code\":-2, \"Reason\":\"Ukey电子印章不存在\"}");
                    }
                    byte[] byASNData = new byte[nLen];
                    Array.Copy(byBuff, byASNData, nLen);
                    pbase64Data = System.Convert.ToBase64String(byASNData);
                }

                byte[] asnData = Convert.FromBase64String(pbase64Data);
                // The rest of the method repeats SESeal_VerifySESeal's sequence on the bytes read
                // from the key, with the same codes and the same rule for revocation dates.
                int bret = CardApi.SESealParse_VerifySESealASNData(asnData, asnData.Length);
                if (0 == bret)
                {
                    //取制章人证书
                    SESSeal seal = SESSeal.GetInstance(asnData);
                    if (null != seal && null != seal.signInfo && "" != seal.signInfo.Cert
                        && null != seal.esealInfo && null != seal.esealInfo.property)
                    {
                        try
                        {

                            //验证制章人证书的信任链是否正确
                            X509Certificate2 tmpCert = new X509Certificate2(Convert.FromBase64String(seal.signInfo.Cert));
                            string ErrVerifyInfo = "";
                            if (VerifyCertRoot(tmpCert, ref ErrVerifyInfo) == false)
                            {
                                return "{\"Code\":-3, \"Reason\":\"验证制章人证书的信任链根证书失败. " + ErrVerifyInfo + "\"}";
                            }
                            //验证证书有效期
                            if (false == SM2CertOper.VerifyCertValid(tmpCert, seal.esealInfo.property.CreateDate))
                            {
                                return "{\"Code\":-3, \"Reason\":\"制章人证书超期制作电子印章\"}";
                            }
                            //验证证书吊销
                            DateTime? revokeTime = null;
                            int certState = VerifyCertCRLIsRevoked(tmpCert, SM2CertOper.GetCACrlFile(tmpCert), ref revokeTime);
                            if (certState == -1)   //被吊销
                            {
                                //判断证书被吊销之后就是无效印章
                                if (revokeTime != null)
                                {
                                    // A seal made before the revocation date stays valid, and one
                                    // made after it is rejected.
                                    if ((DateTime)revokeTime < seal.esealInfo.property.CreateDate)
                                        return "{\"Code\":-3, \"Reason\":\"制章人证书被吊销之后制作的电子印章无效\"}";
                                }
                                else
                                    return "{\"Code\":-3, \"Reason\":\"吊销时间获取失败\"}";
                            }
                            else if (certState != 0)  //没有验证吊销列表，超期等失败
                            {
                                return "{\"Code\":-3, \"Reason\":\"验证吊销列表失败!\"}";
                            }
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("执行SESeal_VerifySESeal函数异常:" + ex.Message + "\r\n");
                            return "{\"Code\":-3, \"Reason\":\"解析制章人证书信息错误\"}";
                        }
                    }
                    else
                    {
                        return "{\"Code\":-3, \"Reason\":\"制章人证书信息错误\"}";
                    }
                    //验证电子印章的使用时间
                    if (null != seal && null != seal.esealInfo && null != seal.esealInfo.property
                        && null != seal.esealInfo.property.CertList && seal.esealInfo.property.CertList.Count > 0)
                    {
                        if (false == SM2CertOper.VerifyDatetimeValid(seal.esealInfo.property.ValidStart, seal.esealInfo.property.ValidEnd, System.DateTime.Now))
                        {
                            return "{\"Code\":-3, \"Reason\":\"电子印章不在有效期之内\"}";
                        }
                    }
                    else
                    {
                        return "{\"Code\":-3, \"Reason\":\"电子印章格式错误\"}";
                    }
                    strVal = "{\"Code\":0, \"Reason\":\"验证通过\"}";
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"验证失败\"}");
            }
            catch (System.Exception ex)
            {
                strVal = ("{\"Code\":-2, \"Reason\":\"" + ex.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行SESeal_VerifySESeal函数异常:" + ex.Message);
            }
            // Timing is logged only on paths that reach the end; every return inside the try
            // leaves without it.
            st.Stop();//停止计时.
            TimeSpan ts = st.Elapsed;//得到当前已执行的毫秒数.

            MyLog.WritLog("执行SESeal_VerifySESeal: 结束，间隔毫秒数--" + ts.TotalMilliseconds);
            MyLog.WritLog("执行SESeal_VerifySESeal: 结束，当前毫秒数--" + string.Format("{0:yyyyMMddHHmmssffff}", DateTime.Now));

            return strVal;
        }

        /// <summary>
        /// 读取USBKEY中电子印章的XML数据
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <returns></returns>
        public static string SESeal_ReadUsbKeySESealXML(string devName, string dllName)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";

            using (Ukey skf = new Ukey(devName, dllName))
            {
                if (!skf.IsOpenDev)
                {
                    return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                }

                // Same steps as SESeal_GetUsbKeySESealXML: the DER is read into 100 KB, turned
                // into XML in 60 KB, and returned as an escaped JSON string.
                byte[] byBuff = new byte[102400];
                int nLen = 102400;
                int retVal = skf.ReadFileSESeal(byBuff, ref nLen);
                byte[] byASNData = new byte[nLen];
                Array.Copy(byBuff, byASNData, nLen);
                if (retVal == 0)//成功
                {

                    byte[] tmpRetData = new byte[61440];
                    bool bret = CardApi.SESealParse_SESealDataASNToXml(byASNData, byASNData.Length, ref tmpRetData[0]);

                    if (bret)
                    {
                        strVal = "{\"Code\":0, \"Reason\":\"从key中读取读取电子印章XML成功\", \"Data\":" + Newtonsoft.Json.JsonConvert.ToString(System.Text.Encoding.UTF8.GetString(tmpRetData).Trim('\0')) + "}";
                    }
                    else
                        strVal = ("{\"Code\":-2, \"Reason\":\"解析Asn数据失败\"}");
                }
                else
                    strVal = ("{\"Code\":-2, \"Reason\":\"读取电子印章失败\"}");
            }
            return (strVal);

        }

        /// <summary>
        /// 电子印章签名
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="dllName"></param>
        /// <param name="conatinerName"></param>
        /// <param name="data"></param>
        /// <param name="dataLen"></param>
        /// <returns></returns>
        public static string SESealSign_Signature(string devName, string dllName, string conatinerName, byte[] data, int dataLen)
        {
            // Signs data with the key's seal. It reads the signer certificate and the stored seal,
            // rechecks the seal's maker certificate, hashes the data, packs a to-be-signed
            // structure, has the key sign it and packs the final signature. Each step that fails
            // returns its own message, and the outer catch reports -1. Start, end and elapsed time
            // are logged.
            MyLog.WritLog("执行SESealSign_Signature: 开始，当前时间--" + string.Format("{0:yyyyMMddHHmmssffff}", DateTime.Now));
            //录制开始时间.
            Stopwatch st = new Stopwatch();
            st.Start(); //开始计时
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            try
            {
                using (Ukey skf = new Ukey(devName, dllName))
                {

                    if (!skf.IsOpenDev)
                    {
                        MyLog.WritLog("执行SESealSign_Signature:打开设备失败");
                        return ("{\"Code\":-2, \"Reason\":\"打开设备失败\"}");
                    }
                    //获取证书对象
                    X509Certificate2 iX509Cert = skf.ReadCertificate(conatinerName);
                    
                    // The signer certificate comes from the named container. It decides the hash
                    // algorithm and is embedded in the packed signature.
                    if (iX509Cert == null)
                    {
                        MyLog.WritLog("执行SESealSign_Signature:UKey没有证书");
                        return ("{\"Code\":-2, \"Reason\":\"UKey没有证书\"}");
                    }
                    string errorinfo = "";
                   

                    byte[] byBuff = new byte[65536];
                    int nLen = 65536;
                    // The seal DER is read into 64 KB, and nLen becomes its length. Both byASNData
                    // and nLen are later passed into the to-be-signed structure.
                    int retVal = skf.ReadFileSESeal( byBuff,ref nLen);
                    if (retVal != 0)
                    {
                        MyLog.WritLog("执行SESealSign_Signature:Ukey电子印章不存在");
                        return ("{\"Code\":-2, \"Reason\":\"Ukey电子印章不存在\"}");
                    }
                    byte[] byASNData = new byte[nLen];
                    Array.Copy(byBuff, byASNData, nLen);

                    //取制章人证书
                    SESSeal seal = SESSeal.GetInstance(byASNData);
                    // The seal must carry a maker certificate and a property block before the
                    // certificate checks below run.
                    if (null != seal && null != seal.signInfo && "" != seal.signInfo.Cert && null != seal.esealInfo && null != seal.esealInfo.property)
                    {
                        try
                        {
                            //验证制章人证书的信任链是否正确
                            X509Certificate2 tmpCert = new X509Certificate2(Convert.FromBase64String(seal.signInfo.Cert));

                            // Issuer root first, then the maker certificate's validity at the
                            // seal's CreateDate, then the CRL. These are the same rules as
                            // SESeal_VerifySESeal, so an invalid seal cannot be used to sign.
                            if (VerifyCertRoot(tmpCert, ref errorinfo) == false)
                            {
                                MyLog.WritLog("执行SESealSign_Signature:验证制章人证书的信任链根证书失败," + errorinfo);
                                return "{\"Code\":-3, \"Reason\":\"验证制章人证书的信任链根证书失败. " + errorinfo + "\"}";
                            }
                            //验证证书有效期
                            if (SM2CertOper.VerifyCertValid(tmpCert, seal.esealInfo.property.CreateDate))
                            {
                                //验证证书吊销
                                DateTime? revokeTime = null;
                                // As in seal verification, revocation rejects the seal only when
                                // the revocation date is earlier than CreateDate; a missing date
                                // rejects it outright.
                                int certState = VerifyCertCRLIsRevoked(tmpCert, SM2CertOper.GetCACrlFile(tmpCert), ref revokeTime);
                                if (certState == -1)   //被吊销
                                {
                                    if (revokeTime != null)
                                    {
                                        //判断证书被吊销之后就无效印章
                                        if ((DateTime)revokeTime < seal.esealInfo.property.CreateDate)
                                        {
                                            MyLog.WritLog("执行SESealSign_Signature:制章人证书被吊销之后制作的电子印章无效");
                                            return "{\"Code\":-3, \"Reason\":\"制章人证书被吊销之后制作的电子印章无效\"}";
                                        }
                                    }
                                    else
                                    {
                                        MyLog.WritLog("执行SESealSign_Signature:吊销时间获取失败");
                                        return "{\"Code\":-3, \"Reason\":\"吊销时间获取失败\"}";
                                    }
                                }
                                else if (certState != 0)
                                {
                                    MyLog.WritLog("执行SESealSign_Signature:验证吊销列表失败");
                                    return "{\"Code\":-3, \"Reason\":\"验证吊销列表失败!\"}";
                                }
                            }
                            else
                            {
                                MyLog.WritLog("执行SESealSign_Signature:制章人证书超期制作电子印章");
                                return "{\"Code\":-3, \"Reason\":\"制章人证书超期制作电子印章\"}";
                            }
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("执行SESealSign_Signature:函数异常:解析制章人证书信息错误," +  ex.Message + "\r\n");
                            return "{\"Code\":-3, \"Reason\":\"解析制章人证书信息错误\"}";
                        }
                    }
                    else
                    {
                        MyLog.WritLog("执行SESealSign_Signature:验证电子印章数据错误");
                        return "{\"Code\":-3, \"Reason\":\"验证电子印章数据错误\"}";
                    }
                    //验证电子印章格式
                    if (!(null != seal && null != seal.esealInfo && null != seal.esealInfo.property
                        && null != seal.esealInfo.property.CertList && seal.esealInfo.property.CertList.Count > 0))
                    {
                        MyLog.WritLog("执行SESealSign_Signature:电子印章格式错误");
                        return "{\"Code\":-3, \"Reason\":\"电子印章格式错误\"}";
                    }

                    // With an SM3 certificate, CardApi.ComputeSM3 takes the certificate bytes and
                    // the data and fills 32 bytes; it returns 1 on success. If it throws, iRet
                    // stays -1 and the method returns 计算国密hash错误. Any other certificate uses
                    // CertOper.ComputeHash and that result's own length.
                    byte[] hashData = new byte[200];
                    int ulHashLen = 0;
                    int iRet = -1;
                    int alg = 1;
                    if (iX509Cert.SignatureAlgorithm.Value == GMOid.sm2sign_with_sm3)
                    {
                        alg = 1;
                        try
                        {
                            iRet = CardApi.ComputeSM3(iX509Cert.RawData, iX509Cert.RawData.Length, data, dataLen, hashData);
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("执行SESealSign_Signature: ComputeSM3计算摘要失败:"+ex.Message);
                        }
                        
                        ulHashLen = 32;
                        if (1 != iRet)
                        {
                            MyLog.WritLog("执行SESealSign_Signature:计算国密hash错误");
                            return ("{\"Code\":-2, \"Reason\":\"计算国密hash错误\"}");
                        }
                    }
                    else
                    {
                        alg = 2;
                        hashData = CertOper.ComputeHash(data);
                        ulHashLen = hashData.Length;
                    }

                    
                    //签名数据
                    byte[] sbtSign = new byte[512];
                    // The key's signature may use up to 512 bytes; sbtSignLen is that capacity
                    // going in and the signature length afterwards.
                    uint sbtSignLen = 512;

                    //打包签名数据
                    byte[] signedData = new byte[65536]; // 给当作ASN数据的内存开更大
                    int signedSize = 65536;
                    // The same timestamp string goes into the signed structure as the signing date
                    // and into the regInfo JSON as dataSignDate. The data length goes into regInfo
                    // as text under dataSize.
                    DateTime tmStartTime = DateTime.Now;
                    string strDate = tmStartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    Hashtable regInfo = new Hashtable();
                    regInfo.Add("dataSize", dataLen.ToString());
                    regInfo.Add("dataSignDate", strDate);
                    
                    string jsonRegInfo = Newtonsoft.Json.JsonConvert.SerializeObject(regInfo);
                    byte[] byRegInfo = new byte[jsonRegInfo.Length];
                    byRegInfo = Encoding.UTF8.GetBytes(jsonRegInfo);
                    byte[] signCert = new byte[iX509Cert.RawData.Length];
                    Array.Copy(iX509Cert.RawData, signCert, iX509Cert.RawData.Length);

                    bool bRet = false;
                    try
                    {
                        // Arguments: the seal DER with its real length nLen, the version 1, the
                        // date, the hash and its length, the regInfo JSON, a copy of the signer
                        // certificate and the alg flag. signedSize is the 64 KB capacity going in
                        // and the length of the structure afterwards. An exception leaves bRet
                        // false.
                        bRet = CardApi.SESealParse_TBSSignDataToASN(byASNData, nLen, 1, Encoding.UTF8.GetBytes(strDate), hashData, ulHashLen, byRegInfo, signCert, signCert.Length, alg, ref signedData[0], ref signedSize);
                    }
                    catch (Exception ex)
                    {
                        MyLog.WritLog("执行SESealSign_Signature: SESealParse_TBSSignDataToASN打包签章信息失败:" + ex.Message);
                    }

                    //通过USBKEY签名原始数据
                    if (bRet == true)
                    {
                        try
                        {
                            // The key signs the packed to-be-signed bytes, not the raw data, using
                            // the container in skf.ContainerName. If it throws, iRet keeps its
                            // earlier non-zero value (1 from ComputeSM3, or -1), so the branch
                            // below reports 签署失败.
                            iRet = skf.UKeySignature(skf.ContainerName.ToString(), signedData, signedSize, sbtSign, ref sbtSignLen);
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("执行SESealSign_Signature: UKeySignature失败:"+ex.Message);
                            strVal = "{\"Code\":-2, \"Reason\":\"UKeySignature签署失败\"}";
                        }
                    }
                    else
                    {
                        MyLog.WritLog("执行SESealSign_Signature:asn打包签章信息失败");
                        return ("{\"Code\":-2, \"Reason\":\"asn打包签章信息失败\"}");
                    }

                    if (iRet == 0)
                    {
                        //将签名与待签数据一起打包
                        byte[] signProjectedData = new byte[65536];
                        int signProjectedDatalen = 65536;
                        try
                        {
                            // The signature value and the to-be-signed structure are packed
                            // together into the final DER, which is returned base64-encoded.
                            // signProjectedDatalen trims the copy.
                            bRet = CardApi.SESealParse_SESignatureToASNByUnSign(signedData, signedSize, sbtSign, (int)sbtSignLen, ref signProjectedData[0], ref signProjectedDatalen);

                            if (bRet == true)
                            {
                                //成功
                                byte[] outprojectedData = new byte[signProjectedDatalen];
                                Array.Copy(signProjectedData, outprojectedData, signProjectedDatalen);
                                string base64data = Convert.ToBase64String(outprojectedData);
                                strVal = "{\"Code\":0, \"Reason\":\"签署成功\", \"Data\":\"" + base64data + "\"}";
                            }
                            else
                            {
                                //失败
                                MyLog.WritLog("执行SESealSign_Signature:asn打包电子签章失败");
                                strVal = "{\"Code\":-2, \"Reason\":\"asn打包电子签章失败\"}";
                            }
                        }
                        catch (Exception ex)
                        {
                            MyLog.WritLog("执行SESealSign_Signature:asn打包电子签章失败:"+ex.Message);
                            strVal = "{\"Code\":-2, \"Reason\":\"asn打包电子签章失败\"}";
                        }
                    }
                    else
                    {
                        //失败
                        MyLog.WritLog("执行SESealSign_Signature:签署失败");
                        strVal = "{\"Code\":-2, \"Reason\":\"签署失败\"}";
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog.WritLog("执行SESealSign_Signature: 签章异常," +  ex.Message);
                strVal = "{\"Code\":-1, \"Reason\":\"签章异常: " + ex.Message + " \"}";
            }
            st.Stop();//停止计时.
            TimeSpan ts = st.Elapsed;//得到当前已执行的毫秒数.

            MyLog.WritLog("执行SESealSign_Signature: 结束，间隔毫秒数--" + ts.TotalMilliseconds);
            MyLog.WritLog("执行SESealSign_Signature: 结束，当前时间--" + string.Format("{0:yyyyMMddHHmmssffff}", DateTime.Now));

            return strVal;

        }

        /// <summary>
        /// 电子印章验签
        /// </summary>
        /// <param name="sourceData"></param>
        /// <param name="sourceDataLen"></param>
        /// <param name="asnData"></param>
        /// <param name="asnDataLen"></param>
        /// <returns></returns>
        public static string SESealSign_Verify(byte[] sourceData, int sourceDataLen, byte[] asnData, int asnDataLen)
        {
            // Verifies a signature made by SESealSign_Signature against the source data. It
            // decodes the signature, verifies the embedded seal, checks that the signer is in the
            // seal's CertList, checks the signature value and compares the data hash. Every 64 KB
            // output buffer is passed by its first element.
            MyLog.WritLog("执行SESealSign_Verify: 开始，当前时间--" + string.Format("{0:yyyyMMddHHmmssffff}", DateTime.Now));
            //录制开始时间.
            Stopwatch st = new Stopwatch();
            st.Start(); //开始计时
            string strVal = "{\"Code\":-1, \"Reason\":\"失败\"}";
            byte[] byOutSignValue = new byte[65536];
            int pbCountSignValue = 65536;
            byte[] byOutRegInfo = new byte[65536];
            int pbCountRegInfo = 65536;
            byte[] byOutSESeal = new byte[65536];
            int pbCountSESeal = 65536;
            byte[] byOutSignDate = new byte[65536];
            byte[] byOutDataHash = new byte[65536];
            int pbCountOutDataHash = 65536;
            byte[] byOutSignRandom = new byte[65536];
            byte[] byOutCert = new byte[65536];
            int pbCountCert = 65536;
            byte[] bOutDigestAlgorithmsAlg =new byte[256];
            int pPKCS7Count = 0;
            try
            {
                //解析签名数据
                bool bRet = CardApi.SESealParse_DecodeSESignatureASNData(asnData, asnDataLen, ref byOutSignValue[0], ref pbCountSignValue,
                    ref byOutRegInfo[0], ref pbCountRegInfo, ref pPKCS7Count, ref byOutSESeal[0], ref pbCountSESeal, ref byOutSignDate[0], ref byOutDataHash[0], ref pbCountOutDataHash, ref byOutSignRandom[0], ref byOutCert[0], ref pbCountCert, ref bOutDigestAlgorithmsAlg[0]);
                // The decode splits the signature DER into the signature value, the block named
                // RegInfo, the embedded seal, the sign date, the data hash, a random value, the
                // signer certificate and the digest algorithm. Only outputs with a count variable
                // are trimmed to length below.
                if (bRet == true)
                {
                    byte[] outSESeal = new byte[pbCountSESeal];
                    Array.Copy(byOutSESeal, outSESeal, pbCountSESeal);
                    //解析电子印章
                    SESSeal seal = SESSeal.GetInstance(outSESeal);
                    //验证制章人证书
                    if (!(null != seal && null != seal.signInfo && "" != seal.signInfo.Cert
                        && null != seal.esealInfo && null != seal.esealInfo.property))
                    {
                        MyLog.WritLog("执行SESealSign_Verify:制章人证书信息错误");
                        return "{\"Code\":-3, \"Reason\":\"制章人证书信息错误\"}";
                    }
                    //验证电子印章: 制章签名、制章人证书信任链、吊销、印章有效期
                    string sealState = SESeal_VerifySESeal(Convert.ToBase64String(outSESeal));
                    if (0 != (int)Newtonsoft.Json.Linq.JObject.Parse(sealState)["Code"])
                        return sealState;
                    //验证电子印章格式
                    if (!(null != seal && null != seal.esealInfo && null != seal.esealInfo.property
                        && null != seal.esealInfo.property.CertList && seal.esealInfo.property.CertList.Count > 0))
                    {
                        MyLog.WritLog("执行SESealSign_Verify:电子印章格式错误");
                        return "{\"Code\":-3, \"Reason\":\"电子印章格式错误\"}";
                    }
                    //签章时间
                    string datetimetxt = Encoding.UTF8.GetString(byOutSignDate).Trim('\0');
                    // Convert.ToDateTime throws on a date it cannot parse, and the outer catch
                    // reports that with Code -1.
                    DateTime signdatetime = Convert.ToDateTime(datetimetxt);
                    
                    byte[] byOutDataHashTrim = new byte[pbCountOutDataHash];
                    Array.Copy(byOutDataHash, byOutDataHashTrim, pbCountOutDataHash);

                    byte[] byDataSign = new byte[pbCountSignValue];
                    Array.Copy(byOutSignValue, byDataSign, pbCountSignValue);
                    byte[] byDataReginfo = new byte[pbCountRegInfo];
                    Array.Copy(byOutRegInfo, byDataReginfo, pbCountRegInfo);

                    byte[] byDataCert = new byte[pbCountCert];
                    Array.Copy(byOutCert, byDataCert, pbCountCert);
                    //签章人证书信息
                    X509Certificate2 iX509Cert = new X509Certificate2(byDataCert);

                    //验证签名人证书是否在印章授权的列表中
                    if (null != seal && null != seal.esealInfo && null != seal.esealInfo.property
                        && null != seal.esealInfo.property.CertList && seal.esealInfo.property.CertList.Count > 0)
                    {
                        bool bCertListCheck = false;
                        // Each CertList entry is base64 DER. X509Certificate2.Equals compares
                        // issuer and serial number, so a listed certificate matches the signer
                        // when both are the same. A single match is enough.
                        foreach (string strCertStr in seal.esealInfo.property.CertList)
                        {
                            X509Certificate2 tmpCert = new X509Certificate2(Convert.FromBase64String(strCertStr));
                            if (tmpCert.Equals(iX509Cert))
                                bCertListCheck = true;
                        }
                        if (bCertListCheck == false)
                        {
                            //印章主人列表中不存在此签章者的证书
                            MyLog.WritLog("执行SESealSign_Verify:签章人证书不在电子印章签章人证书列表中");
                            return "{\"Code\":-3, \"Reason\":\"签章人证书不在电子印章签章人证书列表中\"}";
                        }
                    }
                    else
                    {
                        MyLog.WritLog("执行SESealSign_Verify:电子印章格式错误");
                        return "{\"Code\":-3, \"Reason\":\"电子印章格式错误\"}";
                    }
                    if (iX509Cert.SignatureAlgorithm.Value == GMOid.sm2sign_with_sm3)
                    {
                        byte[] byHash = new byte[32];
                        // SM2 branch: VerifySM2Signature checks the signature value over the
                        // RegInfo block with the signer certificate, and 1 means valid. Then
                        // ComputeSM3 hashes sourceData for sourceDataLen bytes together with the
                        // certificate, and the 32-byte result must equal the stored data hash byte
                        // for byte.
                        int iVerifyRetSigner = CardApi.VerifySM2Signature(byDataReginfo, byDataSign, pbCountSignValue, byDataCert, pbCountCert);
                        if (iVerifyRetSigner == 1)
                        {
                            //验证原始数据的SM3值是否和签名数据一致
                            iVerifyRetSigner = CardApi.ComputeSM3(byDataCert, pbCountCert, sourceData, sourceDataLen, byHash);
                            if (1 == iVerifyRetSigner)
                            {
                                bool bArrayCompare = global::Zalriza.Common.ArrayUtility.IsEqual(byHash, byOutDataHashTrim);
                                if (bArrayCompare)
                                {
                                    strVal = "{\"Code\":0, \"Reason\":\"签名验证成功,签名有效\"}";
                                }
                                else
                                {
                                    MyLog.WritLog("执行SESealSign_Verify:签名前后SM3哈希值不一致，数据被改动");
                                    strVal = "{\"Code\":-1, \"Reason\":\"签名前后SM3哈希值不一致，数据被改动\"}";
                                }

                            }
                            else
                            {
                                //失败
                                MyLog.WritLog("执行SESealSign_Verify:SM3哈希失败");
                                strVal = "{\"Code\":-1, \"Reason\":\"SM3哈希失败\"}";
                            }

                        }
                        else
                        {
                            //失败
                            MyLog.WritLog("执行SESealSign_Verify:SM3签名值验证失败");
                            strVal = "{\"Code\":-1, \"Reason\":\"SM3签名值验证失败\"}";
                        }
                    }
                    else
                    {
                        // For other certificates, CertOper.VerifyRSASign checks the signature over
                        // the RegInfo block. Then the first sourceDataLen bytes are hashed with
                        // CertOper.ComputeHash, the same routine the signing side used, and
                        // compared with the stored hash.
                        bRet = CertOper.VerifyRSASign(byDataCert, byDataSign, byDataReginfo);
                        if (bRet == true)
                        {
                            //验证原始数据的SHA1值是否和签名数据一致
                            byte[] byTrimSourceData = new byte[sourceDataLen];
                            Array.Copy(sourceData, byTrimSourceData, sourceDataLen);
                            byte[] sourceDataHash = CertOper.ComputeHash(byTrimSourceData);
                            bool bArrayCompare = global::Zalriza.Common.ArrayUtility.IsEqual(sourceDataHash, byOutDataHashTrim);
                            if (bArrayCompare)
                            {
                                strVal = "{\"Code\":0, \"Reason\":\"签名验证成功,签名有效\"}";
                            }
                            else
                            {
                                MyLog.WritLog("执行SESealSign_Verify:签名前后SHA1哈希值不一致，数据被改动");
                                strVal = "{\"Code\":-1, \"Reason\":\"签名前后SHA1哈希值不一致，数据被改动\"}";
                            }


                        }
                        else
                        {
                            //失败
                            MyLog.WritLog("执行SESealSign_Verify:SHA1签名值验证失败");
                            strVal = "{\"Code\":-1, \"Reason\":\"SHA1签名值验证失败\"}";
                        }
                    }


                }
                else
                {
                    // A decode failure means the input was not a signature in the expected layout;
                    // no seal or hash checks run.
                    MyLog.WritLog("执行SESealSign_Verify:解析签章数据格式失败");
                    strVal = "{\"Code\":-1, \"Reason\":\"解析签章数据格式失败\"}";
                }
            }
            catch (System.Exception ex)
            {
                strVal = ("{\"Code\":-1, \"Reason\":\"" + ex.Message.Replace("\r\n", " ") + "\"}");
                MyLog.WritLog("执行SESealSign_Verify函数异常:" + ex.Message);
            }
            st.Stop();//停止计时.
            TimeSpan ts = st.Elapsed;//得到当前已执行的毫秒数.

            MyLog.WritLog("执行SESealSign_Verify: 结束，间隔毫秒数--" + ts.TotalMilliseconds);
            MyLog.WritLog("执行SESealSign_Verify: 结束，当前时间--" + string.Format("{0:yyyyMMddHHmmssffff}", DateTime.Now));

            return strVal;
        }


        #endregion 制章工具
        /// <summary>
        /// 获取授权用户信息,只安装加密锁服务实现此功能
        /// </summary>
        /// <param name="url"></param>
        /// <param name="sealCode"></param>
        /// <param name="certSN"></param>
        /// <returns></returns>
        public static string GetAuthUserInfo(string url, string sealCode, string certSN)
        {
            // Asks a seal service whether this seal and certificate belong to an authorized user.
            // The reply is re-serialized as ReturnValBase JSON, and anything but HTTP 200 keeps
            // the default -1.
            ReturnValBase returnVal = new ReturnValBase()
            {
                Code = -1,
                Reason = "获取授权用户信息失败"
            };
            try
            {
                if (string.IsNullOrEmpty(url))
                    url = "http://localhost:4337/api/SESeal";
                Hashtable UserInfo = new Hashtable();
                UserInfo.Add("appId", "APP_ID_PLACEHOLDER");
                UserInfo.Add("sealCode", sealCode);
                UserInfo.Add("certSN", certSN);

                string postStr = Newtonsoft.Json.JsonConvert.SerializeObject(UserInfo);
                HttpHelper http = new HttpHelper();
                HttpItem item = new HttpItem()
                {
                    URL = url + "/GetAuthUserInfo",
                    Encoding = System.Text.Encoding.UTF8,
                    Method = "post",
                    ContentType = "application/x-www-form-urlencoded;charset=utf8",
                    PostEncoding = System.Text.Encoding.UTF8,
                    Postdata = postStr.Replace("+", "%2B")
                };

                // The HMAC-SHA1 is computed over postStr before the '+' replacement and sent in
                // the Content-Signature header as "HMAC-SHA1 " plus base64.
                byte[] byHash = CertOper.HMACSHA1_ComputeHash("HMAC_KEY_PLACEHOLDER", postStr);
                string base64Hash = Convert.ToBase64String(byHash);

                item.Header.Add("Content-Signature", "HMAC-SHA1 " + base64Hash);
                HttpResult getHtml = http.GetHtml(item);

                if (getHtml.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string jsonStr = getHtml.Html;
                    ReturnValBase retJson = Newtonsoft.Json.JsonConvert.DeserializeObject<ReturnValBase>(jsonStr);
                    if (retJson.Code == 0)//成功
                    {
                        returnVal = new ReturnValBase()
                        {
                            Code = 0,
                            Reason = "成功"
                         };
                    }

                    // The caller ends up with the server's own Code and Reason, whether or not
                    // Code is 0.
                    returnVal = new ReturnValBase()
                    {
                        Code = retJson.Code,
                        Reason = retJson.Reason
                    };
                }
            }
            catch (Exception ex)
            {
                // The exception text is also shown in a message box, so this call needs a desktop
                // session with a user present.
                MessageBox.Show(ex.Message);
                returnVal = new ReturnValBase()
                {
                    Code = -1,
                    Reason = ex.Message.Replace("\r\n", " ")
                };
                MyLog.WritLog("执行GetAuthUserInfo函数异常:" + ex.Message);
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(returnVal);
        }

        /// <summary>
        /// 上传文件签章日志,只安装加密锁服务实现此功能
        /// </summary>
        /// <param name="url"></param>
        /// <param name="signLog"></param>
        /// <returns></returns>
        public static string SendFileSignLog(string url, FileSignLog signLog)
        {
            ReturnValBase returnVal = new ReturnValBase()
            {
                Code = -1,
                Reason = "发送文件签章失败"
            };
            try
            {
                // The log is serialized to JSON, and that JSON text is nested as a string value
                // under fileSignLog, so it is encoded twice. url has no default in this method.
                string FileSignLogJSon = Newtonsoft.Json.JsonConvert.SerializeObject(signLog);

                Hashtable UserInfo = new Hashtable();
                UserInfo.Add("appId", "APP_ID_PLACEHOLDER");
                UserInfo.Add("fileSignLog", FileSignLogJSon);

                string postStr = Newtonsoft.Json.JsonConvert.SerializeObject(UserInfo);
                HttpHelper http = new HttpHelper();
                HttpItem item = new HttpItem()
                {
                    URL = url + "/FileSign",
                    Encoding = System.Text.Encoding.UTF8,
                    Method = "post",
                    ContentType = "application/x-www-form-urlencoded;charset=utf8",
                    PostEncoding = System.Text.Encoding.UTF8,
                    Postdata = postStr.Replace("+", "%2B")
                };

                // Signed the same way as GetAuthUserInfo: HMAC-SHA1 over the body before '+' is
                // replaced, sent in Content-Signature.
                byte[] byHash = CertOper.HMACSHA1_ComputeHash("HMAC_KEY_PLACEHOLDER", postStr);
                string base64Hash = Convert.ToBase64String(byHash);

                item.Header.Add("Content-Signature", "HMAC-SHA1 " + base64Hash);
                HttpResult getHtml = http.GetHtml(item);

                if (getHtml.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string jsonStr = getHtml.Html;
                    ReturnValBase retJson = Newtonsoft.Json.JsonConvert.DeserializeObject<ReturnValBase>(jsonStr);
                    if (retJson.Code == 0)//成功
                    {
                        returnVal = new ReturnValBase()
                        {
                            Code = 0,
                            Reason = "成功"
                        };
                    }

                    returnVal = new ReturnValBase()
                    {
                        Code = retJson.Code,
                        Reason = retJson.Reason
                    };
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                returnVal = new ReturnValBase()
                {
                    Code = -1,
                    Reason = ex.Message
                };
                MyLog.WritLog("执行SendFileSignLog函数异常:" + ex.Message);
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(returnVal);
        }

        /// <summary>
        /// 授权服务,只安装加密锁服务实现此功能
        /// </summary>
        /// <param name="url"></param>
        /// <param name="userId"></param>
        /// <param name="certSn"></param>
        /// <returns></returns>
        public static string VerifySESealUser(string url, string userId, string certSn)
        {
            // Builds the body by hand and sends it with Digest credentials registered for url.
            // There is no try block, so exceptions from the request go to the caller. Any non-200
            // status gives -1 with 请求失败.
            string postStr = "{'userId':\"" + userId + "\", \"certSn\":\"" + certSn + "\"}";
            HttpHelper http = new HttpHelper();
            HttpItem item = new HttpItem()
            {
                URL = url + "/VerifySESealUser",
                Encoding = null,
                Method = "post",
                ContentType = "application/x-www-form-urlencoded",
                Postdata = postStr
            };
            CredentialCache myCache = new CredentialCache();
            myCache.Add(new Uri(url), "Digest", new NetworkCredential("USER_PLACEHOLDER", "PASSWORD_PLACEHOLDER"));
            item.ICredentials = myCache;
            // The Content-Signature header carries an HMAC-SHA1 of the unmodified body, encoded in
            // base64.
            byte[] byHash = CertOper.HMACSHA1_ComputeHash("", postStr);
            string base64Hash = Convert.ToBase64String(byHash);

            item.Header.Add("Content-Signature", "HMAC-SHA1 " + base64Hash);
            HttpResult getHtml = http.GetHtml(item);

            if (getHtml.StatusCode == System.Net.HttpStatusCode.OK)
            {
                string jsonStr = getHtml.Html;
                ReturnValBase retJson = Newtonsoft.Json.JsonConvert.DeserializeObject<ReturnValBase>(jsonStr);
                if (retJson.Code == 0)//成功
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new ReturnValBase()
                    {
                        Code = 0,
                        Reason = "成功"
                    });
                }

                return Newtonsoft.Json.JsonConvert.SerializeObject(new ReturnValBase()
                {
                    Code = retJson.Code,
                    Reason = retJson.Reason
                });

            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(new ReturnValBase()
            {
                Code = -1,
                Reason = "请求失败"
            });
        }
        #region ACS操作
        /// <summary>
        /// 创建证书申请
        /// </summary>
        /// <param name="strCSPName">CSP的名称</param>
        /// <param name="alg"></param>
        /// <param name="subject"></param>
        /// <returns></returns>
        public static string CreateRequestCSR(string strCSPName, int alg, string subject)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"创建证书申请失败\"}";

            // Asks CardApi to create a certificate request through the named CSP. It fills a
            // 256-byte container-name buffer and a 4000-byte CSR buffer, and hr 0 means success.
            byte[] ContainerName = new byte[256];
            byte[] csrData = new byte[4000];
            uint csrDataLen = 0;
            long hr = CardApi.CreateRequestCSR(strCSPName, alg, subject, ref ContainerName[0], ref csrData[0], ref csrDataLen);


            if (0 == hr)
            {
                // Both buffers are decoded in full with Encoding.Default, so the text ends where
                // the buffer ends and csrDataLen is not used to cut it.
                strVal = "{\"Code\":0, \"Reason\":\"创建证书申请成功\", \"CSR\":\"" + System.Text.Encoding.Default.GetString(csrData) + "\", \"ContainerName\":\"" + System.Text.Encoding.Default.GetString(ContainerName) + "\"}";
            }
            return (strVal);
        }

        /// <summary>
        /// 离线安装证书
        /// </summary>
        /// <param name="strCSPName">CSP的名称</param>
        /// <param name="strContainerName"></param>
        /// <param name="alg"></param>
        /// <param name="strCert"></param>
        /// <returns></returns>
        public static string InstallCertOffLine(string strCSPName, string strContainerName, int alg, StringBuilder strCert)
        {
            string strVal = "{\"Code\":-1, \"Reason\":\"安装失败\"}";

            // Installs the given certificate into the named container through the CSP; only hr 0
            // counts as success.
            long hr = CardApi.InstallCertOffLine(strCSPName, strContainerName, alg, strCert);


            if (0 == hr)
            {
                strVal = "{\"Code\":0, \"Reason\":\"成功安装证书到Key中\"}";
            }
            return (strVal);
        }

        #endregion

        #region 验证PDF签名
        /// <summary>
        /// 验证CRL
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="crlFile">证书吊销列表文件</param>
        /// <returns>1正常,-1作废,-2过期,-99验证失败</returns>
        public static int VerifyCertCRL(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string crlFile)
        {
            // Returns 1 when iTextSharp's CertificateVerification.VerifyCertificate reports
            // nothing, -1 when its message contains "revoked", -2 when it contains "expired", and
            // -99 for any other message. Validity is judged against the current time.
            int Ret = -99;
            Org.BouncyCastle.X509.X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate bccert = parser.ReadCertificate(cert.RawData);

            ICollection<Org.BouncyCastle.X509.X509Crl> crls = new List<Org.BouncyCastle.X509.X509Crl>();
            Org.BouncyCastle.X509.X509CrlParser crlparser = new Org.BouncyCastle.X509.X509CrlParser();
            // There is no try block, so a missing or unreadable crlFile throws to the caller
            // rather than giving -99.
            using (FileStream fs = new FileStream(crlFile, FileMode.Open, FileAccess.Read))
            {
                crls.Add(crlparser.ReadCrl(fs));

                string strRet = CertificateVerification.VerifyCertificate(bccert, crls, System.DateTime.Now);
                if (strRet == null)
                    Ret = 1;
                else if (strRet.Contains("revoked")) //作废
                {
                    Ret = -1;
                    MyLog.WritLog("证书被吊销。\r\n");
                }
                else if (strRet.Contains("expired")) //过期
                {
                    Ret = -2;
                    MyLog.WritLog("证书超期。\r\n");
                }
                else
                {
                    MyLog.WritLog(strRet + "\r\n");
                }
            }
            return Ret;
        }

        /// <summary>
        /// 验证证书链
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="errorinfo"></param>
        /// <returns>true正常,false不正常</returns>
        public static bool VerifyCertRoot(System.Security.Cryptography.X509Certificates.X509Certificate2 cert,ref string errorinfo)
        {
            // Checks the certificate against one root found by its issuer DN through
            // SM2CertOper.GetCertRoot. Only the direct issuer is used, and no longer chain is
            // built. If no root is found, it returns false and errorinfo is left untouched.
            string errinfo = "";
            Org.BouncyCastle.X509.X509Certificate bccert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData);
            
            String issuerDName = bccert.IssuerDN.ToString();
            string strRootCert = "";
            strRootCert = SM2CertOper.GetCertRoot(issuerDName);
            if (strRootCert == "")
                return false;
            else
            {
                // The root comes back as a string and is parsed from its UTF-8 bytes with
                // BouncyCastle's certificate parser.
                Org.BouncyCastle.X509.X509Certificate rootCert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(System.Text.Encoding.UTF8.GetBytes(strRootCert));
                bool bRet = true;
                try
                { 
                    // Both checks always run, and their messages add up. CheckValidity tests the
                    // certificate's dates against now, and Verify checks its signature with the
                    // root's public key. Either failure makes the result false.
                    bccert.CheckValidity();
                }
                catch (Exception ex)
                {
                    bRet = false;
                    errinfo += "\n证书检查失败！"+ex.Message;
                }
                try
                {
                    //用根证书公钥验证证书
                    Org.BouncyCastle.Crypto.AsymmetricKeyParameter pubkey = rootCert.GetPublicKey();
                    bccert.Verify(pubkey);
                }
                catch (Exception ex)
                {
                    bRet = false;
                    errinfo += "\n根证书验证失败！" + ex.Message;
                }
                if (null != errinfo || errinfo != "")
                    errorinfo = errinfo;

                return bRet;
            }

        }

        /// <summary>
        /// 验证CRL是否吊销
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="crlFile"></param>
        /// <param name="revokeDatetime"></param>
        /// <returns>0正常,-1吊销,-97下载吊销列表失败,-99验证失败</returns>
        public static int VerifyCertCRLIsRevoked(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string crlFile, ref DateTime? revokeDatetime)
        {
            // Returns 0 when the certificate is not on the CRL, -1 when it is revoked (with
            // revokeDatetime set from the CRL entry), -97 when a missing CRL could not be
            // downloaded, and -99 for any exception.
            int Ret = -99;
            try
            {
                Org.BouncyCastle.X509.X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate bccert = parser.ReadCertificate(cert.RawData);

                ICollection<Org.BouncyCastle.X509.X509Crl> crls = new List<Org.BouncyCastle.X509.X509Crl>();
                Org.BouncyCastle.X509.X509CrlParser crlparser = new Org.BouncyCastle.X509.X509CrlParser();

                // A missing file is downloaded from the issuer DN after its folder is created. A
                // file that already exists is used as is, and nothing here refreshes it.
                if (!File.Exists(crlFile))  //文件不存在则下载
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(crlFile)));
                    string dn = cert.IssuerName.Name;
                    bool isDownload = SM2CertOper.DownloadCACrlFile(dn, crlFile);
                    if (isDownload == false) return -97; 
                }
                using (FileStream fs = new FileStream(crlFile, FileMode.Open, FileAccess.Read))
                {

                    // Exactly one CRL is read from the file, so the loop checks that single list.
                    crls.Add(crlparser.ReadCrl(fs));

                    foreach (Org.BouncyCastle.X509.X509Crl crl in crls)
                    {
                        if (crl.IsRevoked(bccert))
                        {
                            // The revocation time comes from the entry for the certificate's
                            // serial number in the same CRL.
                            Org.BouncyCastle.X509.X509CrlEntry crl_entry = crl.GetRevokedCertificate(bccert.SerialNumber);
                            revokeDatetime = crl_entry.RevocationDate;
                            return -1;
                        }
                    }
                    Ret = 0;
                }
            }
            catch (Exception ex)
            {
                MyLog.WritLog("执行VerifyCertCRLIsRevoked函数异常:" + ex.Message);
            }
            return Ret;
        }
        #endregion

        /// <summary>
        /// Turns a flat ciphertext into its DER form. Inputs of 164 bytes or fewer, or null, give
        /// null. The x part is read from 32 bytes at nHigh and y from 32 bytes at 64 + nHigh, where
        /// nHigh is 32 when isHeigh is set. The hash is read from 128, the 4 bytes at 160 are
        /// skipped, and the rest from 164 is the cipher part. A 200-byte input gives a 36-byte
        /// cipher part.
        /// </summary>
        public static byte[] CipherAsnEncode(byte[] cipherData,bool isHeigh=false)
        {
            if (cipherData == null || cipherData.Length <= 164) return null;
            int nHigh = 0;
            if (isHeigh)
                nHigh = 32;
            byte[] C1_x = new byte[32], C1_y = new byte[32], C3_hash = new byte[32], c2_data = new byte[cipherData.Length - 164];
            for(int i=0; i<32;i++)
            {
                // With isHeigh true, x comes from bytes 32 to 63 and y from 96 to 127. With it
                // false, they come from 0 to 31 and 64 to 95. The hash always comes from 128 to
                // 159.
                C1_x[i] = cipherData[i+nHigh];
                C1_y[i] = cipherData[i + 64+nHigh];
                C3_hash[i] = cipherData[i + 64+64];
            }
            for (int i = 0; i < cipherData.Length - 164; i++)
                c2_data[i] = cipherData[i + 64+64+32+4];
            EncryptCipherInfo cipherInfo = new EncryptCipherInfo(C1_x, C1_y, C3_hash, c2_data);
            byte[] asnData = cipherInfo.GetDerEncoded();
            return asnData;
        }

        /// <summary>
        /// Turns the DER form back into the flat layout that CipherAsnEncode reads. It returns null
        /// when parsing fails or any part is missing. The output is 164 bytes plus the cipher
        /// length, so a 36-byte cipher part gives 200 bytes. Unused bytes at the x and y offsets
        /// stay zero.
        /// </summary>
        public static byte[] CipherAsnDecode(byte[] asn,bool isHeigh = false)
        {
            EncryptCipherInfo cipherInfo = EncryptCipherInfo.GetInstance(asn);
            if (cipherInfo != null)
            {
                byte[] C1_x = cipherInfo.GetR();
                byte[] C1_y = cipherInfo.GetS();
                byte[] C3_hash = cipherInfo.GetHash();
                byte[] c2_data = cipherInfo.GetCipher();
                if (C1_x != null && C1_y != null && C3_hash != null && c2_data != null)
                {
                    int nHigh = 0;
                    if (isHeigh)
                        nHigh = 32;
                    byte[] cipherbytes = new byte[64+64+32+4+c2_data.Length];
                    Array.Copy(C1_x, 0, cipherbytes, nHigh, 32);
                    Array.Copy(C1_y, 0, cipherbytes, 64+nHigh, 32);
                    Array.Copy(C3_hash, 0, cipherbytes, 64+64, 32);
                    Array.Copy(c2_data, 0, cipherbytes, 64+64+32+4, c2_data.Length);
                    // The cipher length is written by ArrayUtility.IntToHex into the bytes
                    // starting at offset 160, the same place CipherAsnEncode skips when reading.
                    byte[] cipherLenBytes = ArrayUtility.IntToHex(c2_data.Length);
                    for (int i = 0; i < cipherLenBytes.Length; i++)
                        cipherbytes[64+64+32+i] = cipherLenBytes[i];
                    return cipherbytes;
                }
                return null;
            }
            else
                return null;
        }
    }
}
