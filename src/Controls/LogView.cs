/*
 * Holds log entries in memory and paints them as fixed 22 px rows, each with a coloured level dot,
 * a time stamp and the message. Scrolling is handled in code through the mouse wheel and a drawn
 * thumb, since the control has no scrollbar. Auto-scroll pins the view to the bottom on every
 * paint, until the wheel turns it off. The next Append or Clear turns it back on.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls;

public sealed record LogEntry(DateTime Time, string Message, LogLevel Level);

/// <summary>可滚动的日志视图：彩点/时间戳/自动滚动到底部。</summary>
public class LogView : TControl
{
    /// <summary>
    /// Pixel offset of the first row, kept between 0 and MaxScroll when the wheel is used.
    /// </summary>
    private int _scroll;

    /// <summary>指定承载表面的底色（默认沿用 SurfaceColor，即玻卡片）。</summary>
    public Color? Fill { get; set; }
    private readonly List<LogEntry> _entries = new();
    private bool _autoScroll = true;
    private const int RowH = 22;

    public LogView()
    {
        SetStyle(ControlStyles.Selectable, false);
        Font = Theme.FontSmall;
        MouseWheel += (_, e) =>
        {
            _autoScroll = false;
            // Only the sign of Delta counts, so each wheel event moves 3 rows (66 px) whatever its
            // size.
            _scroll = Num.Clamp(_scroll - Math.Sign(e.Delta) * 3 * RowH, 0, MaxScroll);
            Invalidate();
        };
    }

    // 所在卡片的当前表面色，空白/滚动区与玻璃面板完全一致
    public override Color SurfaceColor => this.ResolveBackdrop();

    /// <summary>
    /// Content height minus the viewport, plus 8 px for the 4 px top and bottom padding. With 10
    /// entries and Height 150: 220-150+8 = 78.
    /// </summary>
    private int MaxScroll => Math.Max(0, _entries.Count * RowH - Height + 8);

    public void Append(string message, LogLevel level = LogLevel.Info)
    {
        _entries.Add(new LogEntry(DateTime.Now, message, level));
        _autoScroll = true;
        Invalidate();
    }

    public void Clear()
    {
        _entries.Clear();
        _scroll = 0;
        _autoScroll = true;
        Invalidate();
    }

    public IReadOnlyList<LogEntry> Entries => _entries;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SetQuality();
        var p = Theme.P;
        using (var bg = new SolidBrush(Fill ?? SurfaceColor)) g.FillRectangle(bg, ClientRectangle);

        if (_entries.Count == 0)
        {
            Icons.Draw(g, Glyph.Clock, new RectangleF(16, Height / 2f - 9, 18, 18),
                p.TextMuted.Alpha(130), 1.6f);
            Gfx.Text(g, Lang.T("等待任务开始…"), Theme.FontSmall, p.TextMuted,
                new Rectangle(44, 0, Width - 60, Height), ContentAlignment.MiddleLeft, true);
            return;
        }

        // The offset is set at paint time, so a resize while auto-scrolling still keeps the last
        // row visible.
        if (_autoScroll) _scroll = MaxScroll;
        g.SetClip(ClientRectangle);
        for (int i = 0; i < _entries.Count; i++)
        {
            int y = 4 + i * RowH - _scroll;
            // Rows completely outside the viewport are skipped.
            if (y + RowH < 0 || y > Height) continue;
            var en = _entries[i];
            Color dot = en.Level switch
            {
                LogLevel.Success => p.Success,
                LogLevel.Warning => p.Warning,
                LogLevel.Error => p.Danger,
                LogLevel.Step => p.Accent,
                _ => p.TextMuted
            };
            using (var db = new SolidBrush(dot)) g.FillEllipse(db, 16, y + RowH / 2 - 3, 6, 6);
            Gfx.Text(g, en.Time.ToString("HH:mm:ss"), Theme.FontNum, p.TextMuted.Alpha(210),
                new Rectangle(30, y, 58, RowH), ContentAlignment.MiddleLeft, true);
            // Step entries stand out with a bold font and the primary colour. Errors use the
            // danger colour.
            Gfx.Text(g, en.Message, en.Level == LogLevel.Step ? Theme.FontSmallBold : Theme.FontSmall,
                en.Level == LogLevel.Error ? p.Danger : en.Level == LogLevel.Step ? p.TextPrimary : p.TextSecondary,
                new Rectangle(92, y, Width - 104, RowH), ContentAlignment.MiddleLeft, true);
        }
        g.ResetClip();

        // 简易滚动条
        if (MaxScroll > 0)
        {
            // The thumb height is the visible fraction of the content, with a minimum of 24.
            // Height 150 over 300 px of rows gives 75. Its top moves in proportion to _scroll
            // within the remaining track.
            int barH = Math.Max(24, (int)((float)Height / (_entries.Count * RowH) * Height));
            int barY = (int)((float)_scroll / MaxScroll * (Height - barH));
            g.FillRound(new Rectangle(Width - 5, barY, 3, barH), 2, p.TextMuted.Alpha(120));
        }
    }
}
