/*
 * Declares the managed side of a P/Invoke binding to ElectronicSeal.dll. It holds fixed-layout
 * structs that mirror native device, picture, certificate, signature and verification records, a
 * status constant, one-value enums, and extern entry points. The entry points take those structs
 * by ref or as raw IntPtr blocks, and take device names as char pointers that callers must produce
 * and walk themselves. Each EPS_ entry point returns a UInt32 status that callers compare with
 * EPS_OK, and EPS_GetLastErrString turns a status into text. Struct2Bytes flattens any of these
 * structs into the byte image the marshaller builds for it.
 */
using System.Runtime.InteropServices;
using System;

namespace Zalriza.Ga3ESeal
{
    public class Ga3CardApi
    {
        /// <summary>
        /// With Pack = 4 and the default ANSI character set, dwVersion takes bytes 0–3 and szUID
        /// takes bytes 4–20. Three padding bytes then put bPinBoardSupport at offset 24, so
        /// Marshal.SizeOf gives 32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct EPS_DEVICE_INFO
        {
            public UInt32 dwVersion;

            /// <summary>
            /// SizeConst counts the terminating null, so at most 16 characters of the UID are kept
            /// and longer text is truncated.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public String szUID;
            /// <summary>
            /// These flags are plain 32-bit integers rather than bool, so each maps onto a
            /// four-byte native field with no conversion.
            /// </summary>
            public Int32 bPinBoardSupport;
            public Int32 bViewSupport;
        };

        /// <summary>
        /// The picture travels inline: pbPic always spans 65535 bytes whatever the image size.
        /// EPS_GetPicInfo takes its record through an IntPtr, so the caller allocates the unmanaged
        /// block and reads the result back with Marshal.PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct EPS_PICTURE_INFO
        {
            public UInt32 dwVersion;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65535)]
            public Byte[] pbPic;
            public UInt32 dwPicLen;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public String szPicType;
            public UInt32 dwPicWidth;
            public UInt32 dwPicHeight;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
            public String szSealSpec;
        };

        /// <summary>
        /// Each text field is a fixed ANSI buffer whose SizeConst includes the null terminator, so
        /// a 3-byte field such as szVersion holds two characters. The byte arrays are copied inline
        /// rather than referenced, so the whole record crosses in one by-ref call to
        /// EPS_GetCertInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct EPS_CERT_INFO
        {
            public UInt32 dwVersion;

            /// <summary>
            /// pbCert is a fixed 1500-byte buffer, so any certificate data is limited to that
            /// length in this layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1500)]
            public Byte[] pbCert;                               // PEM格式证书 

            public uint dwCertLen;                              // 证书长度 

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public String szVersion;                            // 证书版本

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String szSubject;                            // 证书使用者名称

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String szSubjectOrg;                         // 签发对象 

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String szIssuer;                             // 颁发者

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String szSerialNumber;                       // 证书序列号（证书SN)

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public String szAlg;                                // 证书签名算法

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public String timeStart;                            // 证书生效时间

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public String timeEnd;                              // 失效时间 

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public Byte[] pbPubKey;                             // 公钥     

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String szSeID;                               // 印章ID 

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public String szApprovalCompanyCode;                // 印章制作申请者编码

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public String szApprovalTime;                       // 印章申请时间

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public String szProductCompanyCode;                 // 印章制作者编码

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String szSealCertSn;                         // 应用系统内部印章证书唯一序列号

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public String szUserCompanyCode;                    // 用章人单位/个人ID

            /// <summary>
            /// Although its name reads like a string, szPicHash is marshalled as a 32-byte array,
            /// so embedded zero bytes survive instead of ending the value as they would in a
            /// ByValTStr.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public Byte[] szPicHash;                            // 印章图像数据的哈希值（32字节）

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public String szBackupStatus;                       // 印章申请备份信息 

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 54)]
            public String szNameID;                             // 印章持有者身份证号码

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public String szStoreType;                          // 印章存储介质 

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 23)]
            public String szIndex;                              // 位置索引

        };

        /// <summary>
        /// Pack = 1 removes padding, though every field size here is already a multiple of four.
        /// Summing the fields gives 4 + 200 + 32 + 256 + 1500 + 12 + 64 + 100 + 1500 = 3668 bytes,
        /// the size EPS_Sign and EPS_VerifySignature receive by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EPS_SIGNATURE_INFO
        {
            public uint dwVersion;              //结构体版本号

            /// <summary>
            /// All byte arrays in this struct must be at least their SizeConst long before the
            /// struct is passed by ref, or the marshaller throws instead of copying.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
            public byte[] szSealData;            //印章数据

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] pbOrignDataHash;       //原文哈希值

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] pbDocAttr;             //存放文档属性

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1500)]
            public byte[] pbSignCert;            //签名证书

            /// <summary>
            /// szAlg and szTime are the only text fields here; their SizeConst values of 12 and 100
            /// leave room for 11 and 99 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            public String szAlg;                 //签名算法

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] pbSign1;               //数字签名

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public String szTime;                //签名时间

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1500)]
            public Byte[] pbSign2;               //时间戳签名
        };

        /// <summary>
        /// Every EPS_ entry point returns this value on success; any other return is an error code
        /// for EPS_GetLastErrString.
        /// </summary>
        public const UInt32 EPS_OK = 0;                                        //成功
        /// <summary>
        /// Each of these enums declares a single member, so only that value is available by name.
        /// </summary>
        public enum EPS_DEVICE_TYPE { DEVICE_TYPE_UKEY = 2 }                    //设备类型
        public enum EPS_DEVICE_IO_METHOD { DEVICE_IO_METHOD_UI = 0 }            //PIN输入方式
        public enum EPS_SIGNATURE_VIEWKEY { SIGNATURE_VIEWKEY_ENABLE_MEN = 2 }  //签名查看键

        //EPS_Finalize
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public static extern UInt32 EPS_Finalize(UInt32 dwFlags);

        //EPS_Initialize
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_Initialize(UInt32 dwFlags);

        //EPS_GetDeviceList
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_GetDeviceList(char*** pszDeviceList, ref UInt32 pdwDeviceCount, UInt32 dwFlags);

        //EPS_GetDeviceInfo
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_GetDeviceInfo(char* szDevice, ref EPS_DEVICE_INFO pInfo, UInt32 dwFlags);

        //EPS_VerifyPIN
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_VerifyPIN(char* szDevice, string szPIN, UInt32* pdwRetryNum, UInt32 dwFlags);

        //EPS_GetPicInfo
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_GetPicInfo(char* szDevice, IntPtr pInfo, UInt32 dwFlags);

        //EPS_Digest
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_Digest(byte[] pbToHashData, UInt32 dwToHashDataLen, byte[] pbDigestValue,
                                                      UInt32* pdwDigestValueLen, IntPtr pCertInfo, string pbDocAttr, UInt32 dwFlags);

        //EPS_Sign
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_Sign(string szTimeStampUrl, char* szDevice, byte[] pbDoc,
                                                    UInt32 dwDocLen, string pbDocAttr, ref EPS_SIGNATURE_INFO pInfo, IntPtr GetProgRateCB, IntPtr lpParam, UInt32 dwFlags);

        //EPS_VerifySignature
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_VerifySignature(ref EPS_SIGNATURE_INFO pInfo, Int32* pbIsVerifySuccess,
                                                               IntPtr GetProgRateCB, IntPtr lpParam, UInt32 dwFlags);

        //EPS_GetCertInfo
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_GetCertInfo(char* szDevice, ref EPS_CERT_INFO pInfo, UInt32 dwFlags);

        //EPS_SealVerify
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_SealVerify(string szVerifyUrl, char* szDevice, IntPtr pInfo, ref int pbIsVerifySuccess,
                                                          IntPtr GetProgRateCB, IntPtr lpParam, UInt32 dwFlags);

        //EPS_ReadExtFile
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static unsafe UInt32 EPS_ReadExtFile(char* szDevice, UInt32 dwFile, UInt32 dwOffset,
                                                           byte[] pbData, UInt32 dwReadLen, UInt32 dwFlags);

        //memcmp
        [DllImport("msvcrt.dll", EntryPoint = "memcmp")]
        public static extern IntPtr memcmp(byte[] b1, byte[] b2, IntPtr count);

        //EPS_GetLastErrString
        [DllImport("ElectronicSeal.dll", CallingConvention = CallingConvention.Winapi)]
        public extern static string EPS_GetLastErrString(UInt32 dwError);

        /// <summary>
        /// Like EPS_PICTURE_INFO, this record carries a 65535-byte inline image buffer along with
        /// type, width and height. It adds five 200-byte extension arrays, so its marshalled size
        /// is dominated by about 66 KB of fixed buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct EPS_VERIFY_INFO
        {
            public uint dwVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public String szSealID;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public String szIssureID;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 23)]
            public String szSealSerial;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 161)]
            public String szSealName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 121)]
            public String szUserCompanyNameChs;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 121)]
            public String szUserCompanyNameEng;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 121)]
            public String szApprovalCompanyNameChs;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 121)]
            public String szProductCompanyNameChs;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public String szSealTypeCode;

            /// <summary>
            /// SizeConst 9 leaves exactly eight characters for YYYYMMDD plus the null terminator;
            /// szApprovalDate below uses the same width.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public String szProductDate;      //印章生成日期；格式为YYYYMMDD

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65535)]
            public Byte[] pbPicCompress;

            public uint dwPicCompressLen;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public String szPicType;      //压缩类型

            public uint dwPictureWidth;   //压缩前图像宽
            public uint dwPictureHeight;  //压缩前图像高

            /// <summary>
            /// With SizeConst 2, only a single character plus the terminator fits.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public String szStateCode;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public String szApprovalCompanyCode;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
            public String szProductCompanyCode;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public String szOperator;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 19)]
            public String szOperatorID;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public String szApprovalDate;  // 格式为YYYYMMDD

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public String szPersonName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 19)]
            public String szPersonIdentity;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 19)]
            public String szSocialCredit;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public String szCompanyType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
            public String szSealSpec;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public String szDepartment;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
            public String szPosition;

            /// <summary>
            /// The five extension fields are raw byte arrays, not text, and together add 1000 bytes
            /// to the layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
            public byte[] pbExtension1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
            public byte[] pbExtension2;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
            public byte[] pbExtension3;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
            public byte[] pbExtension4;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
            public byte[] pbExtension5;

        }

        /// <summary>
        /// Works on any struct instance by asking the marshaller for its unmanaged size, building
        /// the unmanaged image in a temporary global buffer and copying that image into a managed
        /// array.
        /// </summary>
        public static byte[] Struct2Bytes(object structObj)
        {
            // Marshal.SizeOf returns the unmanaged layout size, which includes padding and the
            // full SizeConst of each inline buffer. For EPS_SIGNATURE_INFO this is 3668 bytes.
            int size = Marshal.SizeOf(structObj);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the freshly allocated buffer holds no earlier
                // marshalled data to release.
                Marshal.StructureToPtr(structObj, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            finally
            {
                // The finally block frees the buffer even when StructureToPtr throws. Every field
                // of the structs in this class is inline or scalar, so the block holds no nested
                // allocations and freeing it is enough.
                Marshal.FreeHGlobal(buffer);

            }
        }

    }
}
