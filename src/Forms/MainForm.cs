/*
 * Builds the frameless main window from a caption bar, a left sidebar of four nav buttons and a
 * host panel that holds the pages. Nav buttons 0–2 all show the single WorkspacePage, switched to
 * a split mode, and button 3 shows the About page. The window is moved by caption mouse events
 * that follow the cursor's screen delta. It is resized by answering WM_NCHITTEST from
 * WindowChrome.EdgeHit and also, as an application-wide message filter, by a managed left-drag
 * resize. The _maximized flag blocks both moving and edge resizing. The filter is registered at
 * the end of the constructor and removed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelSplitter.App;
using ExcelSplitter.Controls;
using ExcelSplitter.Core;
using ExcelSplitter.Forms.Pages;

namespace ExcelSplitter.Forms
{
    /// <summary>无边框主窗口：顶部标题栏 + 左侧导航 + 右侧页面区。</summary>
    public class MainForm : Form, IChromeForm, IMessageFilter
    {
        /// <summary>
        /// Raw window message ids; PreFilterMessage acts only on these three mouse messages and
        /// lets every other message through.
        /// </summary>
        private const int WM_MOUSEMOVE = 0x200;
        private const int WM_LBUTTONDOWN = 0x201;
        private const int WM_LBUTTONUP = 0x202;

        /// <summary>
        /// Also sets the caption bar's height and centres the 32-pixel caption buttons vertically:
        /// (58 - 32) / 2 = 13.
        /// </summary>
        public int CaptionHeight => 58;

        private readonly CaptionBar _caption = new CaptionBar();
        private readonly Sidebar _sidebar = new Sidebar();
        private readonly Panel _host = new Panel();
        private readonly IconButton _btnSettings = new IconButton();
        private readonly IconButton _btnMin = new IconButton();
        private readonly IconButton _btnMax = new IconButton();
        private readonly IconButton _btnClose = new IconButton();
        /// <summary>
        /// Four buttons for three split modes plus About; any index at or past NavModes.Length
        /// opens the About page.
        /// </summary>
        private readonly NavButton[] _nav = new NavButton[4];
        /// <summary>
        /// Maps a nav index to a split mode; its length of 3 is the boundary Navigate uses between
        /// the workspace and About.
        /// </summary>
        private static readonly SplitMode[] NavModes = { SplitMode.BySheet, SplitMode.ByRows, SplitMode.ByColumn };
        private readonly AboutPage _about = new AboutPage();
        private PageBase _current;
        /// <summary>
        /// Last workspace nav index, so Ctrl+O pressed on About returns to the same split mode.
        /// </summary>
        private int _modeIndex;
        /// <summary>
        /// Kept here instead of being read from WindowState (see ToggleMaximize); while it is set,
        /// caption dragging and edge resizing are both refused.
        /// </summary>
        private bool _maximized;
        /// <summary>
        /// Bounds saved by the Mono maximize path so that the next toggle can put them back.
        /// </summary>
        private Rectangle _restoreBounds;

        // 标题栏拖动与边缘缩放（托管实现，Mono 上同样可用）
        private Point _dragStart;
        /// <summary>
        /// Form location at drag start; the new location is this plus the cursor's movement since
        /// _dragStart.
        /// </summary>
        private Point _formStart;
        private bool _dragging;
        /// <summary>
        /// Non-null only while a filter-driven edge resize is in progress; holds the hit code of
        /// the edge that was grabbed.
        /// </summary>
        private int? _resizeHit;
        /// <summary>
        /// Bounds at resize start; ResizeTo recomputes from these and the total cursor delta on
        /// every move instead of adding steps.
        /// </summary>
        private Rectangle _boundsStart;

        /// <summary>
        /// The one workspace page shared by all three split modes; Navigate only changes its mode.
        /// </summary>
        public WorkspacePage Workspace { get; }
        public AboutPage About => _about;

        public MainForm()
        {
            Text = AppInfo.Name;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 840);
            MinimumSize = new Size(1040, 720);
            BackColor = Theme.P.AppBg;
            KeyPreview = true;
            DoubleBuffered = true;

            Workspace = new WorkspacePage(this, SplitMode.BySheet);

            _host.Dock = DockStyle.Fill;
            _host.BackColor = Theme.P.AppBg;
            // 关于页在第一次显示时才放进页面区：Mono 上隐藏时建好句柄的控件之后显示不出来。
            _host.Controls.Add(Workspace);
            // WinForms docks the last added control first, so the caption takes the full top
            // width, the sidebar takes the left below it and the fill host gets the rest.
            Controls.Add(_host);

            _sidebar.Dock = DockStyle.Left;
            // Same width as the caption's brand area so the sidebar lines up under it.
            _sidebar.Width = _caption.BrandWidth;
            Glyph[] icons = { Glyph.Sheet, Glyph.Rows, Glyph.Columns, Glyph.Info };
            for (int i = 0; i < _nav.Length; i++)
            {
                // Copy of the loop variable so each click handler captures its own index rather
                // than the final value of i.
                int index = i;
                _nav[i] = new NavButton { Icon = icons[i] };
                // Buttons are stacked 66 pixels apart from NavTop and are 62 tall, leaving a
                // 4-pixel gap; for example, button 3 starts at NavTop + 198.
                _nav[i].SetBounds(0, _sidebar.NavTop + i * 66, _sidebar.Width, 62);
                _nav[i].Click += delegate { Navigate(index); };
                _sidebar.Controls.Add(_nav[i]);
            }
            Controls.Add(_sidebar);

            _caption.Dock = DockStyle.Top;
            _caption.Height = CaptionHeight;
            // Slots count from the right edge: close 0, maximize 1, minimize 2, settings 3.
            AddCaptionButton(_btnClose, Glyph.Close, 0, delegate { Close(); });
            _btnClose.HoverColor = Theme.P.Danger;
            AddCaptionButton(_btnMax, Glyph.Maximize, 1, delegate { ToggleMaximize(); });
            AddCaptionButton(_btnMin, Glyph.Minimize, 2, delegate { WindowState = FormWindowState.Minimized; });
            AddCaptionButton(_btnSettings, Glyph.Settings, 3, delegate { ShowSettings(); });
            _caption.MouseDown += CaptionMouseDown;
            _caption.MouseMove += CaptionMouseMove;
            // Ends a move started in CaptionMouseDown.
            _caption.MouseUp += delegate { _dragging = false; };
            _caption.DoubleClick += delegate { ToggleMaximize(); };
            Controls.Add(_caption);

            // Texts are applied before Navigate(0) so the first caption title and the nav labels
            // are in the current language.
            ApplyTexts();
            Navigate(0);
            Application.AddMessageFilter(this);
        }

        private void AddCaptionButton(IconButton b, Glyph glyph, int slot, EventHandler click)
        {
            b.Icon = glyph;
            b.Size = new Size(38, 32);
            // 从右往左排，靠右对齐并随窗口宽度移动
            b.Location = new Point(_caption.Width - 14 - (slot + 1) * 40, (CaptionHeight - 32) / 2);
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            b.Click += click;
            _caption.Controls.Add(b);
        }

        /// <summary>0–2: the workspace in that split mode; 3: the About page.</summary>
        public void Navigate(int index)
        {
            // Only workspace indexes update _modeIndex and the mode, so returning from About
            // restores the last split mode.
            if (index < NavModes.Length) { _modeIndex = index; Workspace.SetMode(NavModes[index]); }
            ShowPage(index < NavModes.Length ? Workspace : _about);
            // Marks only the button for this index as active and clears the others.
            for (int i = 0; i < _nav.Length; i++) _nav[i].Active = i == index;
        }

        private void ShowPage(PageBase page)
        {
            _current = page;
            // The About page enters the host here on its first display; Workspace is already a
            // child from the constructor.
            if (page.Parent == null) _host.Controls.Add(page);
            // Both visibilities are set explicitly so the page not shown is hidden and takes no
            // input.
            Workspace.Visible = page == Workspace;
            _about.Visible = page == _about;
            page.BringToFront();
            _caption.PageTitle = page.Title;
            _caption.Invalidate();
            // Runs on every navigation, including a switch between split modes on the same
            // Workspace.
            page.OnActivated();
        }

        /// <summary>语言切换后刷新侧栏、导航、标题栏和两个页面的全部文本。</summary>
        public void Retranslate()
        {
            ApplyTexts();
            Workspace.Retranslate();
            _about.Retranslate();
            // Re-read after the pages retranslate so the caption shows the title in the new
            // language.
            _caption.PageTitle = _current.Title;
            // Passing true repaints child controls as well as the form.
            Invalidate(true);
        }

        private void ApplyTexts()
        {
            // Right-to-left follows the current language; child controls that inherit RightToLeft
            // pick it up.
            RightToLeft = Lang.Current.Rtl ? RightToLeft.Yes : RightToLeft.No;
            _sidebar.SectionText = Lang.T("功能菜单");
            _sidebar.FootNote = Lang.T("本地离线运行 · 文件不上传");
            _sidebar.VersionText = Lang.F("版本 {0}", AppInfo.Version);
            _nav[0].Title = Lang.T("按Sheet表拆分");
            _nav[1].Title = Lang.T("按固定行数拆分");
            _nav[2].Title = Lang.T("按列值分组拆分");
            _nav[3].Title = Lang.T("关于");
        }

        public void ShowSettings()
        {
            // Modal and owned by this form; the using block disposes the dialog once it closes.
            using (var dlg = new SettingsDialog(this)) dlg.ShowDialog(this);
        }

        /// <summary>在页面区右下方弹出一条轻提示。</summary>
        public void Toast(string message, Glyph glyph, Color color)
        {
            var toast = new Toast(message, glyph, color);
            // Placed 28 pixels in from the host's bottom-right corner and clamped to 0 when the
            // host is smaller than the toast; the anchor keeps it in that corner as the host
            // resizes.
            toast.Location = new Point(Math.Max(0, _host.Width - toast.Width - 28), Math.Max(0, _host.Height - toast.Height - 28));
            toast.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _host.Controls.Add(toast);
            toast.BringToFront();
        }

        private void ToggleMaximize()
        {
            // Flipped first, because both branches and the button icon below read the new value.
            _maximized = !_maximized;
            if (Gfx.OnMono)
            {
                // Mono 读回的窗口状态总是 Normal，最大化后无法再还原：直接改窗口位置与大小
                if (_maximized) { _restoreBounds = Bounds; Bounds = Screen.FromControl(this).WorkingArea; }
                else Bounds = _restoreBounds;
            }
            else
            {
                // The working area excludes the taskbar, so a frameless window maximizes without
                // covering it.
                if (_maximized) MaximizedBounds = Screen.FromControl(this).WorkingArea;
                WindowState = _maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            }
            _btnMax.Icon = _maximized ? Glyph.Restore : Glyph.Maximize;
            _btnMax.Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // 快捷键印在关于页：Ctrl+O 选择文件、F5 开始拆分、Esc 取消任务。
            if (keyData == (Keys.Control | Keys.O)) { if (_current != Workspace) Navigate(_modeIndex); Workspace.BrowseSource(); return true; }
            if (keyData == Keys.F5 && _current == Workspace) { Workspace.StartSplit(); return true; }
            if (keyData == Keys.Escape && Workspace.IsRunning) { Workspace.CancelSplit(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // —— 拖动标题栏移动窗口 ——

        private void CaptionMouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag, and never while maximized.
            if (e.Button != MouseButtons.Left || _maximized) return;
            _dragging = true;
            // Screen coordinates are used instead of e.Location, which is relative to a caption
            // that moves along with the form.
            _dragStart = Cursor.Position;
            _formStart = Location;
        }

        private void CaptionMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Point now = Cursor.Position;
            // For example, with a start location of (100,50) and the cursor moving from (400,20)
            // to (430,35), the new location is (130,65).
            Location = new Point(_formStart.X + now.X - _dragStart.X, _formStart.Y + now.Y - _dragStart.Y);
        }

        // —— 边缘缩放 ——

        protected override void WndProc(ref Message m)
        {
            // An edge hit is returned as the message result so the system performs the resize; any
            // other point falls through to default handling.
            if (m.Msg == WindowChrome.WM_NCHITTEST)
            {
                int? hit = WindowChrome.EdgeHit(this, WindowChrome.LParamToPoint(m.LParam));
                if (hit != null) { m.Result = (IntPtr)hit.Value; return; }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Where the windowing system does not resize on the hit test (Mono), a left drag that
        /// starts on an edge that EdgeHit names resizes the window here.
        /// </summary>
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            // The filter sees messages for the whole application, so it first narrows them to
            // these three mouse messages on controls inside this form.
            if (m.Msg != WM_MOUSEMOVE && m.Msg != WM_LBUTTONDOWN && m.Msg != WM_LBUTTONUP) return false;
            Control target = Control.FromHandle(m.HWnd);
            if (target == null || target.FindForm() != this) return false;
            // During a resize, all three messages are consumed: a move resizes, and a button-up
            // ends the resize and releases capture.
            if (_resizeHit != null)
            {
                if (m.Msg == WM_MOUSEMOVE) ResizeTo(Cursor.Position);
                else if (m.Msg == WM_LBUTTONUP) { _resizeHit = null; target.Capture = false; }
                return true;
            }
            // No resize can start while maximized.
            int? hit = _maximized ? null : WindowChrome.EdgeHit(this, Cursor.Position);
            if (hit == null) return false;
            // Hovering an edge only sets the cursor; returning false lets the control beneath
            // handle the move as well.
            if (m.Msg == WM_MOUSEMOVE) { Cursor.Current = EdgeCursor(hit.Value); return false; }
            if (m.Msg != WM_LBUTTONDOWN) return false;
            _resizeHit = hit;
            _dragStart = Cursor.Position;
            _boundsStart = Bounds;
            // Capture keeps mouse messages going to this control after the cursor leaves it, so
            // the drag continues outside the window.
            target.Capture = true;
            return true;
        }

        private void ResizeTo(Point now)
        {
            // For left edges, width = max(minimum, start width - dx) and x = right - width, which
            // keeps the right side fixed. For example, start x 100, width 1200 (right 1300) and dx
            // 300 give width max(1040, 900) = 1040 and x 260.
            int dx = now.X - _dragStart.X, dy = now.Y - _dragStart.Y;
            Rectangle b = _boundsStart;
            int hit = _resizeHit.Value;
            if (hit == WindowChrome.HTLEFT || hit == WindowChrome.HTBOTTOMLEFT)
            {
                int w = Math.Max(MinimumSize.Width, b.Width - dx);
                b = new Rectangle(b.Right - w, b.Y, w, b.Height);
            }
            if (hit == WindowChrome.HTRIGHT || hit == WindowChrome.HTBOTTOMRIGHT) b.Width = Math.Max(MinimumSize.Width, b.Width + dx);
            // Only bottom edges change the height, and it never drops below MinimumSize.Height;
            // the top edge is not resized here.
            if (hit == WindowChrome.HTBOTTOM || hit == WindowChrome.HTBOTTOMLEFT || hit == WindowChrome.HTBOTTOMRIGHT)
                b.Height = Math.Max(MinimumSize.Height, b.Height + dy);
            Bounds = b;
        }

        private static Cursor EdgeCursor(int hit)
        {
            if (hit == WindowChrome.HTBOTTOM) return Cursors.SizeNS;
            if (hit == WindowChrome.HTBOTTOMLEFT) return Cursors.SizeNESW;
            if (hit == WindowChrome.HTBOTTOMRIGHT) return Cursors.SizeNWSE;
            // HTLEFT, HTRIGHT and any other code get the horizontal cursor.
            return Cursors.SizeWE;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unregisters the application-wide filter so it stops seeing messages after this form
            // has closed.
            Application.RemoveMessageFilter(this);
            base.OnFormClosed(e);
        }
    }
}
