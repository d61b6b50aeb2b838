using System;
using System.Windows.Forms;

namespace Zalriza.SESeal
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点: 环境检测窗口
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles must be enabled before any window is created, so this call comes
            // before Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmDetection());
        }
    }
}
