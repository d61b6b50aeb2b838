using System;
using System.Runtime.InteropServices;

namespace Zalriza.Common
{
    /// <summary>
    /// Win32 OPENFILENAME结构(GetOpenFileName的参数)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class OpenFileName
    {
        /// <summary>
        /// structSize must hold the marshalled size of the struct. Field order follows
        /// OPENFILENAME, so fields must not be reordered or inserted.
        /// </summary>
        public int structSize = Marshal.SizeOf(typeof(OpenFileName));
        public IntPtr dlgOwner;
        public IntPtr instance;
        public string filter;
        public string customFilter;
        public int maxCustFilter;
        public int filterIndex;
        public string file;
        /// <summary>
        /// maxFile gives the capacity of the file buffer in characters.
        /// </summary>
        public int maxFile;
        public string fileTitle;
        public int maxFileTitle;
        public string initialDir;
        public string title;
        public int flags;
        public short fileOffset;
        public short fileExtension;
        public string defExt;
        public IntPtr custData;
        public IntPtr hook;
        public string templateName;
        public IntPtr reservedPtr;
        public int reservedInt;
        public int flagsEx;
    }
}
