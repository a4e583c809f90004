/*
 * Base for pages shown in the main window's host panel. Each page fills its parent, paints itself
 * with double buffering and supplies a title and subtitle. Every resize calls the subclass's
 * LayoutPage, and MainForm calls OnActivated on each navigation. Resize hit tests are offered to
 * WindowChrome before normal message handling.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelSplitter.App;
using ExcelSplitter.Controls;

namespace ExcelSplitter.Forms
{
    /// <summary>主窗口内容区的一页：标题、副标题，尺寸变化时重新布局。</summary>
    public abstract class PageBase : UserControl, ISurface
    {
        protected PageBase()
        {
            // ResizeRedraw repaints the whole page on every size change; AllPaintingInWmPaint with
            // OptimizedDoubleBuffer draws off-screen to avoid flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.P.AppBg;
            Dock = DockStyle.Fill;
        }

        public abstract string Title { get; }
        public abstract string Subtitle { get; }

        /// <summary>页面底色，页面上的卡片与控件据此取色。</summary>
        public virtual Color SurfaceColor => Theme.P.AppBg;

        /// <summary>Lays the page out for its current size.</summary>
        protected abstract void LayoutPage();

        /// <summary>Called each time the page is shown.</summary>
        public virtual void OnActivated() { }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Called after the base raises Resize, so subclasses relayout on every size change.
            LayoutPage();
        }

        protected override void WndProc(ref Message m)
        {
            // 页面盖住窗口的右、下边缘：拉伸命中交给窗体。
            if (WindowChrome.TryResizeHitTest(this, ref m)) return;
            base.WndProc(ref m);
        }
    }
}
