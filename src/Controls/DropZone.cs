/*
 * Card-style drop target that takes one spreadsheet file, either by drag-and-drop or by clicking.
 * It raises FileDropped with the first dropped path, or BrowseRequested on a left click, and
 * leaves the file handling to the owner. The owner then sets FileName, FileMeta and HasFile. Only
 * the HasFile setter repaints, so it should be set last. Painting draws a shadowed card with a
 * dashed inner frame whose colour follows the drag and selection state. Inside the frame it shows
 * either a prompt with a browse pill or the chosen file's name and details with a swap pill.
 */
#nullable enable
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls;

/// <summary>文件拖放区：未选择时显示 虚线框+提示；选择后切换为已选文件信息。</summary>
public class DropZone : TPanel
{
    /// <summary>
    /// Set while an accepted file hovers over the control; it switches the frame to the stronger
    /// accent style.
    /// </summary>
    private bool _dragOver;
    private bool _hasFile;

    public event EventHandler<string>? FileDropped;
    public event EventHandler? BrowseRequested;

    public bool HasFile { get => _hasFile; set { _hasFile = value; Invalidate(); } }

    public override Color SurfaceColor => Theme.P.Card;
    public string FileName { get; set; } = "";
    public string FileMeta { get; set; } = "";

    public DropZone()
    {
        AllowDrop = true;
        Cursor = Cursors.Hand;
        Height = 132;
        DoubleBuffered = true;
        BackColor = Theme.P.AppBg;
        // Only the first dragged file is checked. Setting the effect to None when it is not a
        // spreadsheet keeps the drop from being offered at all.
        DragEnter += (_, e) =>
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            {
                var files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files is { Length: > 0 } && IsExcel(files[0]))
                {
                    e.Effect = DragDropEffects.Copy; _dragOver = true; Invalidate(); return;
                }
            }
            e.Effect = DragDropEffects.None;
        };
        DragLeave += (_, _) => { _dragOver = false; Invalidate(); };
        // The extension is not checked again here; acceptance relies on the effect chosen in
        // DragEnter.
        DragDrop += (_, e) =>
        {
            _dragOver = false; Invalidate();
            var files = (string[]?)e.Data?.GetData(DataFormats.FileDrop);
            if (files is { Length: > 0 }) FileDropped?.Invoke(this, files[0]);
        };
        // The whole card, in both states, raises BrowseRequested. The pills are only drawn and
        // have no click handling of their own.
        MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) BrowseRequested?.Invoke(this, EventArgs.Empty); };
    }

    /// <summary>
    /// The match ignores case, so "Data.XLSX" passes. A path with no extension gives "" and fails.
    /// ".xls" is accepted even though the hint text does not list it.
    /// </summary>
    public static bool IsExcel(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".xlsx" or ".xlsm" or ".xltx" or ".xls" or ".csv";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SetQuality();
        var p = Theme.P;
        using (var bg = new SolidBrush(Theme.P.AppBg)) g.FillRectangle(bg, ClientRectangle);
        // The inset of 6 on the left and top, and 13 off the size, leaves room for the shadow's
        // offset. Very small sizes skip drawing.
        var root = new Rectangle(6, 6, Width - 13, Height - 13);
        if (root.Width <= 10 || root.Height <= 10) return;

        // 悬浮的卡片
        g.SoftShadow(root, 14, p.Shadow, 5, 2);
        g.FillRound(root, 14, p.Card);

        var r = new Rectangle(root.X + 10, root.Y + 10, root.Width - 21, root.Height - 21);
        if (r.Width <= 12 || r.Height <= 12) return;
        // Drag-over wins over the selected state. The fill tint strength follows the same order:
        // 10%, 3.5%, then 1.2% of the border colour.
        var borderCol = _dragOver ? p.Accent : _hasFile ? p.Success : p.Accent;
        var fill = p.Card.Blend(borderCol, _dragOver ? 0.10 : _hasFile ? 0.035 : 0.012);
        g.FillRound(r, 12, fill);
        using (var pen = new Pen(borderCol.Alpha(_dragOver ? 220 : 110), _dragOver ? 2f : 1.4f)
        { DashStyle = DashStyle.Dash, DashPattern = new float[] { 6, 4 } })
        using (var path = Gfx.Round(r, 12)) g.DrawPath(pen, path);

        if (!_hasFile)
        {
            var iconR = new Rectangle(r.X + 26, r.Y + (r.Height - 48) / 2, 48, 48);
            using (var ib = new LinearGradientBrush(iconR, p.Accent, p.AccentAlt, 45))
                g.FillRound(iconR, 13, ib);
            Icons.Draw(g, Glyph.Export, new RectangleF(iconR.X + 14, iconR.Y + 14, 20, 20), Color.White, 1.7f);

            string browseLabel = Lang.T("选择文件");
            int browseW = PillWidth(browseLabel, 96);
            int textX = iconR.Right + 20;
            // 给右侧的「选择文件」浏览按钮留出足够空间
            int textW = Math.Max(80, r.Right - 12 - browseW - 16 - textX);

            Gfx.Text(g, _dragOver ? Lang.T("松开鼠标即可载入") : Lang.T("拖拽 Excel 文件到此处"), Theme.FontH3, p.TextPrimary,
                new Rectangle(textX, r.Y + r.Height / 2 - 25, textW, 24), ContentAlignment.MiddleLeft, true);
            Gfx.Text(g, Lang.T("支持 .xlsx / .xlsm / .xltx / .csv    也可以点击此处浏览文件"),
                Theme.FontSmall, p.TextSecondary, new Rectangle(textX, r.Y + r.Height / 2 + 3, textW, 20),
                ContentAlignment.MiddleLeft, true);

            // 浏览按钮视觉（整卡已可点击）
            var b = new Rectangle(r.Right - 12 - browseW, r.Y + r.Height / 2 - 17, browseW, 34);
            g.FillRound(b, 17, p.AccentSoft);
            g.StrokeRound(b, 17, p.AccentBorder);
            Gfx.Text(g, browseLabel, Theme.FontSmallBold, p.Accent, b, ContentAlignment.MiddleCenter, true);
        }
        else
        {
            var iconR = new Rectangle(r.X + 26, r.Y + (r.Height - 48) / 2, 48, 48);
            using (var ib = new LinearGradientBrush(iconR, p.Accent, p.AccentAlt, 45))
                g.FillRound(iconR, 13, ib);
            Icons.Draw(g, Glyph.Sheet, new RectangleF(iconR.X + 14, iconR.Y + 14, 20, 20), Color.White, 1.7f);
            string swapLabel = Lang.T("更换文件");
            int swapW = PillWidth(swapLabel, 106);
            int nameX = iconR.Right + 20;
            // Uses the same layout rule as the empty state, but reserves width for the swap pill
            // instead.
            int nameW = Math.Max(80, r.Right - 12 - swapW - 16 - nameX);
            Gfx.Text(g, FileName, Theme.FontH3, p.TextPrimary, new Rectangle(nameX, r.Y + r.Height / 2 - 25, nameW, 24),
                ContentAlignment.MiddleLeft, true);
            Gfx.Text(g, FileMeta, Theme.FontSmall, p.TextSecondary, new Rectangle(nameX, r.Y + r.Height / 2 + 3, nameW, 20),
                ContentAlignment.MiddleLeft, true);
            var swap = new Rectangle(r.Right - 12 - swapW, r.Y + r.Height / 2 - 17, swapW, 34);
            g.FillRound(swap, 17, p.Field);
            g.StrokeRound(swap, 17, p.FieldBorder);
            Gfx.Text(g, swapLabel, Theme.FontSmallBold, p.TextSecondary, swap, ContentAlignment.MiddleCenter, true);
        }
    }

    /// <summary>
    /// Pill width is the measured label plus 26 px padding, never below min. A 60 px label with min
    /// 96 gives 96.
    /// </summary>
    internal static int PillWidth(string text, int min)
        => Math.Max(min, TextRenderer.MeasureText(text, Theme.FontSmallBold).Width + 26);

    protected override void OnThemeChanged() => BackColor = Theme.P.AppBg;
}
