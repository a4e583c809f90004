/*
 * Draws one sidebar navigation row. When the parent is a Sidebar, the row repaints the sidebar's
 * gradient behind itself so it blends in. An active row gets a pill, a glow bar and a white icon
 * tile. An inactive row fades in a hover tint, scaled by its own tween value. A title that is too
 * wide first drops to a smaller font and, if it still does not fit, wraps to two lines.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls
{
    /// <summary>侧栏导航项：图标 + 标题 + 可选说明，选中时显示高亮底块。</summary>
    public class NavButton : TControl
    {
        public Glyph Icon { get; set; } = Glyph.Sheet;
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Hover tween: it moves to 1 on mouse enter and back to 0 on leave. Its Value (hv) scales
        /// the hover pill, the icon tile fill and the inactive text color.
        /// </summary>
        private readonly Tween _hi;
        private bool _active;

        public bool Active
        {
            get => _active;
            set
            {
                // Assigning the current value does nothing, so reselecting the same item does not
                // repaint.
                if (_active == value) return;
                _active = value;
                Invalidate();
            }
        }

        public override Color SurfaceColor => Theme.P.SideTop;

        /// <summary>侧栏给出的同款渐变底色；不在侧栏上时退回纯色。</summary>
        private void FillBackdrop(Graphics g)
        {
            // The gradient runs from the sidebar's color at this row's Top to its color at the
            // row's bottom edge, so the strip matches what the sidebar paints behind it.
            // Math.Max(1, …) keeps the brush rectangle non-empty at zero size.
            if (Parent is Sidebar sb)
                using (var b = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)), sb.ColorAt(Top), sb.ColorAt(Top + Height), 90f))
                    g.FillRectangle(b, ClientRectangle);
            else
                using (var b = new SolidBrush(Theme.P.SideTop)) g.FillRectangle(b, ClientRectangle);
        }

        public NavButton()
        {
            Cursor = Cursors.Hand;
            Height = 62;
            _hi = new Tween(this, 0f, 0.30f);
            Font = Theme.FontBody;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Gfx.SetQuality(g);
            var p = Theme.P;
            FillBackdrop(g);
            // The row is inset 12 pixels on each side and 3 pixels top and bottom. A 250×62 button
            // gives (12, 3, 226, 56).
            var row = new Rectangle(12, 3, Math.Max(1, Width - 24), Height - 6);
            float hv = _hi.Value;
            if (_active)
            {
                Gfx.FillRound(g, row, 11, p.SidePill);
                Gfx.StrokeRound(g, row, 11, Gfx.Alpha(Color.White, 30), 1f);          // 柔光描边
                // A 3×22 bar, 6 pixels inside the pill's left edge, centered vertically in the
                // row.
                var glow = new Rectangle(row.X + 6, row.Y + (row.Height - 22) / 2, 3, 22);
                Gfx.FillRound(g, glow, 2, p.SideGlow);
            }
            else if (hv > 0.01f)
            {
                // The hover tint's alpha is SidePillHover's alpha times hv, so it fades in with
                // the tween.
                Gfx.FillRound(g, row, 11, Gfx.Alpha(Color.White, (int)(p.SidePillHover.A * hv)));
            }

            // The active icon moves 4 pixels right to clear the glow bar.
            int iconX = row.X + (_active ? 22 : 18);
            var iconBox = new Rectangle(iconX, row.Y + (row.Height - 34) / 2, 34, 34);
            if (_active)
            {
                using var br = new LinearGradientBrush(iconBox, Color.White, Color.FromArgb(225, 255, 255, 255), 45f);
                Gfx.FillRound(g, iconBox, 10, br);
            }
            else
            {
                Gfx.FillRound(g, iconBox, 10, Gfx.Alpha(Color.White, (int)(16 + 14 * hv)));
                Gfx.StrokeRound(g, iconBox, 10, Gfx.Alpha(Color.White, 26), 1f);
            }
            // A 16-pixel glyph inset by 9 is centered in the 34-pixel tile: (34 - 16) / 2 = 9.
            Icons.Draw(g, Icon, new RectangleF(iconBox.X + 9, iconBox.Y + 9, 16, 16),
                _active ? p.Accent : Gfx.Blend(p.SideSubText, Color.White, hv), 1.7f);

            int tx = iconBox.Right + 12;
            // Text starts 12 pixels after the tile and keeps 10 pixels clear of the row's right
            // edge, with a minimum width of 40.
            int tw = Math.Max(40, row.Right - tx - 10);
            bool hasDescription = Description.Length > 0;

            // 标题过宽时先换小号字，仍放不下再改为两行。
            Font font = _active ? Theme.FontBodyBold : Theme.FontBody;
            bool wrap = false;
            if (Title.Length > 0 && TextRenderer.MeasureText(Title, font).Width > tw)
            {
                Font small = _active ? Theme.FontSmallBold : Theme.FontSmall;
                if (TextRenderer.MeasureText(Title, small).Width <= tw) font = small;
                else wrap = true;
            }
            // A wrapped title uses the row height minus 8. Otherwise a 20-pixel line sits 10 below
            // the row top when a description follows at +29; if not, it is centered, at (56 - 20)
            // / 2 = 18 for a 56-high row.
            var tr = wrap
                ? new Rectangle(tx, row.Y + 4, tw, Math.Max(20, row.Height - 8))
                : new Rectangle(tx, hasDescription ? row.Y + 10 : row.Y + (row.Height - 20) / 2, tw, 20);
            Gfx.Text(g, Title, font,
                _active ? Color.White : Gfx.Blend(p.SideSubText, Color.White, hv),
                tr, ContentAlignment.MiddleLeft, !wrap);
            if (hasDescription)
                Gfx.Text(g, Description, Theme.FontTiny,
                    _active ? Gfx.Alpha(Color.White, 205) : Gfx.Alpha(p.SideMuted, 235),
                    new Rectangle(tx, row.Y + 29, tw, 17), ContentAlignment.MiddleLeft);
        }

        /// <summary>
        /// Drives the row's own tween; the base call also runs TControl's hover handling.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hi.To(1f); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hi.To(0f); }
        protected override void Dispose(bool disposing)
        {
            // The row owns _hi; base.Dispose then releases the inherited tween.
            if (disposing) _hi?.Dispose();
            base.Dispose(disposing);
        }
    }
}
