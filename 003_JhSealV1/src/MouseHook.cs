using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JhSeal_V1
{
    public class MouseHook
    {
        public delegate void MouseDownHandler(object sender, MouseEventArgs e);

        public delegate void MouseMoveHandler(object sender, MouseEventArgs e);

        public delegate void MouseUpHandler(object sender, MouseEventArgs e);

        private Point point;

        private int hHook;

        public const int WH_MOUSE_LL = 14;

        public Win32Api.HookProc hProc;

        private const int WM_LBUTTONDOWN = 513;

        private const int WM_LBUTTONUP = 514;

        private const int WM_RBUTTONDOWN = 516;

        private const int WM_RBUTTONUP = 517;

        private const int WM_MOUSEMOVE = 512;

        private Point Point_Move
        {
            get
            {
                return point;
            }
            set
            {
                if (point != value)
                {
                    point = value;
                    if (this.MouseMoveEvent != null)
                    {
                        MouseEventArgs e = new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y, 0);
                        this.MouseMoveEvent(this, e);
                    }
                }
            }
        }

        private Point Point_Down
        {
            get
            {
                return point;
            }
            set
            {
                point = value;
                if (this.MouseDownEvent != null)
                {
                    MouseEventArgs e = new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y, 0);
                    this.MouseDownEvent(this, e);
                }
            }
        }

        private Point Point_Up
        {
            get
            {
                return point;
            }
            set
            {
                point = value;
                if (this.MouseUpEvent != null)
                {
                    MouseEventArgs e = new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y, 0);
                    this.MouseUpEvent(this, e);
                }
            }
        }

        public event MouseMoveHandler MouseMoveEvent;

        public event MouseDownHandler MouseDownEvent;

        public event MouseUpHandler MouseUpEvent;

        public MouseHook()
        {
            Point_Move = default(Point);
            Point_Down = default(Point);
            Point_Up = default(Point);
        }

        public int SetHook()
        {
            hProc = MouseHookProc;
            hHook = Win32Api.SetWindowsHookEx(WH_MOUSE_LL, hProc, IntPtr.Zero, 0);
            return hHook;
        }

        public void UnHook()
        {
            Win32Api.UnhookWindowsHookEx(hHook);
        }

        private int MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            Win32Api.MouseHookStruct mouseHookStruct = (Win32Api.MouseHookStruct)Marshal.PtrToStructure(lParam, typeof(Win32Api.MouseHookStruct));
            if (nCode < 0)
            {
                return Win32Api.CallNextHookEx(hHook, nCode, wParam, lParam);
            }
            if (wParam.ToInt32() == WM_LBUTTONDOWN)
            {
                Point_Down = new Point(mouseHookStruct.pt.x, mouseHookStruct.pt.y);
            }
            if (wParam.ToInt32() == WM_MOUSEMOVE)
            {
                Point_Move = new Point(mouseHookStruct.pt.x, mouseHookStruct.pt.y);
            }
            if (wParam.ToInt32() == WM_LBUTTONUP)
            {
                Point_Up = new Point(mouseHookStruct.pt.x, mouseHookStruct.pt.y);
            }
            return Win32Api.CallNextHookEx(hHook, nCode, wParam, lParam);
        }
    }
}
