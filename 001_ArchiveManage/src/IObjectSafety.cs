using System;
using System.Runtime.InteropServices;

namespace ArchiveManage
{
    /// <summary>
    /// ActiveX控件安全性接口(标准IObjectSafety)
    /// </summary>
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig hands the raw HRESULT back as the int result, so failure codes reach the
        /// caller as values instead of being thrown as exceptions.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid, ref int pdwSupportedOptions, ref int pdwEnabledOptions);
        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions);
    }
}
