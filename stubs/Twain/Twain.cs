// Stand-in for the TWAIN scanner / document camera (twain_32.dll and its wrapper Twain, TwainCommand,
// GetGraphics) that ArchiveManage scans with. No device: each Acquire hands over every picture
// (*.jpg, *.jpeg, *.png, *.bmp, by name) in the folder $TWAIN_SCAN_DIR (default: scan/ beside the program).
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ArchiveManage
{
    public enum TwainCommand
    {
        Null,
        TransferReady,
        CloseRequest,
        CloseOk,
        DeviceEvent
    }

    public class Twain
    {
        private Control win;
        private bool acquiring;

        public void Init(IntPtr hwndp)
        {
            win = Control.FromHandle(hwndp);
        }

        // 选择扫描源: 只有一个
        public void Select()
        {
        }

        // 开始扫描: 源就绪后经窗口的下一条绘制消息通知(PassMessage 返回 TransferReady)
        public void Acquire()
        {
            acquiring = true;
            if (win != null)
                win.Invalidate();
        }

        public TwainCommand PassMessage(ref Message m)
        {
            if (acquiring && m.Msg == 0x000F) // WM_PAINT
            {
                acquiring = false;
                return TwainCommand.TransferReady;
            }
            return TwainCommand.Null;
        }

        public void CloseSrc()
        {
            acquiring = false;
        }

        /// <summary>扫得的图片, 每张一个句柄(交给 GetGraphics)</summary>
        public ArrayList TransferPictures()
        {
            ArrayList pics = new ArrayList();
            string dir = Environment.GetEnvironmentVariable("TWAIN_SCAN_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan");
            if (!Directory.Exists(dir))
                return pics;
            string[] exts = { ".jpg", ".jpeg", ".png", ".bmp" };
            foreach (string f in Directory.GetFiles(dir).Where(f => exts.Contains(Path.GetExtension(f).ToLower())).OrderBy(f => f))
                pics.Add(GCHandle.ToIntPtr(GCHandle.Alloc(new Bitmap(new MemoryStream(File.ReadAllBytes(f))))));
            return pics;
        }
    }

    public class GetGraphics
    {
        private Bitmap bmp;

        public GetGraphics(IntPtr dibhandp)
        {
            GCHandle h = GCHandle.FromIntPtr(dibhandp);
            bmp = (Bitmap)h.Target;
            h.Free();
        }

        public Bitmap GetImage()
        {
            return bmp;
        }
    }
}
