/*
 * Drives a Windows Forms page for splitting a spreadsheet: the user loads a workbook, previews one
 * sheet, sets the parameters of the current SplitMode, runs SplitEngine in the background and then
 * reads the log and the list of output files. LoadFile parses the workbook on the thread pool and
 * hands sheets, columns and preview back to the UI thread. Later picker or toggle changes reopen
 * the workbook synchronously through ReloadColumns and RefreshPreview. StartSplit snapshots the
 * controls into SplitOptions, guards the run with _cts, and streams updates through OnProgress
 * until FinishSplit stores the report. _pickSync stops programmatic picker changes from triggering
 * reloads. _boundTab records which tab the shared grid currently holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using ExcelSplitter.App;
using ExcelSplitter.Controls;
using ExcelSplitter.Core;

namespace ExcelSplitter.Forms.Pages
{
    /// <summary>主工作区：载入文件 → 预览 → 选择策略 → 执行 → 结果。</summary>
    public class WorkspacePage : PageBase
    {
        /// <summary>
        /// Pixel metrics used only by LayoutPage. DropH is the largest drop-zone height it allows,
        /// and ExecH is the fixed height of the execution card pinned to the bottom.
        /// </summary>
        private const int PadX = 24;
        private const int PadTop = 20;
        private const int PadBottom = 20;
        private const int Gap = 16;
        private const int DropH = 132;
        private const int ExecH = 146;

        /// <summary>默认预览 20 行数据。</summary>
        private const int PreviewRows = 20;
        /// <summary>
        /// Column cap passed to ExcelService.LoadPreview together with one more than PreviewRows.
        /// </summary>
        private const int PreviewCols = 40;

        /// <summary>
        /// Indices into the segmented tabs; they must match the order of the three strings
        /// ApplyTexts puts into _tabTexts.
        /// </summary>
        private const int TabPreview = 0;
        private const int TabLog = 1;
        private const int TabFiles = 2;

        /// <summary>
        /// Read again on each access, so the title follows the current Lang state without being
        /// cached.
        /// </summary>
        public override string Title { get { return Lang.T("拆分工作区"); } }
        public override string Subtitle { get { return Lang.T("拖入 Excel · 选择策略 · 一键导出"); } }

        /// <summary>
        /// Owning form, used here only to show toasts.
        /// </summary>
        private readonly MainForm _main;
        /// <summary>
        /// Raises FileDropped and BrowseRequested, which the constructor routes to LoadFile and
        /// BrowseSource.
        /// </summary>
        private readonly DropZone _drop = new DropZone();
        private readonly CardPanel _descCard = new CardPanel();

        private readonly TLabel _lblFnName = new TLabel("", null, null);
        private readonly TLabel _lblFnDesc = new TLabel("", null, null);
        private readonly TLabel _lblParams = new TLabel("", null, null);
        private readonly HLine _divider = new HLine();

        private readonly TLabel _lblRowsCap = new TLabel("", null, null);
        private readonly FieldBox _rowsBox = new FieldBox();
        private readonly TLabel _lblRowsUnit = new TLabel("", null, null);
        private readonly ToggleSwitch _tglRepeat = new ToggleSwitch();
        private readonly TLabel _lblRepeat = new TLabel("", null, null);

        private readonly TLabel _lblSheet = new TLabel("", null, null);
        private readonly SelectBox _sheetPick = new SelectBox();
        private readonly TLabel _lblCol = new TLabel("", null, null);
        private readonly SelectBox _colPick = new SelectBox();
        private readonly ToggleSwitch _tglHeader = new ToggleSwitch();
        private readonly TLabel _lblHeader = new TLabel("", null, null);

        private readonly CardPanel _resultCard = new CardPanel();
        private readonly TLabel _lblResultTitle = new TLabel("", null, null);
        private readonly SegmentedTabs _tabs = new SegmentedTabs();
        private readonly TLabel _lblResultMeta = new TLabel("", null, null);
        private readonly FlatButton _btnResultOpen = new FlatButton();
        private readonly FlatButton _btnResultCopy = new FlatButton();
        private readonly DataGridView _grid = new DataGridView();
        private readonly LogView _log = new LogView();
        private readonly TLabel _empty = new TLabel("", null, null);

        private readonly CardPanel _execCard = new CardPanel();
        private readonly TLabel _lblOut = new TLabel("", null, null);
        private readonly FieldBox _outBox = new FieldBox();
        private readonly FlatButton _btnBrowseOut = new FlatButton();
        private readonly IconButton _btnOpenOut = new IconButton();
        private readonly GradientProgressBar _progress = new GradientProgressBar();
        private readonly TLabel _lblStatus = new TLabel("", null, null);
        private readonly FlatButton _btnStart = new FlatButton();
        private readonly FlatButton _btnCancel = new FlatButton();

        // —— 状态 ——
        private string _sourcePath = "";
        /// <summary>
        /// Sheet list from the last successful load; a failed load leaves it untouched.
        /// </summary>
        private List<SheetInfo> _sheets = new List<SheetInfo>();
        /// <summary>
        /// Null until a preview is loaded; HasPreview also rejects a table with no headers or no
        /// rows.
        /// </summary>
        private PreviewTable _preview;
        private SplitMode _mode;
        /// <summary>
        /// Null until a split succeeds and reset to null whenever a new file loads, so the Files
        /// tab never shows results from another source.
        /// </summary>
        private SplitReport _report;
        /// <summary>
        /// True while the background parse in LoadFile is pending; further LoadFile calls return at
        /// once.
        /// </summary>
        private bool _loading;
        private bool _ready;            // 控件已完成初始布局
        private int _boundTab = -1;     // 表格当前绑定的标签；-1 表示需要重绑
        private string[] _tabTexts = { "", "", "" };
        private string _previewSheet = "";

        // —— 执行 ——
        private bool _runActive;
        /// <summary>
        /// Non-null from StartSplit until FinishSplit disposes it, so it doubles as the "a split is
        /// in flight" guard checked by StartSplit, CancelSplit and the load-failure path.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set while code fills the sheet or column picker, so their SelectedIndexChanged handlers
        /// skip reopening the workbook for changes the user did not make.
        /// </summary>
        private bool _pickSync;

        /// <summary>
        /// Reports false as soon as cancellation is requested, even though the task may still be
        /// finishing and _cts is not yet cleared.
        /// </summary>
        public bool IsRunning { get { return _cts != null && !_cts.IsCancellationRequested; } }

        public WorkspacePage(MainForm main, SplitMode mode)
        {
            // Construction order matters: controls are wired first, then ApplyTexts, then SetMode,
            // which sees _ready false and treats the mode as changed, and only then _ready becomes
            // true so UpdateResultView can bind.
            _main = main;
            _mode = mode;

            // The discard parameters keep the handler bodies independent of the sender.
            _drop.FileDropped += delegate(object _, string path) { LoadFile(path); };
            _drop.BrowseRequested += delegate(object _, EventArgs _) { BrowseSource(); };
            Controls.Add(_drop);

            Controls.Add(_descCard);
            _descCard.Radius = 14;
            _lblFnName.UseFont = Theme.FontH2;
            _lblFnName.UseColor = Theme.P.TextPrimary;
            _descCard.Controls.Add(_lblFnName);
            _lblFnDesc.UseFont = Theme.FontBody;
            _lblFnDesc.UseColor = Theme.P.TextSecondary;
            _lblFnDesc.Wrap = true;
            _descCard.Controls.Add(_lblFnDesc);
            _lblParams.UseFont = Theme.FontTiny;
            _lblParams.UseColor = Theme.P.TextMuted;
            _descCard.Controls.Add(_lblParams);
            _descCard.Controls.Add(_divider);

            _lblRowsCap.UseFont = Theme.FontBody;
            _lblRowsCap.UseColor = Theme.P.TextSecondary;
            _descCard.Controls.Add(_lblRowsCap);
            _rowsBox.Placeholder = "1000";
            // Seeded from settings but not trusted; ParseRows validates the text again when a
            // split starts.
            _rowsBox.Text = AppSettings.Current.RowsPerFile.ToString();
            // Blocks every typed character that is neither a digit nor a control key, so Backspace
            // and similar keys still work.
            _rowsBox.Inner.KeyPress += delegate(object _, KeyPressEventArgs e)
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) { e.Handled = true; }
            };
            _descCard.Controls.Add(_rowsBox);
            _lblRowsUnit.UseFont = Theme.FontSmall;
            _lblRowsUnit.UseColor = Theme.P.TextMuted;
            _descCard.Controls.Add(_lblRowsUnit);
            _lblRepeat.UseFont = Theme.FontBody;
            _lblRepeat.UseColor = Theme.P.TextSecondary;
            _tglRepeat.SetSilent(AppSettings.Current.RepeatHeader);
            _descCard.Controls.Add(_lblRepeat);
            _descCard.Controls.Add(_tglRepeat);

            _lblSheet.UseFont = Theme.FontBody;
            _lblSheet.UseColor = Theme.P.TextSecondary;
            _descCard.Controls.Add(_lblSheet);
            // A new sheet selection can change both the column list and the preview;
            // ReloadSheetDependentViews ignores it while _pickSync is set.
            _sheetPick.SelectedIndexChanged += delegate(object _, EventArgs _) { ReloadSheetDependentViews(); };
            _descCard.Controls.Add(_sheetPick);
            _lblCol.UseFont = Theme.FontBody;
            _lblCol.UseColor = Theme.P.TextSecondary;
            _descCard.Controls.Add(_lblCol);
            // Changing the grouping column needs no column reload, only a fresh preview, and is
            // skipped during programmatic fills.
            _colPick.SelectedIndexChanged += delegate(object _, EventArgs _) { if (!_pickSync) { RefreshPreview(); } };
            _descCard.Controls.Add(_colPick);
            _lblHeader.UseFont = Theme.FontBody;
            _lblHeader.UseColor = Theme.P.TextSecondary;
            _lblHeader.Wrap = true;
            // The header toggle is set to on before its handler is attached, so construction does
            // not trigger a reload.
            _tglHeader.SetSilent(true);
            // The header flag changes how GetColumns names columns and what the preview shows, so
            // both are reloaded.
            _tglHeader.CheckedChanged += delegate(object _, EventArgs _) { ReloadSheetDependentViews(); };
            _descCard.Controls.Add(_lblHeader);
            _descCard.Controls.Add(_tglHeader);

            Controls.Add(_resultCard);
            _resultCard.Radius = 14;
            _lblResultTitle.UseFont = Theme.FontH2;
            _lblResultTitle.UseColor = Theme.P.TextPrimary;
            _resultCard.Controls.Add(_lblResultTitle);
            _tabs.SelectedIndexChanged += delegate(object _, EventArgs _) { UpdateResultView(); };
            _resultCard.Controls.Add(_tabs);
            _lblResultMeta.UseFont = Theme.FontSmall;
            _lblResultMeta.UseColor = Theme.P.TextMuted;
            _lblResultMeta.TextAlign = ContentAlignment.MiddleRight;
            _resultCard.Controls.Add(_lblResultMeta);
            _btnResultOpen.Variant = ButtonVariant.Secondary;
            _btnResultOpen.Icon = Glyph.FolderOpen;
            _btnResultOpen.Height = 32;
            _btnResultOpen.Visible = false;
            // Prefers the report's output directory over the text box, because the two can differ,
            // for example after the box was edited since the run.
            _btnResultOpen.Click += delegate(object _, EventArgs _) { OpenOutput(_report?.OutputDir ?? _outBox.Text.Trim()); };
            _resultCard.Controls.Add(_btnResultOpen);
            _btnResultCopy.Variant = ButtonVariant.Ghost;
            _btnResultCopy.Icon = Glyph.Copy;
            _btnResultCopy.Height = 32;
            _btnResultCopy.Visible = false;
            _btnResultCopy.Click += delegate(object _, EventArgs _) { CopyList(); };
            _resultCard.Controls.Add(_btnResultCopy);

            GridStyle.Apply(_grid);
            // OpenFileRow checks the active tab itself, so double-clicks on the preview grid do
            // nothing.
            _grid.CellDoubleClick += delegate(object _, DataGridViewCellEventArgs e) { OpenFileRow(e.RowIndex); };
            _resultCard.Controls.Add(_grid);

            // The grid, log and empty-state label all share one body rectangle; UpdateResultView
            // shows only one of them at a time.
            _log.Fill = Theme.P.CardAlt;
            _log.Visible = false;
            _resultCard.Controls.Add(_log);

            _empty.UseFont = Theme.FontBody;
            _empty.UseColor = Theme.P.TextMuted;
            _empty.TextAlign = ContentAlignment.MiddleCenter;
            _empty.Wrap = true;
            _resultCard.Controls.Add(_empty);

            Controls.Add(_execCard);
            _execCard.Radius = 14;
            _lblOut.UseFont = Theme.FontSmallBold;
            _lblOut.UseColor = Theme.P.TextSecondary;
            _execCard.Controls.Add(_lblOut);
            _outBox.Text = AppSettings.Current.DefaultOutputDir;
            _execCard.Controls.Add(_outBox);
            _btnBrowseOut.Variant = ButtonVariant.Secondary;
            _btnBrowseOut.Icon = Glyph.Folder;
            _btnBrowseOut.Height = 38;
            _btnBrowseOut.Click += delegate(object _, EventArgs _) { BrowseOutput(); };
            _execCard.Controls.Add(_btnBrowseOut);
            _btnOpenOut.Icon = Glyph.FolderOpen;
            _btnOpenOut.Size = new Size(42, 38);
            _btnOpenOut.Radius = 9;
            _btnOpenOut.IconSize = 17;
            _btnOpenOut.HoverColor = Theme.P.Accent;
            _btnOpenOut.Click += delegate(object _, EventArgs _) { OpenOutput(_outBox.Text.Trim()); };
            _execCard.Controls.Add(_btnOpenOut);
            _progress.Height = 6;
            _execCard.Controls.Add(_progress);
            _lblStatus.UseFont = Theme.FontSmall;
            _lblStatus.UseColor = Theme.P.TextMuted;
            _execCard.Controls.Add(_lblStatus);
            _btnStart.Variant = ButtonVariant.Primary;
            _btnStart.Icon = Glyph.Bolt;
            _btnStart.Height = 40;
            // Stays disabled until LoadFile succeeds and is re-enabled by FinishSplit.
            _btnStart.Enabled = false;
            _btnStart.Click += delegate(object _, EventArgs _) { StartSplit(); };
            _execCard.Controls.Add(_btnStart);
            _btnCancel.Variant = ButtonVariant.Secondary;
            _btnCancel.Height = 40;
            _btnCancel.Enabled = false;
            _btnCancel.Click += delegate(object _, EventArgs _) { CancelSplit(); };
            _execCard.Controls.Add(_btnCancel);

            // Texts are applied before SetMode so the width measurements in layout see real label
            // text rather than empty strings.
            ApplyTexts();
            SetMode(mode);
            _ready = true;
            UpdateResultView();
        }

        /// <summary>
        /// Puts Lang text into every label and button, then widens each button to fit its text;
        /// called from the constructor and from Retranslate.
        /// </summary>
        private void ApplyTexts()
        {
            _lblParams.Text = Lang.T("拆分参数");
            _lblRowsCap.Text = Lang.T("每个文件的数据行数");
            _lblRowsUnit.Text = Lang.T("行");
            _lblRepeat.Text = Lang.T("每个分片重复标题行");
            _lblCol.Text = Lang.T("分组列");
            _lblHeader.Text = Lang.T("首行是标题行（不参与数据拆分）");
            _lblResultTitle.Text = Lang.T("执行结果");
            // The array is kept in a field because TabsWidth measures these same strings during
            // layout.
            _tabTexts = new[] { Lang.T("数据预览"), Lang.T("运行日志"), Lang.T("输出文件") };
            _tabs.SetItems(_tabTexts);
            _btnResultOpen.Text = Lang.T("打开目录");
            _btnResultCopy.Text = Lang.T("复制清单");
            _lblOut.Text = Lang.T("输出目录");
            _btnBrowseOut.Text = Lang.T("浏览");
            // Derived from current state rather than a fixed string, so retranslating mid-run or
            // after a run keeps the right status.
            _lblStatus.Text = CurrentStatusText();
            _btnStart.Text = Lang.T("开始拆分");
            _btnCancel.Text = Lang.T("取消");
            // Each minimum width keeps short labels from producing cramped buttons.
            _btnResultOpen.Width = BtnWidth(_btnResultOpen.Text, 108);
            _btnResultCopy.Width = BtnWidth(_btnResultCopy.Text, 104);
            _btnBrowseOut.Width = BtnWidth(_btnBrowseOut.Text, 92);
            _btnStart.Width = BtnWidth(_btnStart.Text, 152);
            _btnCancel.Width = BtnWidth(_btnCancel.Text, 96);
            // Forces the description card's children to repaint with their new text.
            foreach (Control c in _descCard.Controls) { c.Invalidate(); }
        }

        // —— 语言切换 ——

        /// <summary>语言切换后刷新全部运行时文本：按钮会被重新测宽，页面布局随之重算。</summary>
        public void Retranslate()
        {
            // SetMode with the unchanged mode refreshes the mode name and description text without
            // reloading data, because changed is false once _ready is set.
            ApplyTexts();
            SetMode(_mode);
            // Resetting the bound tab forces BindGrid to rebuild, so the Files grid headers pick
            // up the new language.
            _boundTab = -1;
            UpdateResultView();
            LayoutPage();
            Invalidate(true);
        }

        /// <summary>
        /// Adds 40 px of padding to the measured text and never goes below min; for example a 70 px
        /// label gives 110, which the start button's minimum raises to 152.
        /// </summary>
        private static int BtnWidth(string text, int min)
        {
            return Math.Max(min, TextRenderer.MeasureText(text, Theme.FontBodyBold).Width + 40);
        }

        /// <summary>
        /// The order sets priority: a running split wins, then a finished report with files, then
        /// the no-file prompt, then the file-ready prompt.
        /// </summary>
        private string CurrentStatusText()
        {
            if (_runActive) { return Lang.T("正在拆分…"); }
            if (_report != null && _report.Files != null && _report.Files.Count > 0)
            {
                return Lang.F("完成 · 生成 {0} 个文件 · {1} 行 · 用时 {2}s",
                    _report.Files.Count, _report.TotalRows.ToString("N0", CultureInfo.InvariantCulture), _report.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
            }
            if (_sourcePath.Length == 0) { return Lang.T("准备就绪 · 请先载入一个 Excel 文件"); }
            return Lang.T("文件已就绪 · 点击「开始拆分」执行任务");
        }

        // —— 布局 ——

        protected override void LayoutPage()
        {
            // Below these sizes the arithmetic would produce negative or overlapping bounds, so
            // layout is skipped.
            if (Width < 320 || Height < 240) { return; }
            // 参数区为固定高度，结果区吃掉剩余空间。
            int inner = Width - PadX * 2;
            // Rows mode needs a taller card because LayoutRowsParams uses two parameter rows.
            int descH = _mode == SplitMode.ByRows ? 258 : 212;
            int dropH = Height < 820 ? 108 : DropH;
            // The drop zone shrinks to make room for the other cards. For example, with Height 700
            // in rows mode, min(108, 700 − 348 − 258 = 94) gives 94, which lies within 64..132 and
            // is kept.
            dropH = Num.Clamp(Math.Min(dropH, Height - 348 - descH), 64, DropH);
            _drop.SetBounds(PadX, PadTop, inner, dropH);

            int y2 = PadTop + dropH + Gap;
            _descCard.SetBounds(PadX, y2, inner, descH);

            int y3 = y2 + descH + Gap;
            // The result card gets whatever height remains between the description card and the
            // bottom card, with a floor of 130.
            int h1 = Math.Max(130, Height - PadBottom - ExecH - Gap - y3);
            // The execution card is anchored to the bottom edge regardless of the other cards.
            int y4 = Height - PadBottom - ExecH;
            _resultCard.SetBounds(PadX, y3, inner, h1);
            _execCard.SetBounds(PadX, y4, inner, ExecH);

            LayoutDesc();
            LayoutResult();
            LayoutExec();
        }

        private void LayoutDesc()
        {
            // The name and description start 62 px to the right of the parameter column, leaving
            // space at their left inside the card.
            Rectangle c = _descCard.ContentRect;
            int px = c.X + 20;
            int pw = c.Width - 40;

            _lblFnName.SetBounds(px + 62, c.Y + 18, pw - 62, 24);
            _lblFnDesc.SetBounds(px + 62, c.Y + 44, pw - 62, 58);

            int sep = c.Y + 106;
            _divider.SetBounds(px, sep, pw, 1);

            _lblParams.SetBounds(px, sep + 12, pw, 18);
            // Parameters start 38 px below the divider, under the "parameters" caption.
            int row = sep + 38;
            LayoutParams(px, row, pw);
        }

        /// <summary>
        /// Rows mode hands off to LayoutRowsParams. Column mode lays out sheet picker, column
        /// picker and header toggle on one row. Sheet mode leaves only the header toggle, starting
        /// at the left edge.
        /// </summary>
        private void LayoutParams(int px, int y, int pw)
        {
            int pr = px + pw;
            if (_mode == SplitMode.ByRows)
            {
                LayoutRowsParams(px, y, pw);
                return;
            }
            int x = px;
            if (_mode == SplitMode.ByColumn)
            {
                int w1 = TextWidth(_lblSheet.Text, Theme.FontBody);
                _lblSheet.SetBounds(x, y, w1, 40);
                x += w1 + 10;
                int w2 = TextWidth(_lblCol.Text, Theme.FontBody);
                int hw = Math.Min(TextWidth(_lblHeader.Text, Theme.FontBody), 250);
                // Both pickers get the same width, half of what remains after labels, gaps, toggle
                // and header text, clamped to 110..220. For example, pw 900, w1 80, w2 70 and hw
                // 250 give (900 − 520) / 2 = 190.
                int fw = Num.Clamp((pw - (w1 + 10) - 22 - w2 - 10 - 24 - 54 - hw) / 2, 110, 220);
                _sheetPick.SetBounds(x, y + 1, fw, 38);
                x += fw + 22;
                _lblCol.SetBounds(x, y, w2, 40);
                x += w2 + 10;
                _colPick.SetBounds(x, y + 1, fw, 38);
                x += fw + 24;
            }
            _tglHeader.SetBounds(x, y + 8, 44, 24);
            // Keeps at least 120 px for the header label even if that runs past the right edge.
            _lblHeader.SetBounds(x + 54, y + 8, Math.Max(120, pr - x - 54), 24);
        }

        /// <summary>
        /// First row holds the rows count, its unit and the repeat-header toggle; the second row,
        /// 46 px lower, holds the sheet picker and header toggle.
        /// </summary>
        private void LayoutRowsParams(int px, int y, int pw)
        {
            int pr = px + pw;
            int x1 = TextWidth(_lblRowsCap.Text, Theme.FontBody);
            _lblRowsCap.SetBounds(px, y, x1, 40);
            int x = px + x1 + 10;
            _rowsBox.SetBounds(x, y + 1, 110, 38);
            x += 118;
            _lblRowsUnit.SetBounds(x, y, 30, 40);
            x += 36;
            _tglRepeat.SetBounds(x, y + 8, 44, 24);
            x += 54;
            _lblRepeat.SetBounds(x, y, Math.Max(80, pr - x), 40);

            int row2 = y + 40 + 6;
            int w1 = TextWidth(_lblSheet.Text, Theme.FontBody);
            _lblSheet.SetBounds(px, row2, w1, 40);
            int x2 = px + w1 + 10;
            int hw = Math.Min(TextWidth(_lblHeader.Text, Theme.FontBody), 250);
            int usedW = w1 + 10 + 24 + 54 + hw;
            // Sheet picker width after fixed parts, clamped to 150..250. For example, pw 900, w1
            // 80 and hw 250 give usedW 418, so 900 − 418 − 60 = 422, which clamps to 250.
            int fw = Num.Clamp(pw - usedW - 60, 150, 250);
            _sheetPick.SetBounds(x2, row2 + 1, fw, 38);
            int x3 = x2 + fw + 24;
            _tglHeader.SetBounds(x3, row2 + 8, 44, 24);
            _lblHeader.SetBounds(x3 + 54, row2 + 8, Math.Max(120, pr - x3 - 54), 24);
        }

        /// <summary>
        /// Lays out the title and tabs on the left, the two action buttons on the right, the meta
        /// label in between, and the shared body rectangle below.
        /// </summary>
        private void LayoutResult()
        {
            Rectangle c = _resultCard.ContentRect;
            int px = c.X + 18;
            int pw = c.Width - 36;

            // 标题 + 标签页，操作按钮固定在右侧
            int titleW = TextWidth(_lblResultTitle.Text, Theme.FontH2);
            _lblResultTitle.SetBounds(px, c.Y + 15, titleW, 28);
            int tabsW = TabsWidth();
            _tabs.SetBounds(px + titleW + 22, c.Y + 14, tabsW, 30);

            int right = px + pw;
            // 右侧按钮水平居右。
            _btnResultCopy.SetBounds(right - _btnResultCopy.Width, c.Y + 13, _btnResultCopy.Width, 32);
            // Open sits 8 px left of Copy. Both buttons are positioned even while hidden, because
            // the meta width below is measured against Open's left edge.
            _btnResultOpen.SetBounds(right - _btnResultCopy.Width - 8 - _btnResultOpen.Width, c.Y + 13, _btnResultOpen.Width, 32);

            // 剩余宽度不少于 90 时才显示 meta。
            int metaX = _tabs.Right + 20;
            // With little room the meta text is hidden entirely instead of being squeezed into a
            // sliver.
            int metaW = _btnResultOpen.Left - 16 - metaX;
            _lblResultMeta.Visible = metaW >= 90;
            _lblResultMeta.SetBounds(metaX, c.Y + 15, Math.Max(0, metaW), 28);

            int top = c.Y + 12 + 46;
            // Body height never drops below 40 px even in a very short card.
            Rectangle body = new Rectangle(px, top, pw, Math.Max(40, c.Bottom - top - 14));
            _grid.Bounds = body;
            _log.Bounds = body;
            _empty.Bounds = body;
        }

        /// <summary>
        /// Sizes all tabs as wide as the widest label plus 20 px, with a floor of 312; for example,
        /// a widest label of 90 px gives 3 × 90 + 20 = 290, raised to 312.
        /// </summary>
        private int TabsWidth()
        {
            int w = 0;
            foreach (string t in _tabTexts)
            {
                w = Math.Max(w, TextRenderer.MeasureText(t, Theme.FontSmallBold).Width);
            }
            return Math.Max(312, w * Math.Max(1, _tabTexts.Length) + 20);
        }

        /// <summary>
        /// Empty text measures as 0 so hidden or unset labels take no space; otherwise 18 px of
        /// padding is added.
        /// </summary>
        private static int TextWidth(string text, Font font)
        {
            return text.Length == 0 ? 0 : TextRenderer.MeasureText(text, font).Width + 18;
        }

        private void LayoutExec()
        {
            Rectangle c = _execCard.ContentRect;
            int px = c.X + 20;
            int pw = c.Width - 40;

            int btnW = _btnBrowseOut.Width;
            // The label is at least 66 px wide so the text box does not shift much between
            // languages.
            int labelW = Math.Max(66, TextWidth(Lang.T("输出目录"), Theme.FontSmallBold));
            _lblOut.SetBounds(px, c.Y + 12, labelW, 38);
            int boxX = px + labelW + 4;
            // The box takes the rest of the row after reserving the browse button, the 42 px open
            // button and their gaps, but stays at least 110 px.
            int boxW = Math.Max(110, (px + pw) - 42 - 8 - btnW - 10 - boxX);
            _outBox.SetBounds(boxX, c.Y + 12, boxW, 38);
            _btnBrowseOut.SetBounds(_outBox.Right + 10, c.Y + 12, btnW, 38);
            _btnOpenOut.SetBounds(_btnBrowseOut.Right + 8, c.Y + 12, 42, 38);

            int startW = _btnStart.Width;
            int cancelW = _btnCancel.Width;
            _progress.SetBounds(px, c.Y + 62, pw, 6);
            // The status label fills whatever the start and cancel buttons leave on the second
            // row.
            _lblStatus.SetBounds(px, c.Y + 78, Math.Max(80, pw - startW - cancelW - 30), 40);
            _btnStart.SetBounds(px + pw - startW, c.Y + 78, startW, 40);
            // Cancel is placed relative to Start, so both stay right-aligned whatever their
            // measured widths.
            _btnCancel.SetBounds(_btnStart.Left - 10 - cancelW, c.Y + 78, cancelW, 40);
        }

        // —— 外部入口 ——

        public void SetMode(SplitMode mode)
        {
            // On the first call from the constructor _ready is false, so it counts as a change and
            // the initial data views load; repeating the same mode later skips the reloads.
            bool changed = _mode != mode || !_ready;
            _mode = mode;
            bool rows = mode == SplitMode.ByRows;
            bool col = mode == SplitMode.ByColumn;

            _lblFnName.Text = ModeName(mode);
            _lblFnDesc.Text = ModeDesc(mode);
            // Row-count controls exist only for rows mode, and the grouping column only for column
            // mode; sheet mode hides the sheet picker because every sheet is exported.
            _lblRowsCap.Visible = _rowsBox.Visible = _lblRowsUnit.Visible = rows;
            _lblRepeat.Visible = _tglRepeat.Visible = rows;
            _lblSheet.Text = rows ? Lang.T("目标工作表") : Lang.T("工作表");
            _lblSheet.Visible = _sheetPick.Visible = rows || col;
            _lblCol.Visible = _colPick.Visible = col;
            // Layout runs before the reloads because the description card height depends on the
            // mode.
            LayoutPage();

            // Columns reload before the preview so the column picker matches the selected sheet
            // when RefreshPreview reads the file.
            if (col && changed) { ReloadColumns(); }
            if (changed) { RefreshPreview(); }
        }

        protected override void OnLoad(EventArgs e)
        {
            // GridStyle.Configure runs here rather than in the constructor, once the control is
            // being loaded.
            base.OnLoad(e);
            GridStyle.Configure(_grid);
            LayoutPage();
        }

        /// <summary>
        /// Any mode other than BySheet and ByRows falls through to the column-grouping name;
        /// ModeDesc below follows the same rule.
        /// </summary>
        private static string ModeName(SplitMode m)
        {
            switch (m)
            {
                case SplitMode.BySheet: return Lang.T("按Sheet表拆分");
                case SplitMode.ByRows: return Lang.T("按固定行数拆分");
                default: return Lang.T("按列值分组拆分");
            }
        }

        private static string ModeDesc(SplitMode m)
        {
            switch (m)
            {
                case SplitMode.BySheet: return Lang.T("将Excel文件中的每一张Sheet表分别导出为一个独立的.xlsx 文件。\n例如：1个Excel文件，有5张Sheet表，则拆分后会生成5个.xlsx文件。");
                case SplitMode.ByRows: return Lang.T("将Excel文件中所选Sheet表按指定的行数从上到下切成若干个小文件，生成若干个.xlsx文件。\n例如：1个Excel文件，某个Sheet表中有10000行数据，按每1000行拆分，则拆分后生成10个.xlsx文件。");
                default: return Lang.T("将Excel文件中所选Sheet表按照所选列的不同取值分组，同一取值的所有行拆分为一个.xlsx文件。\n例如：1个Excel文件，某个Sheet表按列A的值分组，则按列A的值分组后生成多个.xlsx文件。");
            }
        }

        public void BrowseSource()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = Lang.T("选择要拆分的 Excel 文件");
                ofd.Filter = ExcelService.FileFilter;
                // Falls back to the desktop when the remembered folder no longer exists.
                ofd.InitialDirectory = Directory.Exists(AppSettings.Current.LastSourceDir)
                    ? AppSettings.Current.LastSourceDir
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                ofd.CheckFileExists = true;
                if (ofd.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    LoadFile(ofd.FileName);
                }
            }
        }

        /// <summary>
        /// Validates the path, then parses on the thread pool and applies the result on the UI
        /// thread; on failure, the previously loaded file stays usable.
        /// </summary>
        public void LoadFile(string path)
        {
            // A second request while one parse is pending is dropped without any message.
            if (_loading) { return; }
            if (!File.Exists(path))
            {
                UiDialog.Error(FindForm(), Lang.T("文件不存在"), Lang.F("找不到文件：\n{0}", path));
                return;
            }
            if (!DropZone.IsExcel(path))
            {
                UiDialog.Warn(FindForm(), Lang.T("格式不支持"), Lang.T("请选择 .xlsx / .xlsm / .xltx / .csv 格式的文件。"));
                return;
            }
            _loading = true;
            _lblStatus.Text = Lang.T("正在解析文件…");
            _progress.Indeterminate = true;
            _btnStart.Enabled = false;
            // Both branches return an anonymous object with identical property names and types;
            // the cast on null makes Error an Exception in both, so the compiler treats them as
            // one type and t.Result never rethrows the parse error.
            Task.Run(() =>
            {
                try
                {
                    using (XLWorkbook wb = ExcelService.Open(path))
                    {
                        List<SheetInfo> sheets = ExcelService.GetSheets(wb);
                        List<ColumnInfo> cols = new List<ColumnInfo>();
                        IXLWorksheet pick = PickPreviewSheet(wb, sheets);
                        // Column names depend on the header toggle's state at the time of the
                        // parse.
                        if (pick != null) { cols = ExcelService.GetColumns(pick, _tglHeader.Checked); }
                        // A workbook with no sheets yields an empty preview, which HasPreview then
                        // reports as nothing to show.
                        PreviewTable preview = pick == null ? new PreviewTable() : LoadPreview(pick);
                        return new { Error = (Exception)null, Path = path, Sheets = sheets, Columns = cols, Preview = preview };
                    }
                }
                catch (Exception ex)
                {
                    return new { Error = ex, Path = path, Sheets = new List<SheetInfo>(), Columns = new List<ColumnInfo>(), Preview = new PreviewTable() };
                }
            }).ContinueWith(t =>
            {
                // The page may be closed before parsing ends; updating a disposed control would
                // throw.
                if (IsDisposed) { return; }
                BeginInvoke((Action)delegate
                {
                    _loading = false;
                    _progress.Indeterminate = false;
                    var r = t.Result;
                    if (r.Error != null)
                    {
                        _lblStatus.Text = Lang.T("载入失败");
                        // The file loaded before stays loaded, so it can still be split.
                        _btnStart.Enabled = _sourcePath.Length > 0 && _cts == null;
                        _log.Append(Lang.F("载入失败：{0}", r.Error.Message), LogLevel.Error);
                        UiDialog.Error(FindForm(), Lang.T("无法读取文件"), r.Error.Message);
                        return;
                    }
                    _sourcePath = r.Path;
                    _sheets = r.Sheets;
                    _preview = r.Preview;
                    // A newly loaded source makes any earlier report meaningless, so it is
                    // dropped.
                    _report = null;

                    // The folder, recent list and settings file are written only after a
                    // successful load.
                    AppSettings.Current.LastSourceDir = Path.GetDirectoryName(r.Path) ?? "";
                    AppSettings.Current.PushRecent(r.Path);
                    AppSettings.Current.Save();

                    FileInfo fi = new FileInfo(r.Path);
                    _drop.HasFile = true;
                    _drop.FileName = fi.Name;
                    // The file info shows size, sheet count, total rows across all sheets and last
                    // write time, with invariant-culture number and date formats.
                    _drop.FileMeta = Lang.F("{0}  ·  {1} 个工作表  ·  {2} 行  ·  修改于 {3}", ExcelService.HumanSize(fi.Length), r.Sheets.Count,
                        r.Sheets.Sum(s => s.RowCount).ToString("N0", CultureInfo.InvariantCulture), fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                    _drop.Invalidate();

                    // Filling the pickers changes their selection; with _pickSync set, none of
                    // that reopens the workbook, and the finally block clears the flag even if
                    // filling throws.
                    _pickSync = true;
                    try
                    {
                        _sheetPick.Items.Clear();
                        foreach (SheetInfo s in r.Sheets) { _sheetPick.Items.Add(s.Name); }
                        // DefaultSheetIndex applies the same visible-and-non-empty rule as
                        // PickPreviewSheet, so the picker shows the sheet the preview was read
                        // from.
                        int picked = DefaultSheetIndex(r.Sheets);
                        if (picked >= 0) { _sheetPick.SelectedIndex = picked; }
                        // The preview came from the same sheet; the grid must be rebound for it.
                        _previewSheet = picked >= 0 ? r.Sheets[picked].Name : "";
                        _boundTab = -1;
                        SetColumns(r.Columns);
                    }
                    finally { _pickSync = false; }

                    // The log is restarted per file so entries from an earlier source do not mix
                    // in.
                    _log.Clear();
                    _log.Append(Lang.F("已载入：{0}（{1} 个工作表）", fi.Name, r.Sheets.Count), LogLevel.Success);
                    _lblStatus.Text = Lang.T("文件已就绪 · 点击「开始拆分」执行任务");
                    _btnStart.Enabled = true;
                    // The explicit UpdateResultView after selecting the preview tab rebinds the
                    // grid, because _boundTab was reset above.
                    _tabs.SelectedIndex = TabPreview;
                    UpdateResultView();
                    _main.Toast(Lang.T("文件载入成功"), Glyph.Check, Theme.P.Success);
                });
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>预览取第一个“可见且含数据”的工作表。</summary>
        private static IXLWorksheet PickPreviewSheet(XLWorkbook wb, List<SheetInfo> sheets)
        {
            // Falls back to the first sheet when none is both visible and non-empty, and returns
            // null only for an empty list; the worksheet is then found by name.
            SheetInfo s = sheets.FirstOrDefault(x => !x.Hidden && x.RowCount > 0) ?? sheets.FirstOrDefault();
            string name = s == null ? null : s.Name;
            return name == null ? null : wb.Worksheets.FirstOrDefault(w => w.Name == name);
        }

        /// <summary>
        /// For sheets [hidden with 10 rows, visible with 0 rows, visible with 5 rows] this returns
        /// 2; if every sheet is hidden or empty it returns 0, and an empty list gives −1.
        /// </summary>
        private static int DefaultSheetIndex(List<SheetInfo> sheets)
        {
            for (int i = 0; i < sheets.Count; i++)
            {
                if (!sheets[i].Hidden && sheets[i].RowCount > 0) { return i; }
            }
            return sheets.Count > 0 ? 0 : -1;
        }

        /// <summary>加载预览：多取一行判断是否被截断。</summary>
        private static PreviewTable LoadPreview(IXLWorksheet ws)
        {
            // Asks for 21 rows so that one row beyond the preview limit can signal truncation.
            return ExcelService.LoadPreview(ws, PreviewRows + 1, PreviewCols);
        }

        /// <summary>
        /// Selecting the first entry raises the picker's change event; callers set _pickSync first
        /// so that does not start a preview reload.
        /// </summary>
        private void SetColumns(List<ColumnInfo> cols)
        {
            _colPick.Items.Clear();
            foreach (ColumnInfo c in cols) { _colPick.Items.Add(c.Name); }
            if (_colPick.Items.Count > 0) { _colPick.SelectedIndex = 0; }
        }

        /// <summary>
        /// Reopens the source synchronously on the UI thread to read column names for the selected
        /// sheet; any error keeps the current list.
        /// </summary>
        private void ReloadColumns()
        {
            if (_sourcePath.Length == 0) { return; }
            string sheetName = _sheetPick.SelectedItem;
            if (sheetName.Length == 0) { return; }
            try
            {
                using (XLWorkbook wb = ExcelService.Open(_sourcePath))
                {
                    IXLWorksheet ws = wb.Worksheets.FirstOrDefault(s => s.Name == sheetName);
                    if (ws == null) { return; }
                    // Saves and restores the earlier flag instead of clearing it, so a surrounding
                    // _pickSync section stays protected.
                    bool prev = _pickSync;
                    _pickSync = true;
                    try { SetColumns(ExcelService.GetColumns(ws, _tglHeader.Checked)); }
                    finally { _pickSync = prev; }
                }
            }
            catch { /* 忽略：保留现有列 */ }
        }

        /// <summary>
        /// Shared handler for sheet and header-toggle changes; column mode also needs new column
        /// names before the preview.
        /// </summary>
        private void ReloadSheetDependentViews()
        {
            if (_pickSync) { return; }
            if (_mode == SplitMode.ByColumn) { ReloadColumns(); }
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            if (_sourcePath.Length == 0) { return; }
            // Sheet mode ignores the picker and previews the automatically chosen sheet; the other
            // modes preview exactly the selected sheet.
            string sheetName = _mode == SplitMode.BySheet ? "" : _sheetPick.SelectedItem;
            try
            {
                using (XLWorkbook wb = ExcelService.Open(_sourcePath))
                {
                    IXLWorksheet ws = sheetName.Length > 0
                        ? wb.Worksheets.FirstOrDefault(s => s.Name == sheetName)
                        : PickPreviewSheet(wb, ExcelService.GetSheets(wb));
                    if (ws == null) { return; }
                    _preview = LoadPreview(ws);
                    _previewSheet = ws.Name;
                }
            }
            catch (Exception ex)
            {
                // On failure the old preview stays in place and only a warning is logged.
                _log.Append(Lang.F("预览失败：{0}", ex.Message), LogLevel.Warning);
            }
            // The grid is rebound only if the preview tab is showing; the other tabs will rebind
            // on their own because _boundTab differs when the user returns.
            if (_tabs.SelectedIndex == TabPreview) { _boundTab = -1; UpdateResultView(); }
        }

        // —— 结果区与表格绑定 ——

        private void UpdateResultView()
        {
            // Calls made during construction, before _ready is set, are ignored.
            if (!_ready) { return; }
            int tab = _tabs.SelectedIndex;
            _grid.Visible = false;
            _log.Visible = false;
            _empty.Visible = false;
            // The open and copy actions apply only to output files, so they are hidden on the
            // other tabs.
            bool showActions = tab == TabFiles;
            _btnResultOpen.Visible = showActions;
            _btnResultCopy.Visible = showActions;

            if (tab == TabLog)
            {
                _log.Visible = true;
                _lblResultMeta.Text = "";
                // Recording the log tab as bound means a later switch back to a grid tab always
                // rebinds.
                _boundTab = tab;
                return;
            }

            if (tab == TabPreview && !HasPreview)
            {
                _empty.Text = Lang.F("尚未载入文件\r\n把 Excel 文件拖到上方区域，即可在此预览前 {0} 行数据", PreviewRows);
                _empty.Visible = true;
                _lblResultMeta.Text = "";
                _boundTab = tab;
                return;
            }

            if (tab == TabFiles && !HasFiles)
            {
                _empty.Text = Lang.T("还没有拆分结果\r\n完成一次拆分后，这里会列出全部输出文件");
                _empty.Visible = true;
                _lblResultMeta.Text = "";
                _boundTab = tab;
                return;
            }

            // Rebuilding the grid is skipped when it already holds this tab; setting _boundTab to
            // −1 forces a rebuild.
            if (_boundTab != tab) { BindGrid(tab); }
            _grid.Visible = true;
            UpdateMeta(tab);
            _boundTab = tab;
        }

        private bool HasPreview
        {
            get { return _preview != null && _preview.Headers != null && _preview.Headers.Length > 0 && _preview.Rows.Count > 0; }
        }

        private bool HasFiles
        {
            get { return _report != null && _report.Files != null && _report.Files.Count > 0; }
        }

        /// <summary>
        /// Clears all columns and rows, then fills them from either the preview or the report,
        /// inside SuspendLayout/ResumeLayout so the grid lays out once.
        /// </summary>
        private void BindGrid(int tab)
        {
            _grid.SuspendLayout();
            _grid.Columns.Clear();
            _grid.Rows.Clear();
            if (tab == TabPreview && _preview != null)
            {
                for (int i = 0; i < _preview.Headers.Length; i++)
                {
                    // Preview columns have a fixed width and cannot be sorted, so the displayed
                    // order stays the sheet's row order.
                    _grid.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        HeaderText = _preview.Headers[i],
                        Name = "c" + i,
                        Width = 138,
                        SortMode = DataGridViewColumnSortMode.NotSortable,
                        Resizable = DataGridViewTriState.True
                    });
                }
                foreach (string[] row in _preview.Rows) { _grid.Rows.Add(row); }
            }
            else if (tab == TabFiles && _report != null)
            {
                // Row order here is exactly the order of _report.Files, which OpenFileRow relies
                // on to map a grid row back to a file.
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "#", Name = "idx", Width = 60 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("文件名"), Name = "name", Width = 380 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("分组 / 来源"), Name = "group", Width = 170 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("数据行"), Name = "rows", Width = 110 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("大小"), Name = "size", Width = 120 });
                int n = 1;
                foreach (SplitFileResult f in _report.Files)
                {
                    // Numbering starts at 1; row counts use invariant thousands separators, and
                    // sizes use ExcelService.HumanSize.
                    _grid.Rows.Add((n++).ToString(CultureInfo.InvariantCulture), f.FileName, f.Group,
                        f.DataRows.ToString("N0", CultureInfo.InvariantCulture), ExcelService.HumanSize(f.SizeBytes));
                }
            }
            _grid.ClearSelection();
            _grid.ResumeLayout();
        }

        private void UpdateMeta(int tab)
        {
            if (tab == TabPreview && _preview != null)
            {
                // Shows the sheet name, rows held in the preview, total size of the sheet, and a
                // truncation note when the preview flags it.
                _lblResultMeta.Text = Lang.F("{0}  ·  前 {1} 行预览  ·  {2} 行 × {3} 列{4}", _previewSheet, _preview.Rows.Count,
                    _preview.TotalRows.ToString("N0", CultureInfo.InvariantCulture), _preview.TotalColumns,
                    _preview.Truncated ? Lang.T("  ·  已截断显示") : "");
                return;
            }
            if (tab == TabFiles && _report != null)
            {
                // Sums the byte sizes of all output files for one human-readable total.
                long total = _report.Files.Sum(f => f.SizeBytes);
                _lblResultMeta.Text = Lang.F("共 {0} 个文件  ·  合计 {1}  ·  用时 {2}s", _report.Files.Count,
                    ExcelService.HumanSize(total), _report.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
                return;
            }
            _lblResultMeta.Text = "";
        }

        // —— 输出目录 / 结果文件 ——

        private void BrowseOutput()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = Lang.T("选择拆分结果的保存位置");
                dlg.ShowNewFolderButton = true;
                if (Directory.Exists(_outBox.Text)) { dlg.SelectedPath = _outBox.Text; }
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    _outBox.Text = dlg.SelectedPath;
                    AppSettings.Current.DefaultOutputDir = dlg.SelectedPath;
                    AppSettings.Current.Save();
                }
            }
        }

        private void OpenOutput(string dir)
        {
            // Trims again because callers may pass the raw report path as well as box text.
            dir = dir.Trim();
            if (dir.Length == 0 || !Directory.Exists(dir))
            {
                UiDialog.Warn(FindForm(), Lang.T("目录不可用"), Lang.T("输出目录尚不存在，请先选择或执行一次拆分。"));
                return;
            }
            // Shell execution opens the folder in the system's default handler; failures are shown
            // rather than thrown.
            try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); }
            catch (Exception ex) { UiDialog.Error(FindForm(), Lang.T("无法打开目录"), ex.Message); }
        }

        private void OpenFileRow(int rowIndex)
        {
            // Double-clicks on the preview grid also arrive here and are ignored; header clicks
            // give rowIndex −1 and are rejected below.
            if (_tabs.SelectedIndex != TabFiles) { return; }
            if (_report == null || rowIndex < 0 || rowIndex >= _report.Files.Count) { return; }
            SplitFileResult f = _report.Files[rowIndex];
            if (!File.Exists(f.FullPath))
            {
                UiDialog.Warn(FindForm(), Lang.T("文件不存在"), Lang.F("文件已被移动或删除：\n{0}", f.FullPath));
                return;
            }
            try { Process.Start(new ProcessStartInfo(f.FullPath) { UseShellExecute = true }); }
            catch (Exception ex) { UiDialog.Error(FindForm(), Lang.T("无法打开文件"), ex.Message); }
        }

        private void CopyList()
        {
            if (_report == null || _report.Files.Count == 0) { return; }
            StringBuilder sb = new StringBuilder();
            // Tab-separated text with a header line pastes into spreadsheet cells; row counts are
            // written without separators, unlike the grid.
            sb.AppendLine(Lang.T("文件名\t分组\t数据行\t大小"));
            foreach (SplitFileResult f in _report.Files)
            {
                sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}", f.FileName, f.Group, f.DataRows, ExcelService.HumanSize(f.SizeBytes)));
            }
            try
            {
                Clipboard.SetText(sb.ToString());
                _main.Toast(Lang.T("文件清单已复制到剪贴板"), Glyph.Copy, Theme.P.Info);
            }
            catch (Exception ex) { UiDialog.Error(FindForm(), Lang.T("复制失败"), ex.Message); }
        }

        // —— 执行 ——

        public void StartSplit()
        {
            // A split needs a loaded source and an output directory; an existing _cts means a run
            // is already active and the click is ignored.
            if (_sourcePath.Length == 0) { UiDialog.Warn(FindForm(), Lang.T("尚未选择文件"), Lang.T("请先载入一个 Excel 文件。")); return; }
            if (_cts != null) { return; }

            string outDir = _outBox.Text.Trim();
            if (outDir.Length == 0) { UiDialog.Warn(FindForm(), Lang.T("缺少输出目录"), Lang.T("请先选择拆分结果的保存位置。")); return; }

            // All options are captured once here, so later edits to the controls do not affect a
            // running split. KeyColumnIndex clamps −1 from an empty picker to 0, and sheet mode
            // sends no target sheet.
            SplitOptions opt = new SplitOptions
            {
                Mode = _mode,
                SourcePath = _sourcePath,
                OutputDir = outDir,
                FileNamePrefix = "",
                CreateSubfolder = AppSettings.Current.CreateSubfolder,
                FirstRowIsHeader = _tglHeader.Checked,
                RowsPerFile = ParseRows(),
                RepeatHeader = _tglRepeat.Checked,
                TargetSheet = _mode == SplitMode.BySheet ? "" : _sheetPick.SelectedItem,
                KeyColumnIndex = Math.Max(0, _colPick.SelectedIndex),
                MaxFiles = AppSettings.Current.MaxFiles,
                KeepFormatting = AppSettings.Current.KeepFormatting,
                OpenOutputAfterFinish = AppSettings.Current.OpenOutputAfterFinish
            };

            // Run state is set before starting the engine so OnProgress does not drop the first
            // updates.
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            _runActive = true;
            _btnStart.Enabled = false;
            _btnCancel.Enabled = true;
            _progress.Value = 0;
            _lblStatus.Text = Lang.T("正在拆分…");
            // The view switches to the log tab so step messages are visible while the split runs.
            _tabs.SelectedIndex = TabLog;
            _log.Clear();
            _log.Append(Lang.F("开始拆分 · 模式：{0}", ModeName(_mode)), LogLevel.Step);
            _log.Append(Lang.F("源文件：{0}", Path.GetFileName(_sourcePath)), LogLevel.Info);

            // Progress<T> captures the UI synchronization context at construction, so it is
            // created here on the UI thread.
            Progress<ProgressInfo> progress = new Progress<ProgressInfo>(OnProgress);
            Stopwatch sw = Stopwatch.StartNew();
            // The continuation runs whatever the task's outcome; FinishSplit inspects the task
            // state itself.
            SplitEngine.RunAsync(opt, progress, token)
                .ContinueWith(t => { if (IsDisposed) { return; } BeginInvoke((Action)delegate { FinishSplit(t, sw); }); }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Updates arriving after FinishSplit cleared _runActive are dropped; calls from another
        /// thread are re-posted, and InvalidOperationException is swallowed when the handle is
        /// already gone.
        /// </summary>
        private void OnProgress(ProgressInfo info)
        {
            if (IsDisposed || _progress.IsDisposed) { return; }
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<ProgressInfo>)OnProgress, info); } catch (InvalidOperationException) { }
                return;
            }
            if (!_runActive) { return; }
            // Step messages always reach the log; ordinary messages update the status label and
            // are logged only at multiples of 10 percent, so 30 is logged but 35 is not.
            if (info.IsStep) { _log.Append(info.Message, LogLevel.Step); }
            else if (info.Message.Length > 0)
            {
                _lblStatus.Text = info.Message;
                if (info.Percent % 10 == 0) { _log.Append(info.Message, LogLevel.Info); }
            }
            _progress.Value = info.Percent;
        }

        /// <summary>
        /// Resets run state first so Start and Cancel are usable again in the cancelled, failed and
        /// successful paths alike.
        /// </summary>
        private void FinishSplit(Task<SplitReport> task, Stopwatch sw)
        {
            _runActive = false;
            _cts?.Dispose();
            _cts = null;
            _btnStart.Enabled = true;
            _btnCancel.Enabled = false;

            if (task.IsCanceled || task.IsFaulted)
            {
                // Cancellation is reported as a warning toast without a dialog; a fault also opens
                // an error dialog.
                if (task.IsCanceled)
                {
                    _lblStatus.Text = Lang.T("任务已取消");
                    _progress.Value = 0;
                    _log.Append(Lang.T("任务已被用户取消"), LogLevel.Warning);
                    _main.Toast(Lang.T("任务已取消"), Glyph.Stop, Theme.P.Warning);
                    return;
                }
                // GetBaseException unwraps the AggregateException to the underlying error; a
                // fallback covers the case where no exception is attached.
                Exception ex = task.Exception?.GetBaseException() ?? new Exception(Lang.T("未知错误"));
                _lblStatus.Text = Lang.T("拆分失败");
                _progress.Value = 0;
                _log.Append(Lang.F("失败：{0}", ex.Message), LogLevel.Error);
                UiDialog.Error(FindForm(), Lang.T("拆分失败"), ex.Message);
                return;
            }

            SplitReport r = task.Result;
            // The report is kept only on success, so a failed run leaves the previous results
            // listed.
            _report = r;
            _progress.Value = 100;
            _lblStatus.Text = Lang.F("完成 · 生成 {0} 个文件 · {1} 行 · 用时 {2}s", r.Files.Count,
                r.TotalRows.ToString("N0", CultureInfo.InvariantCulture), r.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
            _log.Append(_lblStatus.Text, LogLevel.Success);
            // At most 60 files are logged one by one; with 75 files, 60 lines are written and then
            // a note that 15 were omitted.
            foreach (SplitFileResult f in r.Files.Take(60))
            {
                _log.Append(Lang.F("  ↳ {0}  ({1} 行 · {2})", f.FileName, f.DataRows.ToString("N0", CultureInfo.InvariantCulture), ExcelService.HumanSize(f.SizeBytes)), LogLevel.Info);
            }
            if (r.Files.Count > 60) { _log.Append(Lang.F("  ↳ … 其余 {0} 个文件已省略", r.Files.Count - 60), LogLevel.Info); }

            _main.Toast(Lang.F("拆分完成，共生成 {0} 个文件", r.Files.Count), Glyph.Check, Theme.P.Success);

            if (AppSettings.Current.OpenOutputAfterFinish)
            {
                // Failure to open the output folder is ignored; the split itself already
                // succeeded.
                try { Process.Start(new ProcessStartInfo(r.OutputDir) { UseShellExecute = true }); } catch { }
            }

            // The Files tab is shown only when something was produced; otherwise the log stays
            // visible.
            if (r.Files.Count > 0)
            {
                _tabs.SelectedIndex = TabFiles;
                _boundTab = -1;
                UpdateResultView();
            }
        }

        /// <summary>
        /// Only requests cancellation; the button stays disabled and the final state is set by
        /// FinishSplit once the engine task ends.
        /// </summary>
        public void CancelSplit()
        {
            if (_cts == null) { return; }
            _btnCancel.Enabled = false;
            _lblStatus.Text = Lang.T("正在取消…");
            try { _cts.Cancel(); } catch { }
        }

        /// <summary>
        /// Accepts 1..1,000,000 rows per file; anything else, including empty, "0" or overflowing
        /// text, writes 1000 back into the box and returns 1000, while "2500" returns 2500.
        /// </summary>
        private int ParseRows()
        {
            int v;
            if (int.TryParse(_rowsBox.Text.Trim(), out v) && v >= 1 && v <= 1000000) { return v; }
            _rowsBox.Text = "1000";
            return 1000;
        }

        // —— 生命周期 ——

        public override void OnActivated()
        {
            // Restores the default output directory when the box was left empty, without
            // overwriting a user's entry.
            if (_outBox.Text.Trim().Length == 0) { _outBox.Text = AppSettings.Current.DefaultOutputDir; }
        }

        // —— 自检/调试 ——

        public void SelectTab(int index) { if (index >= TabPreview && index <= TabFiles) { _tabs.SelectedIndex = index; } }
        /// <summary>
        /// Null is stored as an empty string, which StartSplit then rejects as a missing directory.
        /// </summary>
        public void SetOutputDir(string dir) { _outBox.Text = dir ?? ""; }
        /// <summary>
        /// Reports −1 for files when no report exists, to tell it apart from a run that produced
        /// zero files.
        /// </summary>
        public string DebugState()
        {
            return string.Format("progress={0:0.##} status=[{1}] files={2}",
                _progress.Value, _lblStatus.Text, _report == null ? -1 : _report.Files.Count);
        }
    }
}
