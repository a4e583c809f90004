/*
 * Self-removing notification driven by a 16 ms timer. It fades in, stays until about 3 seconds
 * have been counted from its creation, fades out, and then removes itself from its parent and
 * disposes itself. Every colour in OnPaint is scaled by the current alpha. The width fits the
 * message plus 92 px for the icon and padding, with a minimum of 220.
 */
#nullable enable
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls;

/// <summary>轻量提示条：淡入后停留约 3 秒再淡出。</summary>
public class Toast : TControl
{
    private readonly string _message;
    private readonly Glyph _icon;
    private readonly Color _accent;
    private readonly Timer _timer;
    private float _alpha;
    private int _elapsed;
    private bool _closing;
    private bool _fadeIn = true;

    public Toast(string message, Glyph icon, Color accent)
    {
        _message = message;
        _icon = icon;
        _accent = accent;
        Height = 48;
        Width = Math.Max(220,
            TextRenderer.MeasureText(message, Theme.FontBodyBold).Width + 92);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        // 提示条盖在主区域卡片上；做成非卡片色让它不会与下方卡片产生混色暗边
        _timer = new Timer { Interval = 16 };
        _timer.Tick += Tick;
        _timer.Start();
    }

    public override Color SurfaceColor => Theme.P.AppBg;

    private void Tick(object? sender, EventArgs e)
    {
        // Time is counted as a nominal 16 ms per tick, not by the clock, and the count includes
        // the fade-in.
        _elapsed += 16;
        if (_fadeIn)
        {
            // Alpha rises by 0.14 per tick, so it reaches full opacity in 8 ticks.
            _alpha = Math.Min(1f, _alpha + 0.14f);
            if (_alpha >= 1f) _fadeIn = false;
        }
        else if (!_closing && _elapsed > 3000) _closing = true;
        else if (_closing)
        {
            // Alpha falls by 0.08 per tick, so the fade-out takes about 13 ticks. After that the
            // timer stops and the control removes and disposes itself, so no further ticks or
            // paints happen.
            _alpha -= 0.08f;
            if (_alpha <= 0f)
            {
                _timer.Stop();
                Parent?.Controls.Remove(this);
                Dispose();
                return;
            }
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SetQuality();
        var p = Theme.P;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        int alpha = (int)(255 * Num.Clamp(_alpha, 0f, 1f));
        g.SoftShadow(r, 11, Color.Black.Alpha((int)(70 * _alpha)), 6, 3);
        g.FillRound(r, 11, p.Card.Alpha(alpha));
        g.StrokeRound(r, 11, p.CardBorder.Alpha(alpha));

        using var ab = new SolidBrush(_accent.Alpha(alpha));
        g.FillEllipse(ab, 14, Height / 2 - 10, 20, 20);
        Icons.Draw(g, _icon, new RectangleF(18.5f, Height / 2f - 5.5f, 11, 11),
            Color.White.Alpha(alpha), 2f);

        Gfx.Text(g, _message, Theme.FontBodyBold, p.TextPrimary.Alpha(alpha),
            new Rectangle(44, 0, Width - 58, Height), ContentAlignment.MiddleLeft, true);
    }

    /// <summary>
    /// If called during the fade-in, the fade-in finishes first, because Tick checks _fadeIn before
    /// _closing.
    /// </summary>
    public void CloseNow() { _closing = true; }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
