/*
 * Declares a P/Invoke binding to the Win32 GetOpenFileName file-open dialog in comdlg32.
 */
using System.Runtime.InteropServices;

namespace Zalriza.Common
{
    public class OpenDialog
    {
        [DllImport("Comdlg32.dll", CharSet = CharSet.Auto)]
        public static extern bool GetOpenFileName(
            [In, Out] OpenFileName ofn
        );
    }
}
