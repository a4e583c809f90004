/*
 * Paints the window's top bar: a brand mark and name inside a left region BrandWidth pixels wide,
 * a vertical divider at BrandWidth, the page title to the right of it and a bottom rule. Every
 * color comes from the theme palette, read again on each paint.
 */
using System.Drawing;
using System.Windows.Forms;
using System;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls
{
    /// <summary>窗口顶部品牌栏：品牌区（logo + 名称）+ 页面标题。</summary>
    public class CaptionBar : TPanel
    {
        public override Color SurfaceColor => Theme.P.CaptionBg;

        public string PageTitle { get; set; } = "";

        /// <summary>左侧品牌区的宽度，须与侧栏同宽，品牌文字才与侧栏对齐。</summary>
        public int BrandWidth { get; set; } = 250;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Gfx.SetQuality(g);
            var p = Theme.P;
            using (var bb = new SolidBrush(p.CaptionBg)) g.FillRectangle(bb, ClientRectangle);
            // The 32-pixel mark sits 20 pixels from the left and is centered vertically; with
            // Height 56, its top is (56 - 32) / 2 = 12.
            var markR = new Rectangle(20, (Height - 32) / 2, 32, 32);
            Icons.DrawBrandMark(g, markR, p.Accent, p.AccentAlt, 9);
            // The name box starts 12 pixels right of the mark and stops 6 pixels short of the
            // divider. With BrandWidth 250, markR.Right is 52, so the width is 250 - 52 - 18 =
            // 180.
            Gfx.Text(g, "ExcelSplitter", Theme.FontBrand, p.TextPrimary,
                new Rectangle(markR.Right + 12, Height / 2 - 11, BrandWidth - markR.Right - 18, 22));
            using (var pen = new Pen(p.CaptionLine)) g.DrawLine(pen, BrandWidth, 14, BrandWidth, Height - 14);
            int pageX = BrandWidth + 22;
            // Keeps 170 pixels free at the right edge but never goes below 60. With Width 1000 and
            // BrandWidth 250, pageX is 272 and tw is 558.
            int tw = Math.Max(60, Width - pageX - 170);
            if (PageTitle.Length > 0)
                Gfx.Text(g, PageTitle, Theme.FontH2, p.TextPrimary, new Rectangle(pageX, 0, tw, Height));
            using (var pen = new Pen(p.CaptionLine)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }

        protected override void OnThemeChanged() => BackColor = Theme.P.CaptionBg;
    }
}
