using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelSplitter.Forms;

namespace ExcelSplitter.App
{
    /// <summary>无边框窗口的缩放命中：只有左、右、下三边和两个下角可以拖动缩放。</summary>
    public static class WindowChrome
    {
        public const int WM_NCHITTEST = 0x84;
        public const int HTTRANSPARENT = -1;
        public const int HTCLIENT = 1;
        public const int HTLEFT = 10;
        public const int HTRIGHT = 11;
        public const int HTBOTTOM = 15;
        public const int HTBOTTOMLEFT = 16;
        public const int HTBOTTOMRIGHT = 17;

        /// <summary>Width of the resize band along each edge, in pixels.</summary>
        private const int Grip = 6;

        /// <summary>
        /// The resize code for a screen point, or null inside the content, anywhere in the caption
        /// strip and while the window is maximized.
        /// </summary>
        public static int? EdgeHit(Form form, Point screenPoint)
        {
            if (form == null || form.WindowState == FormWindowState.Maximized) return null;
            Point p = form.PointToClient(screenPoint);
            int w = form.ClientSize.Width, h = form.ClientSize.Height;
            int caption = form is IChromeForm chrome ? chrome.CaptionHeight : 0;
            // 标题栏（含两角与最后一行）一律不缩放
            if (p.Y < caption || p.X < 0 || p.Y < 0 || p.X >= w || p.Y >= h) return null;
            bool left = p.X < Grip, right = p.X >= w - Grip, bottom = p.Y >= h - Grip;
            if (bottom && left) return HTBOTTOMLEFT;
            if (bottom && right) return HTBOTTOMRIGHT;
            if (bottom) return HTBOTTOM;
            if (left) return HTLEFT;
            if (right) return HTRIGHT;
            return null;
        }

        /// <summary>The screen point packed into a WM_NCHITTEST lParam.</summary>
        public static Point LParamToPoint(IntPtr lParam)
        {
            long v = lParam.ToInt64();
            return new Point(unchecked((short)(v & 0xFFFF)), unchecked((short)((v >> 16) & 0xFFFF)));
        }

        /// <summary>
        /// A child lying on a resize border answers HTTRANSPARENT, so the hit test goes on to the
        /// form, which answers with the edge code.
        /// </summary>
        public static bool TryResizeHitTest(Control child, ref Message m)
        {
            if (m.Msg != WM_NCHITTEST) return false;
            Form form = child.FindForm();
            if (form == null || ReferenceEquals(form, child)) return false;
            if (EdgeHit(form, LParamToPoint(m.LParam)) == null) return false;
            m.Result = (IntPtr)HTTRANSPARENT;
            return true;
        }
    }
}
