/*
 * Wraps a native seal-device library, Ga3CardApi, for a USB key: it lists keys, reads their
 * certificate and seal data, signs data, computes digests and verifies stored signatures. Each
 * public operation brackets its native calls with EPS_Initialize and EPS_Finalize and returns a
 * hand-built JSON string with a Code and a Reason, where -1 marks failure. A nonzero native status
 * jumps to a shared failed label, which turns it into text through EPS_GetLastErrString and then
 * finalizes; exceptions are logged and finalized in catch. Static fields hold the verification and
 * timestamp endpoints and a PIN state shared by GetUkeyESeal and ESealUkeySign, so a PIN accepted
 * once can be reused by later calls in the same process. Struct2Bytes and Bytes2Struct convert the
 * signature structure so that ESealUkeySign output can be passed back into ESealVerify.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static Ga3CardApi;
using System.Runtime.InteropServices;
using Zalriza.Common;
using Zalriza.SESeal.asn1;
using Zalriza.SESeal;
using Zalriza.SESeal.Common;

namespace Zalriza.Ga3ESeal
{
    public class ESealOper
    {
        /// <summary>
        /// Host and port string passed as the first argument to every EPS_SealVerify call; it is
        /// public and mutable, so callers can change it before an operation.
        /// </summary>
        public static string VERIFY_URL = "203.0.113.10:8092";
        /// <summary>
        /// ESealUkeySign hands this to EPS_Sign only when it is non-empty; an empty string makes it
        /// pass null as the timestamp argument.
        /// </summary>
        public static string TIMESTAMP_URL = "203.0.113.10:8094";
        /// <summary>
        /// Holds the last PIN the device accepted at a prompt. GetUkeyESeal and ESealUkeySign try
        /// it before prompting, and both reset it to null when the device rejects it with the
        /// status that reports remaining retries.
        /// </summary>
        public static string lastUserPinCode = null;
        /// <summary>
        /// Set true by GetUkeyESeal after a successful PIN check; while it is true, that method
        /// skips PIN verification entirely. ESealUkeySign neither reads nor sets it.
        /// </summary>
        public static bool hasVerifyPinCode = false;
        /// <summary>
        /// Holds the hash-comparison instruction that ESealUkeySign builds for devices with a
        /// display; nothing here clears it, so it keeps the last message.
        /// </summary>
        public static string infoTip = "";

        /// <summary>
        /// Lists every inserted key with its certificate fields and seal data, without asking for a
        /// PIN. On success Code is the number of keys found rather than 0, and Data holds the
        /// serialized UKeyInfo list; with no key Code is 0. A failing native call for any one key
        /// sends the whole listing to the failed path, so no partial list is returned.
        /// </summary>
        public unsafe static string UsbKeyIsEnable()
        {
            string RetStr = "{\"Code\":-1, \"Reason\":\"获取失败\"}";

            uint ret = 0;

            try {
                ret = Ga3CardApi.EPS_Initialize(0);
                if (ret != 0)
                    goto failed;

                IntPtr Ptr = IntPtr.Zero;
                Ptr = Marshal.AllocHGlobal(65536);

                uint deviceCount = 0;

                char** list = null;
                // The library returns the names through the out pointer as an array of deviceCount
                // native strings; the loop reads only that many entries.
                ret = Ga3CardApi.EPS_GetDeviceList(&list, ref deviceCount, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                Marshal.FreeHGlobal(Ptr);
                if (ret != 0) {
                    goto failed;
                }

                List<UKeyInfo> useTable = new List<UKeyInfo>();
                for (int i = 0; i < deviceCount; ++i) {
                    // Pointer arithmetic picks the i-th device name, and the same native pointer
                    // is passed to every per-device call below.
                    char* devName = *(list + i);
                    UKeyInfo ukInfo = new UKeyInfo();
                    ukInfo.UKeyCSP = "Ga3ESeal";
                    ukInfo.UKeyDevName="";
                    ukInfo.ContainerInfos = new List<Zalriza.SESeal.ContainerInfo>();


                    ContainerInfo cInfo = new ContainerInfo();

                    EPS_DEVICE_INFO DeviceInfo = new EPS_DEVICE_INFO();
                    ret = Ga3CardApi.EPS_GetDeviceInfo(devName, ref DeviceInfo, 0);
                    if (ret != 0)
                        goto failed;

                    EPS_CERT_INFO CertInfo = new EPS_CERT_INFO();
                    ret = Ga3CardApi.EPS_GetCertInfo(devName, ref CertInfo, 0);
                    if (ret != 0)
                        goto failed;
                    // The raw certificate bytes are parsed as X.509 so the standard accessors can
                    // fill the container fields; a blob that cannot be parsed throws and ends in
                    // catch.
                    System.Security.Cryptography.X509Certificates.X509Certificate2 cert1 = new System.Security.Cryptography.X509Certificates.X509Certificate2(CertInfo.pbCert);

                    cInfo.CertDataBase64 = (Convert.ToBase64String(cert1.RawData));
                    cInfo.PublicKey = (cert1.GetPublicKeyString());
                    cInfo.CertSN = (cert1.SerialNumber);
                    cInfo.Issuer = (cert1.Issuer);
                    cInfo.Subject = (cert1.Subject);
                    cInfo.SubjectName = (cert1.SubjectName.Name);
                    cInfo.SignatureAlgorithm = (cert1.SignatureAlgorithm.ToString());
                    cInfo.IssuerName = (cert1.IssuerName.Name);
                    cInfo.BeginVaildDate = (cert1.NotBefore.ToShortDateString());
                    cInfo.EndVaildDate = (cert1.NotAfter.ToShortDateString());
                    ukInfo.ContainerInfos.Add(cInfo);

                    int m_Size = Marshal.SizeOf(typeof(EPS_VERIFY_INFO));
                    IntPtr m_Ptr = IntPtr.Zero;
                    m_Ptr = Marshal.AllocHGlobal(m_Size);
                    int len = 0;
                    // The result is read back from m_Ptr as an EPS_VERIFY_INFO, which is why the
                    // buffer is sized with Marshal.SizeOf of that struct.
                    ret = Ga3CardApi.EPS_SealVerify(VERIFY_URL, devName, (m_Ptr), ref len, (IntPtr)0, (IntPtr)0, 0);
                    if (ret != 0)
                        goto failed;

                    EPS_VERIFY_INFO VerifyInfo = new EPS_VERIFY_INFO();
                    VerifyInfo = (EPS_VERIFY_INFO)Marshal.PtrToStructure(m_Ptr, typeof(EPS_VERIFY_INFO));
                    Marshal.FreeHGlobal(m_Ptr);
                    // Only the first dwPicCompressLen bytes of the image field are kept; a length
                    // larger than the field makes Array.Copy throw.
                    byte[] imgData = new byte[VerifyInfo.dwPicCompressLen];
                    Array.Copy(VerifyInfo.pbPicCompress, imgData, VerifyInfo.dwPicCompressLen);

                    // szSealSpec is split on '/', and the two numbers are used as width and
                    // height, each twice in the template; for example "40/40" gives szSize {40,
                    // 40}. A non-numeric part makes float.Parse throw, and a spec with no slash
                    // makes szSize[1] throw.
                    string[] size=VerifyInfo.szSealSpec.Split('/');
                    float[] szSize = System.Array.ConvertAll(size, s => float.Parse(s));

                    // 三所印章转图片类型
                    String sealImageBase64 = Convert.ToBase64String(imgData);
                    String signerCertData = "<cert>" + cInfo.CertDataBase64 + "</cert>";

                    // string.Format fills the template's numbered placeholders by position, so the
                    // argument order must match the template that SESealOper returns for
                    // "ga3eseal". Here the validity dates come from the parsed certificate,
                    // formatted yyyy-MM-dd HH:mm:ss.
                    String sealInfoXmlSchma = SESealOper.GetSealInfoDataFormat("ga3eseal");
                    
                    String sealInfoXmlStr = string.Format(sealInfoXmlSchma, CertInfo.szSeID, VerifyInfo.szSealTypeCode, 
                        VerifyInfo.szSealName, "", signerCertData,
                        VerifyInfo.szProductDate, cert1.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"),
                        cert1.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"), "1", "png", sealImageBase64,szSize[0],szSize[1], VerifyInfo.szSealSerial,
                         VerifyInfo.szSealName, VerifyInfo.szApprovalCompanyNameChs, VerifyInfo.szApprovalDate, VerifyInfo.szUserCompanyNameChs,
                         VerifyInfo.szSocialCredit, VerifyInfo.szPersonName, szSize[0], szSize[1], "","","");

                    ukInfo.sealInfo = new SESSealInfo();

                    // The filled XML is parsed into the SESSealInfo that is serialized together
                    // with the key entry.
                    ukInfo.sealInfo.LoadByXMLString(sealInfoXmlStr);

                    useTable.Add(ukInfo);
                }
                // Only Data goes through JsonConvert; the rest of the envelope is concatenated by
                // hand.
                if(useTable.Count>0)
                    RetStr = "{\"Code\":" + useTable.Count + ", \"Reason\":\"成功\", \"Data\":" + JsonConvert.SerializeObject(useTable) + "}";
                else
                    RetStr = "{\"Code\":" + 0 + ", \"Reason\":\"没有UKey插入\"}";

                ret = Ga3CardApi.EPS_Finalize(0);
            }
            catch (Exception ex) {
                MyLog.WritLog("UsbKeyIsEnable,读取三所电子印章异常:" + ex.Message);
                Ga3CardApi.EPS_Finalize(0);
                RetStr = "{\"Code\":-1, \"Reason\":\"获取失败:" + ex.Message + "\"}";
                return RetStr;
            }

            return RetStr;
        // Any nonzero status lands here. The error text is taken while ret still holds the failing
        // status, before EPS_Finalize overwrites it.
        failed:
            string errStr = Ga3CardApi.EPS_GetLastErrString(ret);
            ret = Ga3CardApi.EPS_Finalize(0);
            RetStr = "{\"Code\":-1, \"Reason\":\"获取失败:" + errStr + "\"}";
            return RetStr;
        }

        /// <summary>
        /// Returns only the Base64 certificate of a single inserted key. Exactly one key gives Code
        /// 0 with CertB64. More than one key also gives Code 0 but with no CertB64 field, so
        /// callers must check for the field and not just the code. No key gives -1.
        /// </summary>
        public unsafe static string GetUsbKeySignCert()
        {
            string RetStr = "{\"Code\":-1, \"Reason\":\"获取失败\"}";

            uint ret = 0;

            try
            {
                ret = Ga3CardApi.EPS_Initialize(0);
                if (ret != 0)
                    goto failed;

                IntPtr Ptr = IntPtr.Zero;
                Ptr = Marshal.AllocHGlobal(65536);

                uint deviceCount = 0;

                char** list = null;
                ret = Ga3CardApi.EPS_GetDeviceList(&list, ref deviceCount, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                Marshal.FreeHGlobal(Ptr);
                if (ret != 0)
                {
                    goto failed;
                }


                // 能够识别出只有一个UsbKey实例才继续,此处为兼容客户机单UsbKey证书验证问题
                if (deviceCount == 1)
                {
                    // UsbKey的设备名
                    char* devName = *(list);
                    EPS_CERT_INFO CertInfo = new EPS_CERT_INFO();


                    ret = Ga3CardApi.EPS_GetCertInfo(devName, ref CertInfo, 0);
                    if (ret != 0)
                        goto failed;


                    // Re-encodes the parsed certificate's RawData as Base64, so the returned
                    // CertB64 is the DER form seen by X509Certificate2.
                    System.Security.Cryptography.X509Certificates.X509Certificate2 cert1 = new System.Security.Cryptography.X509Certificates.X509Certificate2(CertInfo.pbCert);

                    string certStr = (Convert.ToBase64String(cert1.RawData));


                    RetStr = "{\"Code\":" + 0 + ", \"Reason\":\"成功\", \"CertB64\":\"" + certStr + "\"}";
                }
                else if (deviceCount > 1)
                    RetStr = "{\"Code\":" + 0 + ", \"Reason\":\"一次只能插入一个UsbKey\"}";
                else
                    RetStr = "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";


                ret = Ga3CardApi.EPS_Finalize(0);
            }
            catch (Exception ex)
            {
                MyLog.WritLog("GetUsbKeySignCert,读取三所电子印章异常:" + ex.Message);
                Ga3CardApi.EPS_Finalize(0);
                RetStr = "{\"Code\":-1, \"Reason\":\"获取失败:" + ex.Message + "\"}";
                return RetStr;
            }

            return RetStr;
            failed:
            string errStr = Ga3CardApi.EPS_GetLastErrString(ret);

            RetStr = "{\"Code\":-1, \"Reason\":\"获取失败:" + errStr + "\"}";

            ret = Ga3CardApi.EPS_Finalize(0);
            return RetStr;
        }


        /// <summary>
        /// Reads the single inserted key's certificate and seal, verifying the PIN first unless
        /// hasVerifyPinCode is already true. On success Code is 0, and the result carries SealId,
        /// CertSN, CertB64 and xmlSESeal. Native failures put the numeric status into Reason, which
        /// the other methods in this class do not do.
        /// </summary>
        public unsafe static string GetUkeyESeal()
        {
            string RetStr = "{\"Code\":-1, \"Reason\":\"获取三所电子印章失败,请检查网络是否正常.\"}";

            uint ret = 0;

            try
            {
                ret = Ga3CardApi.EPS_Initialize(0);
                if (ret != 0)
                    goto failed;

                IntPtr Ptr = IntPtr.Zero;
                Ptr = Marshal.AllocHGlobal(65536);

                uint deviceCount = 0;

                char** list = null;
                ret = Ga3CardApi.EPS_GetDeviceList(&list, ref deviceCount, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                Marshal.FreeHGlobal(Ptr);
                if (ret != 0)
                {
                    goto failed;
                }

                // 一次只能插入一个UsbKey
                if (deviceCount > 1)
                {
                    // More than one key is turned into a fixed status, so the failed path reports
                    // the library's own text for it.
                    ret = 0xE0170027;
                    goto failed;
                }
                // No key bypasses failed, so Reason is a plain message with no status code.
                if (deviceCount == 0)
                {
                    ret = Ga3CardApi.EPS_Finalize(0);
                    RetStr = "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
                    return RetStr;
                }

                // UsbKey的设备名
                char* devName = *(list);

                EPS_DEVICE_INFO DeviceInfo = new EPS_DEVICE_INFO();
                ret = Ga3CardApi.EPS_GetDeviceInfo(devName, ref DeviceInfo, 0);
                if (ret != 0)
                    goto failed;

                EPS_CERT_INFO CertInfo = new EPS_CERT_INFO();


                ret = Ga3CardApi.EPS_GetCertInfo(devName, ref CertInfo, 0);
                if (ret != 0)
                    goto failed;


                System.Security.Cryptography.X509Certificates.X509Certificate2 cert1 = new System.Security.Cryptography.X509Certificates.X509Certificate2(CertInfo.pbCert);

                string certStr = (Convert.ToBase64String(cert1.RawData));
                string publicKey = (cert1.GetPublicKeyString());
                string certSN = (cert1.SerialNumber);
                string issuer = (cert1.Issuer);
                string subject = (cert1.Subject);
                string Name = (cert1.SubjectName.Name);
                string SignatureAlgorithm = (cert1.SignatureAlgorithm.ToString());
                string issuerName = (cert1.IssuerName.Name);
                string BeginVaildDate = (cert1.NotBefore.ToShortDateString());
                string EndVaildDate = (cert1.NotAfter.ToShortDateString());

                // retryCount is passed by pointer to EPS_VerifyPIN, so the device can update it;
                // the prompt loop below runs only while it is nonzero.
                uint retryCount = 7;

                // A cached PIN is tried once without prompting. If it is rejected, the call
                // returns at once instead of falling back to the prompt, and the cached value
                // is dropped so the next call prompts.
                if (lastUserPinCode != null && lastUserPinCode != "" && !hasVerifyPinCode)
                {
                    ret = Ga3CardApi.EPS_VerifyPIN(*(list), lastUserPinCode, &retryCount, 0);
                    if (ret != 0)
                    {
                        hasVerifyPinCode = false;
                        // This status is handled by showing the remaining retry count and clearing
                        // the cached PIN; any other status goes to failed.
                        if ((0xE0170044) == ret)
                        {
                            MessageBox.Show("PIN码输入错误，剩余次数：" + retryCount.ToString() + "!\n");
                            lastUserPinCode = null;

                            RetStr = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retryCount.ToString() + "\"}";
                            ret = Ga3CardApi.EPS_Finalize(0);
                            return RetStr;
                        }
                        else
                            goto failed;
                    }
                    else
                    {
                        hasVerifyPinCode = true;
                    }

                } else  if (!hasVerifyPinCode){

                    // The prompt loop runs only when no cached PIN exists and the session is not
                    // yet verified; when hasVerifyPinCode is already true, neither branch runs.
                    while (retryCount != 0)
                    {
                        // 检查是否支持密码充键盘
                        if (1 == DeviceInfo.bPinBoardSupport)
                        {
                            // With a PIN pad the device collects the PIN itself, so null is
                            // passed, and the message box only tells the user when to start
                            // typing.
                            MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                            ret = Ga3CardApi.EPS_VerifyPIN(*(list), null, &retryCount, 0);
                        }
                        else

                        { 
                            // The using block disposes the form on every exit path, including the
                            // return on cancel and the continue on bad format.
                            using (InputPinCodeForm inputPinCode = new InputPinCodeForm())
                            {
                                inputPinCode.TopMost = true;

                                inputPinCode.m_passType = "请输入4至16位数字PIN码:";

                                // Cancelling returns at once and leaves lastUserPinCode and
                                // hasVerifyPinCode as they were.
                                if (inputPinCode.ShowDialog() != DialogResult.OK)
                                {
                                    ret = Ga3CardApi.EPS_Finalize(0);
                                    RetStr = "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                                    return RetStr;
                                }

                                string pinValue = inputPinCode.LastUserPinCode;
                                // 4~16字节数字
                                if(!Regex.IsMatch(pinValue, @"^[0-9]{4,16}$"))
                                {
                                    // Input such as "12a4" or "123" is rejected before any device
                                    // call, and continue shows the prompt again; the device is not
                                    // called, so this is not counted as a device attempt.
                                    MessageBox.Show("PIN码格式错误");
                                    continue;
                                }       


                                ret = Ga3CardApi.EPS_VerifyPIN(*(list), pinValue, &retryCount, 0);

                                if (ret == 0)
                                {
                                    // Only a PIN the device accepted is cached for later calls.
                                    lastUserPinCode = pinValue;
                                    hasVerifyPinCode = true;
                                }
                            }
                           
                        }

                        // Both input paths end here, so the PIN-pad and dialog results are handled
                        // the same way.
                        if (ret == 0)
                        {
                            // 验证成功退出
                            hasVerifyPinCode = true;
                            break;
                        }
                        else if ((0xE0170044) == ret)
                        {
                            // A wrong PIN with retries left lets the user try again, which
                            // continues the loop, or cancel, which returns the remaining count in
                            // Reason.
                            hasVerifyPinCode = false;

                            DialogResult result = MessageBox.Show("PIN码输入错误，剩余次数：" + retryCount.ToString() + "!\n" + "是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                            if (result == DialogResult.Cancel)
                            {
                                RetStr = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retryCount.ToString() + "\"}";
                                ret = Ga3CardApi.EPS_Finalize(0);
                                return RetStr;
                            }
                        }
                        else
                        {
                            // Any other status, such as a locked or removed device, ends the
                            // operation through failed.
                            hasVerifyPinCode = false;

                            goto failed;
                        } 
                        
                    }
                }


                int m_Size = Marshal.SizeOf(typeof(EPS_VERIFY_INFO));
                IntPtr m_Ptr = IntPtr.Zero;
                m_Ptr = Marshal.AllocHGlobal(m_Size);
                int len = 0;
                // Runs only after the PIN step, so the seal data is fetched from a key whose PIN
                // was checked in this call or earlier in the session.
                ret = Ga3CardApi.EPS_SealVerify(VERIFY_URL, devName, (m_Ptr), ref len, (IntPtr)0, (IntPtr)0, 0);
                if (ret != 0)
                    goto failed;

                EPS_VERIFY_INFO VerifyInfo = new EPS_VERIFY_INFO();
                VerifyInfo = (EPS_VERIFY_INFO)Marshal.PtrToStructure(m_Ptr, typeof(EPS_VERIFY_INFO));
                Marshal.FreeHGlobal(m_Ptr);

                byte[] imgData = new byte[VerifyInfo.dwPicCompressLen];
                Array.Copy(VerifyInfo.pbPicCompress, imgData, VerifyInfo.dwPicCompressLen);

                string[] size = VerifyInfo.szSealSpec.Split('/');
                float[] szSize = System.Array.ConvertAll(size, s => float.Parse(s));

                // The compressed image bytes are Base64-encoded for the template's image
                // placeholder, and the template is told the format is png.
                byte[] imgData1 = new byte[VerifyInfo.dwPicCompressLen];
                Array.Copy(VerifyInfo.pbPicCompress, imgData1, VerifyInfo.dwPicCompressLen);


                // 三所印章转图片类型
                String sealImageBase64 = Convert.ToBase64String(imgData1);
                String signerCertData = "<cert>" + certStr + "</cert>";

                String sealInfoXmlSchma = SESealOper.GetSealInfoDataFormat("ga3eseal");

                // Unlike UsbKeyIsEnable, the validity dates passed here are CertInfo.timeStart and
                // timeEnd as the device reports them, not the parsed certificate dates.
                String sealInfoXmlStr = string.Format(sealInfoXmlSchma, CertInfo.szSeID, VerifyInfo.szSealTypeCode,
                    VerifyInfo.szSealName, "", signerCertData,
                    VerifyInfo.szProductDate, CertInfo.timeStart,
                    CertInfo.timeEnd, "1", "png", sealImageBase64, szSize[0], szSize[1], VerifyInfo.szSealSerial,
                     VerifyInfo.szSealName, VerifyInfo.szApprovalCompanyNameChs, VerifyInfo.szApprovalDate, VerifyInfo.szUserCompanyNameChs,
                     VerifyInfo.szSocialCredit, VerifyInfo.szPersonName, szSize[0], szSize[1], "", "", "");

                // JsonConvert.ToString quotes and escapes the XML, so quotes and newlines inside
                // it keep the JSON valid; the other fields are inserted raw.
                RetStr = "{\"Code\":" + 0 + ", \"Reason\":\"成功\", \"SealId\":\"" + CertInfo.szSeID + "\", \"CertSN\":\"" + certSN + "\", \"CertB64\":\"" + certStr + "\", \"xmlSESeal\":" + JsonConvert.ToString(sealInfoXmlStr) + "}";


                ret = Ga3CardApi.EPS_Finalize(0);
            }
            catch (Exception ex)
            {
                MyLog.WritLog("GetUkeyESeal,读取三所电子印章异常:" + ex.Message);
                Ga3CardApi.EPS_Finalize(0);
                // Newlines in the exception message are replaced with spaces so the Reason string
                // stays on one line inside the JSON.
                RetStr = "{\"Code\":-1, \"Reason\":\"GetUkeyESeal,读取三所电子印章异常:" + ex.Message.Replace("\r\n", " ") + "\"}";
                return RetStr;
            }

            return RetStr;
            // The unsigned status is added to Reason in decimal, followed by the library's error
            // text.
            failed:
            string errStr = Ga3CardApi.EPS_GetLastErrString(ret);

            RetStr = "{\"Code\":-1, \"Reason\":\"获取三所电子印章失败,错误代码:" + ret + ",错误提示:" + errStr + "\"}";

            ret = Ga3CardApi.EPS_Finalize(0);
            return RetStr;
        }

        /// <summary>
        /// Copies any marshalable struct into a byte array of exactly Marshal.SizeOf bytes through
        /// a temporary unmanaged buffer, which the finally block frees even if marshalling throws.
        /// Its output is the blob that Bytes2Struct reads back, so both must use the same struct
        /// layout.
        /// </summary>
        public static byte[] Struct2Bytes(object structObj)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(structObj);

            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);

            try
            {
                //将结构体拷到分配好的内存空间
                Marshal.StructureToPtr(structObj, structPtr, false);

                //创建byte数组
                byte[] bytes = new byte[size];

                //从内存空间拷到byte数组
                Marshal.Copy(structPtr, bytes, 0, size);

                //返回byte数组
                return bytes;
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
        }

       /// <summary>
       /// Signs toSigData with docAttr using the single inserted key, and returns the resulting
       /// EPS_SIGNATURE_INFO bytes as Base64 in SignatureInfoB64. The steps are a seal check, PIN
       /// verification with the cached PIN first, reading a device flag that sets the attribute
       /// count, an optional on-screen hash confirmation, and then EPS_Sign with the same docAttr
       /// and attribute count.
       /// </summary>
       public unsafe static string ESealUkeySign(byte[] toSigData, string docAttr)
        {
            string RetStr = "{\"Code\":-1, \"Reason\":\"签章失败\"}";

            uint ret = 0;

            try
            {
                ret = Ga3CardApi.EPS_Initialize(0);
                if (ret != 0)
                    goto failed;


                IntPtr Ptr = IntPtr.Zero;
                Ptr = Marshal.AllocHGlobal(65536);

                uint deviceCount = 0;

                char** list = null;
                ret = Ga3CardApi.EPS_GetDeviceList(&list, ref deviceCount, (uint)Ga3CardApi.EPS_DEVICE_TYPE.DEVICE_TYPE_UKEY);
                Marshal.FreeHGlobal(Ptr);
                if (ret != 0)
                {
                    goto failed;
                }

                // 一次只能插入一个UsbKey
                if (deviceCount > 1)
                {
                    ret = 0xE0170027;
                    goto failed;
                }
                if (deviceCount == 0)
                {
                    ret = Ga3CardApi.EPS_Finalize(0);
                    RetStr = "{\"Code\":-1, \"Reason\":\"没有UKey插入\"}";
                    return RetStr;
                }

                // UsbKey的设备名
                char* devName = *(list);

                EPS_DEVICE_INFO DeviceInfo = new EPS_DEVICE_INFO();
                ret = Ga3CardApi.EPS_GetDeviceInfo(*(list), ref DeviceInfo, 0);
                if (ret != 0)
                    goto failed;

                int m_Size = Marshal.SizeOf(typeof(EPS_VERIFY_INFO));
                IntPtr m_Ptr = IntPtr.Zero;
                m_Ptr = Marshal.AllocHGlobal(m_Size);
                int len = 0;
                // The verify output is discarded and its buffer freed at once; only a successful
                // status is needed before moving on to the PIN.
                ret = Ga3CardApi.EPS_SealVerify(VERIFY_URL, devName, (m_Ptr), ref len, (IntPtr)0, (IntPtr)0, 0);
                Marshal.FreeHGlobal(m_Ptr);
                if (ret != 0)
                    goto failed;

                // The starting value only decides whether the prompt loop is entered; the device
                // updates it after each attempt.
                uint retryCount = 6;

                // Unlike GetUkeyESeal, the cached PIN is checked again on every signing, whatever
                // hasVerifyPinCode says, and a rejection returns without showing the prompt.
                if (lastUserPinCode != null && lastUserPinCode != "")
                {
                    ret = Ga3CardApi.EPS_VerifyPIN(*(list), lastUserPinCode, &retryCount, 0);
                    if (ret != 0)
                    {
                        if ((0xE0170044) == ret)
                        {
                            MessageBox.Show("PIN码输入错误，剩余次数：" + retryCount.ToString() + "!\n");
                            lastUserPinCode = null;

                            RetStr = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retryCount.ToString() + "\"}";
                            ret = Ga3CardApi.EPS_Finalize(0);
                            return RetStr;
                        }
                        else
                            goto failed;
                    }

                } else
                {

                    // Same prompt loop as in GetUkeyESeal, except that it never touches
                    // hasVerifyPinCode.
                    while (retryCount != 0)
                    {
                        // 检查是否支持密码充键盘
                        if (1 == DeviceInfo.bPinBoardSupport)
                        {
                            MessageBox.Show("请点击确定后，在设备上输入PIN码...");
                            ret = Ga3CardApi.EPS_VerifyPIN((*list), null, &retryCount, 0);
                        }
                        else
                        {
                            using (InputPinCodeForm inputPinCode = new InputPinCodeForm())
                            {
                                inputPinCode.TopMost = true;
                                inputPinCode.m_passType = "请输入4至16位数字PIN码:";
                                if (inputPinCode.ShowDialog() != DialogResult.OK)
                                {
                                    ret = Ga3CardApi.EPS_Finalize(0);
                                    RetStr = "{\"Code\":-1, \"Reason\":\"用户取消操作\"}";
                                    return RetStr;
                                }

                                string pinValue = inputPinCode.LastUserPinCode;
                                // 4~16字节数字
                                if (!Regex.IsMatch(pinValue, @"^[0-9]{4,16}$"))
                                {
                                    MessageBox.Show("PIN码格式错误");
                                    continue;
                                }

                                ret = Ga3CardApi.EPS_VerifyPIN(*(list), pinValue, &retryCount, 0);
                                // Caching only an accepted PIN lets the next signing skip the
                                // dialog.
                                if (ret == 0)
                                    lastUserPinCode = pinValue;
                            }
                        }


                        if (ret == 0)
                        {
                            break;
                        }
                        else if ((0xE0170044) == ret)
                        {
                            DialogResult result = MessageBox.Show("PIN码输入错误，剩余次数：" + retryCount.ToString() + "!\n" + "是否重新输入？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                            if (result == DialogResult.Cancel)
                            {
                                RetStr = "{\"Code\":-1, \"Reason\":\"PIN码错误，重试次数为:" + retryCount.ToString() + "\"}";
                                ret = Ga3CardApi.EPS_Finalize(0);
                                return RetStr;
                            }
                        }
                        else
                            goto failed;
                        
                    }
                }
                    
                

   
                string timeStampUrl = null;
                if (TIMESTAMP_URL.Length > 0)
                {
                    timeStampUrl = TIMESTAMP_URL;
                }

                // 是否需要签章二维码
                byte[] curType = new byte[1];
                // Reads one byte from device extension file 2 at offset 10000. When the
                // byte is 0x01, dwAttrNum becomes 2, and EPS_Digest and EPS_Sign both receive that
                // value.
                ret = Ga3CardApi.EPS_ReadExtFile(devName, 2,
                  10000, /* offset */
                                 curType, (uint)curType.Length, 0 /* reseverd */);
                if (ret != 0)
                    goto failed;

                uint dwAttrNum = 0;
                // Any other byte value, including 0x00, leaves dwAttrNum at 0.
                if (curType[0] == 0x01)
                {
                    dwAttrNum = 2;
                }


                string hashStr = "HASH：";
                // The hash is shown only on keys with a display and only when dwAttrNum is 0; with
                // the flag set, signing goes ahead without this comparison step.
                if (1 == DeviceInfo.bViewSupport && dwAttrNum==0)	// 支持液晶显示
                {
                    // 签章值摘要信息
                    Byte[] shaValue = new byte[32];
                    uint shaLen = (uint)shaValue.Length;

                    EPS_CERT_INFO CertInfo = new EPS_CERT_INFO();
                    ret = Ga3CardApi.EPS_GetCertInfo(*(list), ref CertInfo, 0);
                    // If EPS_GetCertInfo or EPS_Digest fails, the message is skipped and signing
                    // still goes ahead, because EPS_Sign overwrites ret.
                    if (ret == 0)
                    {
                        int certInfoSize = Marshal.SizeOf(typeof(EPS_CERT_INFO));  // 一次性分配结构体大小内存
                        IntPtr pCertInfo = IntPtr.Zero;
                        pCertInfo = Marshal.AllocHGlobal(certInfoSize);
                        Marshal.StructureToPtr(CertInfo, pCertInfo, false);
                        // EPS_Digest takes the certificate info as a pointer, so the struct is
                        // copied into unmanaged memory first; ESealDigest and ESealVerify pass a
                        // null pointer in this place.
                        ret = Ga3CardApi.EPS_Digest(toSigData, (uint)toSigData.Length, shaValue, &shaLen, pCertInfo, docAttr, dwAttrNum);
                        Marshal.FreeHGlobal(pCertInfo);

                        if (ret == 0)
                        {
                            // Only the last 16 of the 32 digest bytes are shown, two uppercase hex
                            // digits each, so the user compares "HASH：" followed by 32 characters
                            // with the key's screen.
                            for (int i = 16; i < 32; ++i)
                            {
                                hashStr += shaValue[i].ToString("X2");
                            }

                            infoTip = "请比对字符串\"" + hashStr + "\",与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮";

                            MessageBox.Show(hashStr + "\r\n" + "请点击确定后，比对以上字符串与uKey屏幕显示的字符串是否一致，一致则在uKey键盘点击确认按钮");

                        }
                    }


                        
                    
                    
                }

                EPS_SIGNATURE_INFO src = new EPS_SIGNATURE_INFO();
                // A null timestamp URL is passed when TIMESTAMP_URL is empty, and the signature
                // result is written into src.
                ret = Ga3CardApi.EPS_Sign(timeStampUrl, devName, toSigData, (uint)toSigData.Length, docAttr, ref src, (IntPtr)0, (IntPtr)0, dwAttrNum);

                if (ret != 0)
                    goto failed;

                // The signature struct is flattened byte for byte, so ESealVerify can rebuild it
                // with Bytes2Struct.
                byte[] storeData = Struct2Bytes(src);

                string base64Info = Convert.ToBase64String(storeData);

                RetStr = "{\"Code\":" + 0 + ", \"Reason\":\"签章成功\", \"SignatureInfoB64\":\"" + base64Info + "\"}";

                ret = Ga3CardApi.EPS_Finalize(0);

                // A successful signing returns from inside try, so the code after catch is reached
                // only through goto failed.
                return RetStr;
            }
            catch (Exception ex)
            {
                MyLog.WritLog("ESealUkeySign,读取三所电子印章异常:" + ex.Message);
                Ga3CardApi.EPS_Finalize(0);
                RetStr = "{\"Code\":-1, \"Reason\":\"签章失败:" + ex.Message + "\"}";
                return RetStr;
            }


            failed:
            string errStr = Ga3CardApi.EPS_GetLastErrString(ret);

            RetStr = "{\"Code\":-1, \"Reason\":\"签章失败:" + errStr + "\"}";

            ret = Ga3CardApi.EPS_Finalize(0);
            return RetStr;
        }



        /// <summary>
        /// Reverse of Struct2Bytes: it copies exactly Marshal.SizeOf(type) bytes from the start of
        /// the array, so a shorter array throws and extra trailing bytes are ignored. The finally
        /// block frees the temporary buffer on both paths.
        /// </summary>
        public static object Bytes2Struct(byte[] bytes, Type type)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(type);

            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);

            try
            {
                //将byte数组拷到分配好的内存空间
                Marshal.Copy(bytes, 0, structPtr, size);

                //将内存空间转换为目标结构体
                return Marshal.PtrToStructure(structPtr, type);
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
        }

        /// <summary>
        /// Checks storeData, the bytes ESealUkeySign returns after Base64 decoding, against
        /// toSigData in two stages. First it recomputes the digest and compares it with the 32
        /// bytes stored at offset 204; then it rebuilds the structure and calls
        /// EPS_VerifySignature. Code 0 means valid, 1 means the library judged the signature
        /// invalid, and -1 means a digest mismatch or another failure.
        /// </summary>
        public unsafe static string ESealVerify(byte[] toSigData, string docAttr, byte[] storeData)
        {
            string RetStr = "{\"Code\":-1, \"Reason\":\"签署失败\"}";

            uint ret = 0;

            try
            {
                ret = Ga3CardApi.EPS_Initialize(0);
                if (ret != 0)
                    goto failed;

                // 签章信息摘要验证
                Byte[] shaValue = new byte[32];
                uint shaLen = (uint)shaValue.Length;

                // The digest is taken with a null certificate pointer and attribute count 0.
                ret = Ga3CardApi.EPS_Digest(toSigData, (uint)toSigData.Length, shaValue, &shaLen, (IntPtr)0, docAttr,0);
                if (ret != 0)
                    goto failed;

                // Comparing the Base64 strings compares the bytes exactly; storeData shorter than
                // 236 bytes, that is 204 plus 32, makes ToBase64String throw and ends in catch.
                if (Convert.ToBase64String(shaValue) != Convert.ToBase64String(storeData, 204, 32))
                {
                    // A digest mismatch is given a fixed status, so the failed path reports the
                    // library's text for it.
                    ret = 0xE0170032;
                    goto failed;
                }

                int valid = 0;
                EPS_SIGNATURE_INFO st_sig_info = (EPS_SIGNATURE_INFO)Bytes2Struct(storeData, typeof(EPS_SIGNATURE_INFO));

                // The outcome depends on valid, not on ret; ret only supplies the error text when
                // valid is 0.
                ret = Ga3CardApi.EPS_VerifySignature(ref st_sig_info, &valid, (IntPtr)0, (IntPtr)0, 0);
                if (valid == 0)
                {
                    RetStr = "{\"Code\":" + 1 + ", \"Reason\":\"验证失败:" + Ga3CardApi.EPS_GetLastErrString(ret) + "\"}";
                }
                else
                {
                    RetStr = "{\"Code\":" + 0 + ", \"Reason\":\"验证成功,文件未被修改\"}";
                }


                ret = Ga3CardApi.EPS_Finalize(0);

                return RetStr;
            }
            catch (Exception ex)
            {
                MyLog.WritLog("ESealVerify,读取三所电子印章异常:" + ex.Message);
                Ga3CardApi.EPS_Finalize(0);
                RetStr = "{\"Code\":-1, \"Reason\":\"验证失败:" + ex.Message + "\"}";
                return RetStr;
            }


            failed:
            string errStr = Ga3CardApi.EPS_GetLastErrString(ret);

            RetStr = "{\"Code\":-1, \"Reason\":\"验证失败:" + errStr + "\"}";

            ret = Ga3CardApi.EPS_Finalize(0);
            return RetStr;
        }


        /// <summary>
        /// Returns the 32-byte digest of toSigData and docAttr as HashB64, with no certificate info
        /// and attribute count 0. The status from EPS_Initialize is overwritten before it is
        /// checked.
        /// </summary>
        public unsafe static string ESealDigest(byte[] toSigData, string docAttr)
        {
            string RetStr = "{\"Code\":-1, \"Reason\":\"三所电子印章,哈希摘要失败\"}";

            uint ret = 0;

            try
            {
                ret = Ga3CardApi.EPS_Initialize(0);

                Byte[] shaValue = new byte[32];
                uint shaLen = (uint)shaValue.Length;

                ret = Ga3CardApi.EPS_Digest(toSigData, (uint)toSigData.Length, shaValue, &shaLen, (IntPtr)0, docAttr,0);
                if (ret != 0)
                    goto failed;

                
                // All 32 bytes of the buffer are encoded, whatever value EPS_Digest writes into
                // shaLen.
                string hashB64 = Convert.ToBase64String(shaValue);

                RetStr = "{\"Code\":" + 0 + ", \"Reason\":\"哈希摘要成功\", \"HashB64\":\"" + hashB64 + "\"}";

                ret = Ga3CardApi.EPS_Finalize(0);

                return RetStr;
            }
            catch (Exception ex)
            {
                MyLog.WritLog("ESealDigest,读取三所电子印章异常:" + ex.Message);
                Ga3CardApi.EPS_Finalize(0);
                RetStr = "{\"Code\":-1, \"Reason\":\"三所电子印章,哈希摘要失败:" + ex.Message + "\"}";
                return RetStr;
            }


        // The Reason text includes the decimal status and the library's error text.
        failed:
            string errStr = Ga3CardApi.EPS_GetLastErrString(ret);

            RetStr = "{\"Code\":-1, \"Reason\":\"三所电子印章哈希摘要失败,错误代码:" + ret + ",错误信息:" + errStr + "\"}";

            ret = Ga3CardApi.EPS_Finalize(0);
            return RetStr;
        }
    }
}
