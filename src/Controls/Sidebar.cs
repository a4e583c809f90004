/*
 * Paints the navigation column: a vertical SideTop-to-SideBottom gradient, a faint glow disc
 * centered on the top-right corner, an optional section label and a footer rule 66 pixels from the
 * bottom, with an optional note and version line under it. ColorAt samples the same gradient so
 * controls on the sidebar can repaint a matching strip.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls
{
    /// <summary>左侧垂直渐变 + 右上角光斑的主题导航栏。</summary>
    public class Sidebar : TPanel
    {
        public override Color SurfaceColor => Theme.P.SideTop;

        /// <summary>沿高度插值的渐变色。供悬浮在侧栏上的按钮取色，让其底色连续、不接缝。</summary>
        public Color ColorAt(int y)
        {
            // Maps y to a fraction of Height, clamped to 0..1; a height of 1 or less returns the
            // top color and avoids dividing by zero. With Height 600, y 150 gives t = 0.25.
            float t = Height <= 1 ? 0f : Num.Clamp((float)y / Height, 0f, 1f);
            return Gfx.Blend(Theme.P.SideTop, Theme.P.SideBottom, t);
        }

        public int NavTop { get; set; } = 78;
        public string SectionText { get; set; } = "功能菜单";
        public string FootNote { get; set; } = "";
        public string VersionText { get; set; } = "";

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Gfx.SetQuality(g);
            var p = Theme.P;
            using (var lb = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)), p.SideTop, p.SideBottom, 90f))
                g.FillRectangle(lb, ClientRectangle);
            // 右上角光斑
            int d = Math.Max(180, Width * 2);
            // The disc is at least 180 wide, or twice the sidebar width, and is centered on the
            // top-right corner, so only its lower-left quarter shows. With Width 250, d is 500 and
            // the rectangle is (0, -250, 500, 500).
            var glowRect = new Rectangle(Width - d / 2, -d / 2, d, d);
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(glowRect);
                // Fades from the glow color at alpha 26 in the center to alpha 0 at the rim.
                using var glow = new PathGradientBrush(path)
                {
                    CenterColor = Gfx.Alpha(p.SideGlow, 26),
                    SurroundColors = new[] { Gfx.Alpha(p.SideGlow, 0) }
                };
                g.FillEllipse(glow, glowRect);
            }
            if (SectionText.Length > 0)
                Gfx.Text(g, SectionText, Theme.FontTiny, p.SideMuted, new Rectangle(24, 26, Width - 40, 18));
            // The footer block is anchored to the bottom: the rule is at Height - 66, the note 12
            // below it and the version 32 below it.
            int fy = Height - 66;
            using (var pen = new Pen(p.SideLine)) g.DrawLine(pen, 22, fy, Width - 22, fy);
            if (FootNote.Length > 0)
                Gfx.Text(g, FootNote, Theme.FontTiny, p.SideMuted, new Rectangle(24, fy + 12, Width - 40, 18));
            if (VersionText.Length > 0)
                Gfx.Text(g, VersionText, Theme.FontTiny, Gfx.Alpha(p.SideMuted, 190), new Rectangle(24, fy + 32, Width - 40, 18));
        }

        /// <summary>
        /// Runs after the base has set BackColor to SurfaceColor, so BackColor ends up SideBottom
        /// while SurfaceColor stays SideTop.
        /// </summary>
        protected override void OnThemeChanged() => BackColor = Theme.P.SideBottom;
    }
}
