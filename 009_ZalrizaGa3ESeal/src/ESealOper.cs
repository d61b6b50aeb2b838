/*
 * Wraps the native Ga3CardApi seal-key library in static methods that each return a hand-built
 * JSON string with a Code and a Reason. Each JSON-returning method opens the library with
 * EPS_Initialize, then either enumerates the inserted keys or works on the given data. On its
 * return paths it closes the library with EPS_Finalize, whether on success, through the shared ERR
 * label that turns a native error code into text with EPS_GetLastErrString, or through a catch
 * block that logs the exception. Reading a seal combines the key's certificate with the server
 * verify result into seal XML through SESealOper's format string. Signing and seal reading share
 * the static PIN cache, so a PIN accepted once is tried again silently on later calls.
 * Struct2Bytes and Bytes2Struct carry the native signature structure between signing and
 * verification as raw bytes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zalriza.SESeal;
using Zalriza.SESeal.asn1;
using Zalriza.Common;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace Zalriza.Ga3ESeal
{
    /// <summary>
    /// All members are static, so the server addresses and the PIN cache are process-wide and
    /// shared by every caller.
    /// </summary>
    public class ESealOper
    {
        /// <summary>
        /// 签署服务器证书验证地址，一般不变
        /// </summary>
        public static string VERIFY_URL = "203.0.113.10:8092";

        /// <summary>
        /// 签署服务器时间戳地址，一般不变
        /// </summary>
        public static string TIMESTAMP_URL = "203.0.113.10:8094";

        /// <summary>
        /// 上次用户输入的pincode码，去掉一次验证PIN码步骤
        /// </summary>
        public static string lastUserPinCode = null;

        /// <summary>
        /// 是否验证过PIN码，为了减轻uKey负担
        /// </summary>
        public static bool hasVerifyPinCode = false;

        /// <summary>
        /// 印章UKey检测：返回  { "Code":-1, "Reason":"获取失败"},
        /// 表示没有检测到 或未知错误......
        /// Code:大于0--检测到有印章的UKey
        /// { "Code":0, "Reason":"没有UKey插入"},
        /// 表示没有插入UKey
        /// </summary>
        /// <returns>返回印章UKey检测和印章数据</returns>
        public static unsafe string UsbKeyIsEnable()
        {
            // Enumerates every inserted key. For each key it reads device info, the certificate
            // and the seal verify result, then builds a UKeyInfo with one ContainerInfo of
            // certificate fields and a sealInfo parsed from seal XML. A native failure on any key
            // abandons the whole list through ERR.
            string ret = "{\"Code\":-1, \"Reason\":\"获取失败\"}";
            uint rv = 0;
            try
            {
                // EPS_Initialize must precede every other EPS call. A nonzero result skips
                // enumeration and is turned into text at ERR, which still calls EPS_Finalize.
                rv = Ga3CardApi.EPS_Initialize(0);

                if (rv != 0)
                {
                    goto ERR;
                }


                IntPtr pppszIDArray = IntPtr.Zero;
                pppszIDArray = Marshal.AllocHGlobal(65536);
                UInt32 pulArraySize = 0;
                char** ppDevList = null;

                // The library fills ppDevList with an array of device ID strings and pulArraySize
                // with their count; the type argument limits the list to UKey devices.
                rv = Ga3CardApi.EPS_GetDeviceList(&ppDevList, ref pulArraySize, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                Marshal.FreeHGlobal(pppszIDArray);

                if (rv != 0)
                {
                    goto ERR;
                }

                List<UKeyInfo> ukeys = new List<UKeyInfo>();
                // Each device ID becomes one UKeyInfo. With no keys the loop body never runs and
                // the Code 0 'no key' JSON is returned below.
                for (int i = 0; i < (int)pulArraySize; i++)
                {
                    char* pszID = ppDevList[i];
                    UKeyInfo ukeyInfo = new UKeyInfo();
                    ukeyInfo.UKeyCSP = "Ga3ESeal";
                    ukeyInfo.UKeyDevName = "";
                    ukeyInfo.ContainerInfos = new List<ContainerInfo>();
                    ContainerInfo ci = new ContainerInfo();

                    Ga3CardApi.EPS_DEVICE_INFO di = new Ga3CardApi.EPS_DEVICE_INFO();
                    // Only the result code of this call is used in this method; a nonzero value
                    // aborts through ERR.
                    rv = Ga3CardApi.EPS_GetDeviceInfo(pszID, ref di, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }
                    Ga3CardApi.EPS_CERT_INFO certInfo = new Ga3CardApi.EPS_CERT_INFO();
                    rv = Ga3CardApi.EPS_GetCertInfo(pszID, ref certInfo, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }

                    // The certificate bytes from the key are parsed with X509Certificate2 and its
                    // fields fill the ContainerInfo. The validity dates use the short date format
                    // of the current culture.
                    X509Certificate2 rootCert = new X509Certificate2(certInfo.pbCert);
                    ci.CertDataBase64 = Convert.ToBase64String(rootCert.RawData);
                    ci.PublicKey = rootCert.GetPublicKeyString();
                    ci.CertSN = rootCert.SerialNumber;
                    ci.Issuer = rootCert.Issuer;
                    ci.Subject = rootCert.Subject;
                    ci.SubjectName = rootCert.SubjectName.Name;
                    ci.SignatureAlgorithm = rootCert.SignatureAlgorithm.ToString();
                    ci.IssuerName = rootCert.IssuerName.Name;
                    ci.BeginVaildDate = rootCert.NotBefore.ToShortDateString();
                    ci.EndVaildDate = rootCert.NotAfter.ToShortDateString();
                    ukeyInfo.ContainerInfos.Add(ci);

                    //印章
                    int szStructSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
                    IntPtr pInfo = IntPtr.Zero;
                    // The buffer holds exactly one EPS_VERIFY_INFO. nCountOfInfo starts at 0 and
                    // is passed by reference alongside it.
                    pInfo = Marshal.AllocHGlobal(szStructSize);
                    int nCountOfInfo = 0;
                    // EPS_SealVerify is given VERIFY_URL together with this key's ID, and it
                    // writes the seal details into pInfo.
                    rv = Ga3CardApi.EPS_SealVerify(VERIFY_URL, pszID, pInfo, ref nCountOfInfo, IntPtr.Zero, IntPtr.Zero, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }
                    // PtrToStructure copies the native data into a managed struct, which is why
                    // pInfo can be freed on the next line.
                    Ga3CardApi.EPS_VERIFY_INFO vinfo = (Ga3CardApi.EPS_VERIFY_INFO)Marshal.PtrToStructure(pInfo, typeof(Ga3CardApi.EPS_VERIFY_INFO));
                    Marshal.FreeHGlobal(pInfo);

                    // Only the first dwPicCompressLen bytes of the picture field are image data.
                    // Copying them gives an exact-length buffer for Base64; for example, a
                    // 3000-byte picture yields a 4000-character string.
                    byte[] imgbuf = new byte[vinfo.dwPicCompressLen];
                    Array.Copy(vinfo.pbPicCompress, imgbuf, vinfo.dwPicCompressLen);

                    // szSealSpec is split on '/' and each part is parsed as a float with the
                    // current culture, so "40/40" gives 40 and 40. spec[0] and spec[1] each fill
                    // two slots of the template. A spec with no '/' leaves only spec[0], so
                    // reading spec[1] throws IndexOutOfRangeException, which the catch block
                    // reports.
                    float[] spec = Array.ConvertAll<string, float>(vinfo.szSealSpec.Split('/'), s => float.Parse(s));
                    string imgB64 = Convert.ToBase64String(imgbuf);
                    // The Base64 certificate is wrapped in a cert element before it goes into its
                    // template slot.
                    string cert = "<cert>" + ci.CertDataBase64 + "</cert>";
                    // The template comes from SESealOper for the "ga3eseal" kind and its slots are
                    // positional. The argument order must therefore match the template as marked
                    // in the trailing comments, with empty strings filling unused slots. The
                    // validity times here use the fixed yyyy-MM-dd HH:mm:ss pattern.
                    string szSealInfo = String.Format
                        (SESealOper.GetSealInfoDataFormat("ga3eseal"), certInfo.szSeID, vinfo.szSealTypeCode, vinfo.szSealName, "",   //1,2,3,4
                    cert, vinfo.szProductDate, rootCert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"), rootCert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"), //5,6,7,8
                    "1", "png", imgB64, spec[0], spec[1], vinfo.szSealSerial,       //9,10,11,12,13
                    vinfo.szSealName, vinfo.szApprovalCompanyNameChs, vinfo.szApprovalDate, vinfo.szUserCompanyNameChs, vinfo.szSocialCredit,//14,15,16,17,18
                    vinfo.szPersonName, spec[0], spec[1], "", "", ""                    //19,20,21,22,23,24
                    );
                    ukeyInfo.sealInfo = new SESSealInfo();
                    // LoadByXMLString parses the filled template into the SESSealInfo that is
                    // serialized along with the rest of UKeyInfo.
                    ukeyInfo.sealInfo.LoadByXMLString(szSealInfo);

                    ukeys.Add(ukeyInfo);
                }

                // On success Code is the number of keys read, so a positive Code means Data
                // carries that many serialized entries.
                if (ukeys.Count > 0)
                {
                    ret = "{\"Code\":" + ukeys.Count.ToString() + ", \"Reason\":\"成功\", \"Data\":" + JsonConvert.SerializeObject(ukeys) + "}";
                }
                else
                {
                    ret = "{\"Code\":0, \"Reason\":\"没有UKey插入\"}";
                }

                // Closes the session opened by EPS_Initialize before the JSON is returned.
                rv = Ga3CardApi.EPS_Finalize(0);
                return ret;
            }
            catch (Exception es)
            {
                // Managed exceptions, such as a certificate that fails to parse or a bad seal
                // spec, are logged and reported with their message after the library is finalized.
                MyLog.WritLog("UsbKeyIsEnable,读取三所电子印章异常:" + es.Message);
                rv = Ga3CardApi.EPS_Finalize(0);

                ret = "{\"Code\":-1, \"Reason\":\"获取失败:" + es.Message + "\"}";
                return ret;
            }
        // Reached only by goto with a nonzero rv. The error text is fetched while the library is
        // still initialized, and only then is the session closed.
        ERR:
            string szError = Ga3CardApi.EPS_GetLastErrString(rv);
            rv = Ga3CardApi.EPS_Finalize(0);
            ret = "{\"Code\":-1, \"Reason\":\"获取失败:" + szError + "\"}";
            return ret;
        }

        /// <summary>
        /// Returns the Base64 certificate of the single inserted key. Exactly one key gives Code 0
        /// with CertB64. Two or more give Code 0 with a reason and no certificate, and none gives
        /// Code -1, so Code 0 alone does not show that CertB64 is present.
        /// </summary>
        public static unsafe string GetUsbKeySignCert()
        {
            string ret = "{\"Code\":-1, \"Reason\":\"获取失败\"}";
            uint rv = 0;

            try
            {
                rv = Ga3CardApi.EPS_Initialize(0);
                if (rv != 0)
                {
                    goto ERR;
                }

                IntPtr pppszIDArray = IntPtr.Zero;
                pppszIDArray = Marshal.AllocHGlobal(65536);
                UInt32 pulArraySize = 0;
                char** ppDevList = null;

                rv = Ga3CardApi.EPS_GetDeviceList(&ppDevList, ref pulArraySize, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                Marshal.FreeHGlobal(pppszIDArray);

                if (rv != 0)
                {
                    goto ERR;
                }


                // Only the first device is used, and only when exactly one is listed.
                if (pulArraySize == 1)
                {
                    char* pszID = ppDevList[0];

                    Ga3CardApi.EPS_CERT_INFO certInfo = new Ga3CardApi.EPS_CERT_INFO();
                    // The certificate is read straight from the key; this method makes no PIN
                    // check and no server call.
                    rv = Ga3CardApi.EPS_GetCertInfo(pszID, ref certInfo, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }

                    X509Certificate2 rootCert = new X509Certificate2(certInfo.pbCert);
                    string certB64 = Convert.ToBase64String(rootCert.RawData);

                    // CertB64 is concatenated without escaping, which keeps the JSON valid because
                    // the Base64 alphabet contains no quote or backslash.
                    ret = "{\"Code\":" + (0).ToString() + ", \"Reason\":\"成功\", \"CertB64\":\"" + certB64 + "\"}";
                }
                else if (pulArraySize > 1)
                    ret = "{\"Code\":0, \"Reason\":\"一次只能插入一个UsbKey\"}";
                else
                    ret = "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";

                rv = Ga3CardApi.EPS_Finalize(0);
                return ret;
            }
            catch (Exception es)
            {
                MyLog.WritLog("GetUsbKeySignCert,读取三所电子印章异常:" + es.Message);
                rv = Ga3CardApi.EPS_Finalize(0);

                ret = "{\"Code\":-1, \"Reason\":\"获取失败:" + es.Message + "\"}";
                return ret;
            }
        ERR:
            string szError = Ga3CardApi.EPS_GetLastErrString(rv);
            ret = "{\"Code\":-1, \"Reason\":\"获取失败:" + szError + "\"}";
            rv = Ga3CardApi.EPS_Finalize(0);
            return ret;
        }
        /// <summary>
        /// 印章UKey解密，返回印章数据
        /// { "Code":0, "Reason":"成功", "SealId":"", "CertSN":"", "CertB64":"", "xmlSESeal":"general_seseal.xml内容"},
        /// { "Code":-1, "Reason":"失败，"错误提示"},
        /// 表示没有检测到 或未知错误......
        /// </summary>
        /// <returns></returns>
        public static unsafe string GetUkeyESeal()
        {
            // Reads the seal from the single inserted key. It verifies the PIN first unless
            // hasVerifyPinCode shows an earlier call already did, and returns the seal ID,
            // certificate serial, Base64 certificate and seal XML.
            uint rv = 0;
            try
            {
                rv = Ga3CardApi.EPS_Initialize(0);
                if (rv != 0)
                {
                    goto ERR;
                }

                IntPtr pppszIDArray = IntPtr.Zero;
                pppszIDArray = Marshal.AllocHGlobal(65536);
                UInt32 pulArraySize = 0;

                unsafe
                {
                    char** ppDevList = null;

                    rv = Ga3CardApi.EPS_GetDeviceList(&ppDevList, ref pulArraySize, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                    Marshal.FreeHGlobal(pppszIDArray);
                    if (rv != 0)
                    {
                        goto ERR;
                    }

                    // Only one key may be inserted; more than one is reported with a fixed code
                    // through ERR, and none as no key inserted.
                    if (pulArraySize > 1)
                    {
                        rv = 0xE0170027;
                        goto ERR;
                    }
                    if (pulArraySize == 0)
                    {
                        rv = Ga3CardApi.EPS_Finalize(0);
                        return "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
                    }
                    // With exactly one device listed, index 0 is its only entry.
                    char* pszID = ppDevList[0];

                    Ga3CardApi.EPS_DEVICE_INFO di = new Ga3CardApi.EPS_DEVICE_INFO();
                    rv = Ga3CardApi.EPS_GetDeviceInfo(pszID, ref di, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }

                    Ga3CardApi.EPS_CERT_INFO ci = new Ga3CardApi.EPS_CERT_INFO();
                    rv = Ga3CardApi.EPS_GetCertInfo(pszID, ref ci, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }

                    // Several certificate fields are read into locals here; of these, only certB64
                    // and certsn reach the returned JSON.
                    X509Certificate2 rootCert = new X509Certificate2(ci.pbCert);
                    string certB64 = Convert.ToBase64String(rootCert.RawData);
                    string publicKey = rootCert.GetPublicKeyString();
                    string certsn = rootCert.SerialNumber;
                    string subject = rootCert.Subject;
                    string subName = rootCert.SubjectName.Name;
                    string Sign = rootCert.SignatureAlgorithm.ToString();
                    string issuserName = rootCert.IssuerName.Name;
                    string  BeginVaildDate = rootCert.NotBefore.ToShortDateString();
                    string EndVaildDate = rootCert.NotAfter.ToShortDateString();

                    ///pin码不为空，没有检测PIN码
                    UInt32 retryCount = 7;
                    // There are three PIN cases. A cached PIN that has not yet been verified is
                    // tried once without a dialog. With no cached PIN and no earlier verification,
                    // the user is prompted in a loop. When hasVerifyPinCode is already true, both
                    // branches are skipped. EPS_VerifyPIN receives the address of retryCount, and
                    // the value it leaves there is shown as the remaining tries.
                    if (lastUserPinCode != null && lastUserPinCode != "" && !hasVerifyPinCode)
                    {
                        // Success marks the verification as done, so later calls to this method
                        // skip the whole PIN block.
                        rv = Ga3CardApi.EPS_VerifyPIN(ppDevList[0], lastUserPinCode, &retryCount, 0);

                        if (rv == 0)
                        {
                            hasVerifyPinCode = true;
                        }
                        else if (0xE0170044 == rv)    //如果是因为PIN码不正确，提示用户
                        {
                            MessageBox.Show("PIN码输入错误，剩余次数：" + retryCount.ToString() + "!\n");
                            string retStr = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retryCount.ToString() + "\"}";
                            // The flag is cleared on any failure so the next call checks the PIN
                            // again; the refused PIN is dropped so that check prompts for it.
                            hasVerifyPinCode = false;
                            lastUserPinCode = null;
                            rv = Ga3CardApi.EPS_Finalize(0);
                            return retStr;
                        }
                        else
                        {
                            // Any other error clears the flag and is reported with its code at
                            // ERR.
                            hasVerifyPinCode = false;
                            goto ERR;
                        }          //如果是其他错误直接返回
                    }
                    else if (!hasVerifyPinCode)
                    {

                        // Repeats until a PIN is accepted, the user cancels, or a non-PIN error
                        // occurs; each wrong PIN updates retryCount through EPS_VerifyPIN.
                        while (retryCount > 0)
                        {
                            // With a PIN pad, a null PIN is passed once the message box is
                            // dismissed, and the PIN is entered on the device itself.
                            if (1 == di.bPinBoardSupport) //假如有PIN键盘
                            {
                                MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                                rv = Ga3CardApi.EPS_VerifyPIN(ppDevList[0], null, &retryCount, 0);
                            }
                            else
                            {
                                //没有PIN键盘则弹出输入PIN码对话框 
                                using (InputPinCodeForm dialog = new InputPinCodeForm())
                                {
                                    dialog.TopMost = true;
                                    dialog.m_passType = "请输入4至16位数字PIN码:";
                                    // Closing or cancelling the dialog ends the whole operation
                                    // with a 'user cancelled' result after finalizing.
                                    if (dialog.ShowDialog() != DialogResult.OK)
                                    {
                                        rv = Ga3CardApi.EPS_Finalize(0);
                                        return "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                                    }

                                    string userPinCode = dialog.LastUserPinCode;
                                    // The PIN must be 4 to 16 ASCII digits: "1234" passes, while
                                    // "123" or "12a4" is rejected locally. The continue re-prompts
                                    // without calling the key, so a malformed entry does not spend
                                    // a key retry.
                                    if (!Regex.IsMatch(userPinCode, @"^[0-9]{4,16}$"))
                                    {
                                        MessageBox.Show("PIN码格式错误");
                                        continue;
                                    }

                                    rv = Ga3CardApi.EPS_VerifyPIN(ppDevList[0], userPinCode, &retryCount, 0);

                                    if (rv == 0)
                                    {
                                        // Only a PIN the key accepted is cached, for reuse by the
                                        // next call.
                                        lastUserPinCode = userPinCode;
                                        hasVerifyPinCode = true;
                                    }
                                }
                            }

                            // This check handles both the PIN pad result and the dialog result.
                            // The PIN pad path never sets lastUserPinCode, so only
                            // hasVerifyPinCode spares later calls from prompting again.
                            if (rv == 0)
                            {
                                hasVerifyPinCode = true;
                                break;
                            }
                            else if (0xE0170044 == rv)    //如果是因为PIN码不正确，提示用户
                            {
                                hasVerifyPinCode = false;
                                // After a wrong PIN the user chooses whether to retry. Cancel
                                // returns the remaining count; OK loops back to another prompt.
                                if (MessageBox.Show("PIN码输入错误，剩余次数：" + retryCount.ToString() + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                                {
                                    string retStr = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retryCount.ToString() + "\"}";
                                    rv = Ga3CardApi.EPS_Finalize(0);
                                    return retStr;
                                }
                            }
                            else
                            {
                                hasVerifyPinCode = false;
                                goto ERR;
                            }          //如果是其他错误直接返回
                        }

                    }

                    // As in UsbKeyIsEnable, one EPS_VERIFY_INFO is filled by EPS_SealVerify and
                    // copied out of unmanaged memory before its buffer is freed.
                    int szStructSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
                    IntPtr pInfo = IntPtr.Zero;
                    pInfo = Marshal.AllocHGlobal(szStructSize);
                    int nCountOfInfo = 0;
                    rv = Ga3CardApi.EPS_SealVerify(VERIFY_URL, pszID, pInfo, ref nCountOfInfo, IntPtr.Zero, IntPtr.Zero, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }
                    Ga3CardApi.EPS_VERIFY_INFO vinfo = (Ga3CardApi.EPS_VERIFY_INFO)Marshal.PtrToStructure(pInfo, typeof(Ga3CardApi.EPS_VERIFY_INFO));
                    Marshal.FreeHGlobal(pInfo);
                    byte[] imgbuf = new byte[vinfo.dwPicCompressLen];
                    Array.Copy(vinfo.pbPicCompress, imgbuf, vinfo.dwPicCompressLen);
                    float[] spec = Array.ConvertAll<string, float>(vinfo.szSealSpec.Split('/'), s => float.Parse(s));

                    // The picture bytes, trimmed to dwPicCompressLen, are Base64-encoded for the
                    // image slot of the template.
                    byte[] image = new byte[vinfo.dwPicCompressLen];
                    Array.Copy(vinfo.pbPicCompress, image, vinfo.dwPicCompressLen);
                    string szPicCompressB64 = Convert.ToBase64String(image);
                    string cert = "<cert>" + certB64 + "</cert>";
                    // Unlike UsbKeyIsEnable, the two validity slots here take timeStart and
                    // timeEnd from the key's certificate info rather than dates formatted from the
                    // parsed certificate.
                    string szSealInfo = String.Format
                        (SESealOper.GetSealInfoDataFormat("ga3eseal"), ci.szSeID, vinfo.szSealTypeCode, vinfo.szSealName, "",   //1,2,3,4
                    cert, vinfo.szProductDate, ci.timeStart, ci.timeEnd, //5,6,7,8
                    "1", "png", szPicCompressB64, spec[0], spec[1], vinfo.szSealSerial,       //9,10,11,12,13
                    vinfo.szSealName, vinfo.szApprovalCompanyNameChs, vinfo.szApprovalDate, vinfo.szUserCompanyNameChs, vinfo.szSocialCredit,//14,15,16,17,18
                    vinfo.szPersonName, spec[0], spec[1], "", "", ""                    //19,20,21,22,23,24
                    );
                    // The seal XML is escaped as a JSON string, so quotes in it keep the JSON
                    // the caller receives well formed.
                    string szGetSealInfo = "{\"Code\":" + (0).ToString() + ", \"Reason\":\"成功\", \"SealId\":\"" + ci.szSeID + "\", \"CertSN\":\"" + certsn + "\", \"CertB64\":\"" + certB64 + "\", \"xmlSESeal\":" + JsonConvert.ToString(szSealInfo) + "}";

                    rv = Ga3CardApi.EPS_Finalize(0);
                    return szGetSealInfo;
                }
            }
            catch (Exception es)
            {
                // Line breaks in the exception message are replaced by spaces before the message
                // is placed inside the JSON string.
                MyLog.WritLog("GetUkeyESeal,读取三所电子印章异常:" + es.Message);
                rv = Ga3CardApi.EPS_Finalize(0);
                return "{\"Code\":-1, \"Reason\":\"GetUkeyESeal,读取三所电子印章异常:" + es.Message.Replace("\r\n", " ") + "\"}";
            }
        // This path reports the numeric code in decimal as well as its text. For example, a code
        // of 0x10 appears as 16; the fixed multi-key code also comes out in decimal.
        ERR:
            string szError = Ga3CardApi.EPS_GetLastErrString(rv);
            string szErrData = "{\"Code\":-1, \"Reason\":\"获取三所电子印章失败,错误代码:" + rv.ToString() + ",错误提示:" + szError + "\"}";
            rv = Ga3CardApi.EPS_Finalize(0);
            return szErrData;
        }

        /// <summary>
        /// Marshals a struct into unmanaged memory of Marshal.SizeOf bytes and copies that memory
        /// back into a byte array of the same size. The finally block frees the buffer even if
        /// marshalling throws. ESealUkeySign uses it for the bytes it Base64-encodes, and
        /// Bytes2Struct is its inverse.
        /// </summary>
        public static byte[] Struct2Bytes(object structObj)
        {
            int size = Marshal.SizeOf(structObj);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // false is passed because the fresh buffer holds no earlier structure whose fields
                // would need releasing.
                Marshal.StructureToPtr(structObj, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Set by ESealUkeySign to the comparison prompt when the key has a display. Nothing in
        /// this class clears it, so it keeps the most recent prompt text.
        /// </summary>
        public static string infoTip = "";

        /// <summary>
        /// UKey签署数据
        /// {"Code":0, "Reason":"签章成功", "SignatureInfoB64":"..."},签署的数据base64编码
        /// {"Code":-1, "Reason":"获取失败"}表示没有检测到 或未知错误......,
        /// </summary>
        /// <param name="toSigData">要签署的数据</param>
        /// <param name="docAttr">签署数据属性：格式化json,必须包含{"DataType":"xxx"}，没有则说明使用签署数据类型</param>
        /// <returns>签署数据失败原因，签署的数据base64编码</returns>
        public static unsafe string ESealUkeySign(byte[] toSigData, string docAttr)
        {
            // Signs toSigData with the single inserted key. It verifies the seal with the server,
            // checks the PIN, reads one byte to choose the sign type, and may show a hash for
            // comparison on the device. It then calls EPS_Sign and returns the marshalled
            // EPS_SIGNATURE_INFO as Base64.
            uint rv = 0;

            try
            {
                rv = Ga3CardApi.EPS_Initialize(0);
                if (rv != 0)
                {
                    goto ERR;
                }

                IntPtr pppszIDArray = IntPtr.Zero;
                pppszIDArray = Marshal.AllocHGlobal(65536);
                UInt32 pulArraySize = 0;

                unsafe
                {
                    char** ppDevList = null;

                    rv = Ga3CardApi.EPS_GetDeviceList(&ppDevList, ref pulArraySize, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                    Marshal.FreeHGlobal(pppszIDArray);
                    if (rv != 0)
                    {
                        goto ERR;
                    }

                    // More than one inserted key is refused with a fixed code, because every later
                    // step works on the first device only; none is reported as no key inserted.
                    if (pulArraySize > 1)
                    {
                        rv = 0xE0170027;
                        goto ERR;
                    }
                    if (pulArraySize == 0)
                    {
                        rv = Ga3CardApi.EPS_Finalize(0);
                        return "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
                    }
                    char* pszID = ppDevList[0];

                    Ga3CardApi.EPS_DEVICE_INFO di = new Ga3CardApi.EPS_DEVICE_INFO();

                    // The device info supplies bPinBoardSupport and bViewSupport, which choose the
                    // PIN entry path and whether a hash is shown for comparison.
                    rv = Ga3CardApi.EPS_GetDeviceInfo(ppDevList[0], ref di, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }
                    int szStructSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_VERIFY_INFO));
                    IntPtr pInfo = IntPtr.Zero;
                    pInfo = Marshal.AllocHGlobal(szStructSize);
                    int nCountOfInfo = 0;
                    // The seal is verified against VERIFY_URL before any PIN step and its returned
                    // details are not read. The buffer is freed before rv is checked, so a failure
                    // does not leave it allocated.
                    rv = Ga3CardApi.EPS_SealVerify(VERIFY_URL, pszID, pInfo, ref nCountOfInfo, IntPtr.Zero, IntPtr.Zero, 0);
                    Marshal.FreeHGlobal(pInfo);
                    if (rv != 0)
                    {
                        goto ERR;
                    }

                    /// 尝试单次签名

                    UInt32 retryCount = 6;
                    // A cached PIN is tried once with no dialog; on success the interactive loop
                    // is skipped via NOCHECK, and a wrong cached PIN returns at once instead of
                    // falling through to the prompt, and is dropped so the next call prompts.
                    if (lastUserPinCode != null && lastUserPinCode != "")
                    {
                        rv = Ga3CardApi.EPS_VerifyPIN(ppDevList[0], lastUserPinCode, &retryCount, 0);
                        if (rv == 0)
                        {
                            goto NOCHECK;
                        }

                        else if (0xE0170044 == rv)    //如果是因为PIN码不正确，提示用户
                        {
                            MessageBox.Show("PIN码输入错误，剩余次数：" + retryCount.ToString() + "!\n");
                            string retStr = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retryCount.ToString() + "\"}";
                            lastUserPinCode = null;
                            rv = Ga3CardApi.EPS_Finalize(0);
                            return retStr;
                        }
                        else
                        {
                            goto ERR; //如果是其他错误直接返回

                        }
                    }
                    // The prompt loop matches the one in GetUkeyESeal, except that no
                    // hasVerifyPinCode flag is kept. A PIN is therefore checked on every call,
                    // either the cached one or a newly entered one.
                    while (retryCount > 0)
                    {
                        if (1 == di.bPinBoardSupport) //假如有PIN键盘
                        {
                            MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                            rv = Ga3CardApi.EPS_VerifyPIN(ppDevList[0], null, &retryCount, 0);
                        }
                        else
                        {
                            //没有PIN键盘则弹出输入PIN码对话框 
                            using (InputPinCodeForm dialog = new InputPinCodeForm())
                            {
                                dialog.TopMost = true;
                                dialog.m_passType = "请输入4至16位数字PIN码:";
                                if (dialog.ShowDialog() != DialogResult.OK)
                                {
                                    rv = Ga3CardApi.EPS_Finalize(0);
                                    return "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                                }

                                string userPinCode = dialog.LastUserPinCode;
                                // The same 4-to-16-digit rule applies, and a malformed entry
                                // re-prompts without calling the key.
                                if (!Regex.IsMatch(userPinCode, @"^[0-9]{4,16}$"))
                                {
                                    MessageBox.Show("PIN码格式错误");
                                    continue;
                                }
                                rv = Ga3CardApi.EPS_VerifyPIN(ppDevList[0], userPinCode, &retryCount, 0);

                                if (rv == 0)
                                {
                                    // The accepted PIN is cached, so the next signing or seal read
                                    // tries it first.
                                    lastUserPinCode = userPinCode;
                                }
                            }
                        }

                        if (rv == 0)
                        {
                            break;
                        }
                        else if (0xE0170044 == rv)    //如果是因为PIN码不正确，提示用户
                        {
                            // Cancel returns the remaining tries after finalizing; OK goes round
                            // the loop for another entry.
                            if (MessageBox.Show("PIN码输入错误，剩余次数：" + retryCount.ToString() + "!\n是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                            {
                                string retStr = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retryCount.ToString() + "\"}";
                                rv = Ga3CardApi.EPS_Finalize(0);
                                return retStr;
                            }
                        }
                        else
                        {
                            goto ERR;
                        }          //如果是其他错误直接返回
                    }
                // Reached by falling out of the prompt loop or by the goto after a cached PIN
                // succeeds; both lead into the same signing steps.
                NOCHECK:
                    string szTimestamp = null;
                    // An empty TIMESTAMP_URL leaves szTimestamp null, and null is what EPS_Sign
                    // receives in that case.
                    if (TIMESTAMP_URL.Length > 0)
                    {
                        szTimestamp = TIMESTAMP_URL;
                    }

                    byte[] bBlockDataFlag = new byte[1];

                    // One byte is read from the key's extension storage; a failure to read it
                    // aborts signing through ERR.
                    rv = Ga3CardApi.EPS_ReadExtFile(pszID, 2, 10000, bBlockDataFlag, (uint)bBlockDataFlag.Length, 0);
                    if (rv != 0)
                    {
                        goto ERR;
                    }
                    // A byte value of 1 selects sign type 2 and any other value keeps type 0; the
                    // chosen type is passed as the last argument of EPS_Sign.
                    uint uSignDataType = 0;
                    if (bBlockDataFlag[0] == 1)    //有签名分块签名，使用哈希值
                        uSignDataType = 2;

                    string szHash = "HASH：";
                    //比对
                    if (1 == di.bViewSupport)
                    {
                        // The comparison hash is shown only when the key has a display and type 0
                        // is in use; with type 2 nothing is shown before signing.
                        if (uSignDataType == 0)
                        {

                            // EPS_Digest writes into this 32-byte buffer and receives nLen by
                            // pointer, starting at the buffer's capacity.
                            byte[] hashData = new byte[32];
                            uint nLen = (uint)hashData.Length;
                            Ga3CardApi.EPS_CERT_INFO ci = new Ga3CardApi.EPS_CERT_INFO();
                            rv = Ga3CardApi.EPS_GetCertInfo(pszID, ref ci, 0);
                            if (rv == 0)
                            {
                                // The certificate info is marshalled into unmanaged memory for
                                // EPS_Digest and freed right after the call. A failure in
                                // GetCertInfo or Digest only skips the display; signing still goes
                                // ahead.
                                int certInfoSize = Marshal.SizeOf(typeof(Ga3CardApi.EPS_CERT_INFO));
                                IntPtr pCertInfo = IntPtr.Zero;
                                pCertInfo = Marshal.AllocHGlobal(certInfoSize);
                                Marshal.StructureToPtr(ci, pCertInfo, false);
                                rv = Ga3CardApi.EPS_Digest(toSigData, (uint)toSigData.Length, hashData, &nLen, pCertInfo, docAttr, 0);
                                Marshal.FreeHGlobal(pCertInfo);

                                if (rv == 0)
                                {
                                    // Only bytes 16 to 31 are shown, as two uppercase hex digits
                                    // each, so the prompt carries 32 hex characters after the HASH
                                    // prefix. For example, a byte of 0x0A appears as "0A".
                                    for (uint i = 16; i < 32; i++)
                                    {
                                        szHash += hashData[i].ToString("X2");
                                    }
                                    infoTip = "请比对字符串\"" + szHash + "\",与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮";
                                    // The message box blocks until it is dismissed, so EPS_Sign
                                    // runs only after the user has seen the string to compare.
                                    MessageBox.Show(szHash + "\r\n请点击确定后，比对以上字符串与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮");
                                }
                            }
                        }
                    }


                    Ga3CardApi.EPS_SIGNATURE_INFO sinfo = new Ga3CardApi.EPS_SIGNATURE_INFO();
                    // The full toSigData is passed for both sign types, together with docAttr, and
                    // uSignDataType carries the type chosen above.
                    rv = Ga3CardApi.EPS_Sign(szTimestamp, pszID, toSigData, (uint)toSigData.Length, docAttr, ref sinfo, IntPtr.Zero, IntPtr.Zero, uSignDataType);
                    if (rv != 0)
                    {
                        goto ERR;
                    }
                    // The filled EPS_SIGNATURE_INFO is marshalled to raw bytes and Base64-encoded;
                    // ESealVerify reads those same bytes back as storeData.
                    string szSignatureInfoB64 = Convert.ToBase64String(Struct2Bytes(sinfo));
                    string szRetData = "{\"Code\":" + (0).ToString() + ", \"Reason\":\"签章成功\", \"SignatureInfoB64\":\"" + szSignatureInfoB64 + "\"}";
                    rv = Ga3CardApi.EPS_Finalize(0);
                    return szRetData;
                }
            }
            catch (Exception es)
            {
                // As in the other methods, exceptions are logged and returned as Code -1 after the
                // library is finalized.
                MyLog.WritLog("ESealUkeySign,读取三所电子印章异常:" + es.Message);
                rv = Ga3CardApi.EPS_Finalize(0);
                return "{\"Code\":-1, \"Reason\":\"签章失败:" + es.Message + "\"}";
            }
        ERR:
            string szError = Ga3CardApi.EPS_GetLastErrString(rv);
            string szErrData = "{\"Code\":-1, \"Reason\":\"签章失败:" + szError + "\"}";
            rv = Ga3CardApi.EPS_Finalize(0);
            return szErrData;
        }


        /// <summary>
        /// Copies the first Marshal.SizeOf(type) bytes into unmanaged memory and marshals them into
        /// a new instance of type; any extra bytes are ignored. An array shorter than that size
        /// makes Marshal.Copy throw before any structure is built.
        /// </summary>
        public static object Bytes2Struct(byte[] bytes, Type type)
        {
            int size = Marshal.SizeOf(type);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, buffer, size);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// UKey验证数据
        /// { "Code":0, "Reason":"验证成功,文件未被修改"},
        /// { "Code":1, "Reason":"验证失败"},
        /// { "Code":-1, "Reason":"验证失败"},
        /// </summary>
        /// <param name="toSigData"></param>
        /// <param name="docAttr"></param>
        /// <param name="storeData"></param>
        /// <returns></returns>
        public static unsafe string ESealVerify(byte[] toSigData, string docAttr, byte[] storeData)
        {
            // Checks storeData, the signature bytes produced by ESealUkeySign, against toSigData
            // in two steps. First, a fresh digest of toSigData must equal 32 bytes stored inside
            // storeData; then EPS_VerifySignature must report success. A digest mismatch gives
            // Code -1 through ERR, while a failed signature check gives Code 1.
            string ret = "{\"Code\":-1, \"Reason\":\"签署失败\"}";
            uint rv = 0;

            try
            {
                rv = Ga3CardApi.EPS_Initialize(0);
                if (rv != 0)
                {
                    goto ERR;
                }

                //签署数据的Hash值
                byte[] hashData = new byte[32];
                uint nLen = (uint)hashData.Length;
                // IntPtr.Zero is passed where ESealUkeySign supplies the certificate info to
                // EPS_Digest.
                rv = Ga3CardApi.EPS_Digest(toSigData, (uint)toSigData.Length, hashData, &nLen, IntPtr.Zero, docAttr, 0);
                if (rv != 0)
                {
                    goto ERR;
                }

                //比较签名Hash和摘要
                if (Convert.ToBase64String(hashData) != Convert.ToBase64String(storeData, 204, 32))
                {
                    // Bytes 204 through 235 of storeData are taken as the stored hash and compared
                    // through their Base64 strings; a mismatch sets a fixed code whose text ERR
                    // reports. A storeData shorter than 236 bytes makes Convert throw, and the
                    // catch block reports that.
                    rv = 0xE0170032;

                    goto ERR;
                }

                //验证签名
                int verifyResult = 0;
                // The same bytes are rebuilt into EPS_SIGNATURE_INFO for the native check.
                Ga3CardApi.EPS_SIGNATURE_INFO signInfo = (Ga3CardApi.EPS_SIGNATURE_INFO)Bytes2Struct(storeData, typeof(Ga3CardApi.EPS_SIGNATURE_INFO));

                rv = Ga3CardApi.EPS_VerifySignature(ref signInfo, &verifyResult, IntPtr.Zero, IntPtr.Zero, 0);
                // The outcome comes from verifyResult, not from rv; rv only supplies the error
                // text when verifyResult is 0.
                if (verifyResult == 0)
                {
                    ret = "{\"Code\":" + (1).ToString() + ", \"Reason\":\"验证失败:" + Ga3CardApi.EPS_GetLastErrString(rv) + "\"}";
                }
                else
                {
                    ret = "{\"Code\":" + (0).ToString() + ", \"Reason\":\"验证成功,文件未被修改\"}";
                }

                rv = Ga3CardApi.EPS_Finalize(0);

                return ret;
            }
            catch (Exception es)
            {
                MyLog.WritLog("ESealVerify,读取三所电子印章异常:" + es.Message);
                rv = Ga3CardApi.EPS_Finalize(0);

                ret = "{\"Code\":-1, \"Reason\":\"验证失败:" + es.Message + "\"}";
                return ret;
            }
        ERR:
            string szError = Ga3CardApi.EPS_GetLastErrString(rv);
            ret = "{\"Code\":-1, \"Reason\":\"验证失败:" + szError + "\"}";

            rv = Ga3CardApi.EPS_Finalize(0);
            return ret;
        }


        /// <summary>
        /// UKey摘要数据
        /// { "Code":0, "Reason":"哈希摘要成功", "HashB64":"..."},摘要数据的base64编码
        /// { "Code":-1, "Reason":"摘要失败，原因"}
        /// </summary>
        /// <param name="toSigData"></param>
        /// <param name="docAttr"></param>
        /// <returns></returns>
        public static unsafe string ESealDigest(byte[] toSigData, string docAttr)
        {
            // Returns the Base64 form of the 32-byte digest EPS_Digest produces for toSigData and
            // docAttr, with no key enumeration or PIN step. A 32-byte hash always encodes to a
            // 44-character Base64 string.
            uint rv = 0;
            try
            {
                rv = Ga3CardApi.EPS_Initialize(0);
                byte[] hashData = new byte[32];
                uint nLen = (uint)hashData.Length;
                rv = Ga3CardApi.EPS_Digest(toSigData, (uint)toSigData.Length, hashData, &nLen, IntPtr.Zero, docAttr, 0);
                if (rv != 0)
                {
                    goto ERR;
                }

                // hashData is encoded whole, so all 32 bytes appear in HashB64 whatever nLen holds
                // after the call.
                string hashB64 = Convert.ToBase64String(hashData);
                string szRetData = "{\"Code\":" + (0).ToString() + ", \"Reason\":\"哈希摘要成功\", \"HashB64\":\"" + hashB64 + "\"}";
                rv = Ga3CardApi.EPS_Finalize(0);
                return szRetData;
            }
            catch (Exception es)
            {
                MyLog.WritLog("ESealDigest,读取三所电子印章异常:" + es.Message);
                rv = Ga3CardApi.EPS_Finalize(0);
                return "{\"Code\":-1, \"Reason\":\"三所电子印章,哈希摘要失败:" + es.Message + "\"}";
            }
        ERR:
            string szError = Ga3CardApi.EPS_GetLastErrString(rv);
            // The decimal error code and its text are both reported, then the session is closed.
            string szErrData = "{\"Code\":-1, \"Reason\":\"三所电子印章哈希摘要失败,错误代码:" + rv.ToString() + ",错误信息:" + szError + "\"}";
            rv = Ga3CardApi.EPS_Finalize(0);
            return szErrData;
        }




    }
}
