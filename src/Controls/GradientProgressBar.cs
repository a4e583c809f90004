/*
 * Thin rounded progress bar with two modes. In determinate mode, a gradient fill width follows
 * Value and a clipped white sheen is drawn over it. In indeterminate mode, a faded gradient
 * segment sweeps back and forth. A 16 ms timer advances _phase, but it runs only while
 * Indeterminate is set, so in determinate mode the sheen moves only when Value changes.
 */
#nullable enable
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls;

/// <summary>渐变流光进度条；确定进度画渐变填充 + 高光，不确定进度做流光扫描动画。</summary>
public class GradientProgressBar : TControl
{
    private double _value;
    private bool _indeterminate;
    private readonly Timer _timer;
    private float _phase;

    public double Value
    {
        get => _value;
        // Values outside 0–100 are clamped before storing.
        set { _value = Num.Clamp(value, 0, 100); Invalidate(); }
    }

    public bool Indeterminate
    {
        get => _indeterminate;
        set
        {
            _indeterminate = value;
            if (value) _timer.Start(); else _timer.Stop();
            Invalidate();
        }
    }

    public GradientProgressBar()
    {
        Height = 6;
        SetStyle(ControlStyles.Selectable, false);
        _timer = new Timer { Interval = 16 };
        // _phase cycles through [0, 2), which is one full sine period in the sweep. At 0.022 per
        // tick, that is about 91 ticks per cycle.
        _timer.Tick += (_, _) =>
        {
            _phase += 0.022f;
            if (_phase > 2) _phase -= 2;
            Invalidate();
        };
    }

    // 渐变条贴在卡片上，取所在卡片的底色以免 GDI+ 混色出现暗边
    public override Color SurfaceColor => this.ResolveBackdrop();

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SetQuality();
        var p = Theme.P;
        using (var bg = new SolidBrush(this.SurfaceColor)) g.FillRectangle(bg, ClientRectangle);

        int r = Height / 2;
        var track = new Rectangle(0, 0, Width - 1, Height - 1);
        g.FillRound(track, r, p.Field.Blend(p.AppBg, 0.5));

        if (_indeterminate)
        {
            int segW = Math.Max(60, (int)(Width * 0.30));
            // The sine maps the phase onto -segW to Width, so the segment fully enters and leaves
            // the track. With Width 400, segW is 120 and x runs from -120 to 400.
            float x = (float)((Math.Sin(_phase * Math.PI) * 0.5 + 0.5) * (Width + segW)) - segW;
            var seg = new Rectangle((int)x, 0, segW, track.Height);
            using var br = new LinearGradientBrush(
                new Rectangle(seg.X, 0, Math.Max(1, seg.Width), Math.Max(1, seg.Height)),
                p.Accent.Alpha(0), p.AccentAlt, 0f);
            br.InterpolationColors = new ColorBlend
            {
                Colors = new[] { p.Accent.Alpha(0), p.Accent, p.AccentAlt, p.AccentAlt.Alpha(0) },
                Positions = new[] { 0f, .3f, .7f, 1f }
            };
            g.FillRound(seg, r, br);
            return;
        }

        // A zero value draws only the track.
        if (_value <= 0) return;
        int w = (int)Math.Round(track.Width * _value / 100.0);
        // The width is raised to at least the track height so the rounded ends still fit. Value
        // 0.5 on a 399-wide track rounds to 2 and is then raised to 5 when Height is 6.
        w = Num.Clamp(w, track.Height, track.Width);
        var fill = new Rectangle(0, 0, w, track.Height);
        using (var br = new LinearGradientBrush(
            new Rectangle(0, 0, Math.Max(1, w), Math.Max(1, track.Height)), p.AccentDeep, p.AccentAlt, 0f))
        {
            g.FillRound(fill, r, br);
        }

        // 微弱的高光带明暗呼吸推进，指示还在动
        float cyc = (float)((_value / 100.0 * 3.0 + _phase) % 2.0);
        int sheenW = Math.Max(24, w / 4);
        int sheenX = (int)((cyc < 1 ? cyc : 2 - cyc) * (w + sheenW)) - sheenW;
        using var path = Gfx.Round(fill, r);
        using var oldClip = g.Clip;
        // Clipping to the rounded fill path keeps the sheen inside the filled part. The previous
        // clip is restored afterwards.
        g.SetClip(path);
        using var sh = new LinearGradientBrush(
            new Rectangle(Math.Max(0, sheenX), 0, Math.Max(1, sheenW), Math.Max(1, track.Height)),
            Color.White.Alpha(0), Color.White.Alpha(90), 0f);
        g.FillRectangle(sh, sheenX, 0, sheenW, track.Height);
        g.Clip = oldClip;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
