using System.Runtime.InteropServices;

namespace JhSeal_V1
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("3974566B-0F7B-4AC0-BFD6-B66D87E14B30")]
    public interface IComEvents
    {
        [DispId(1)]
        void OnNotify(string sealCtrlId, string msg);

        [DispId(2)]
        void OnMove(string sealCtrlId, string x, string y);
    }
}
