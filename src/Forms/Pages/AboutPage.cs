/*
 * Lays out and paints an about page as three stacked cards: a hero banner, an intro card holding a
 * title label and an icon note, and a footer card with four small labels. The constructor adds and
 * styles the controls, then ApplyTexts fills in translated strings; Retranslate repeats that,
 * resets the hero subtitle and lays the page out again. LayoutPage sizes the intro card from the
 * note's measured content height, using the same static SoftNote helpers that the note's OnPaint
 * uses, so the measured layout and the drawn layout agree. The hero draws all of its content
 * itself rather than through child controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExcelSplitter.App;
using ExcelSplitter.Controls;

namespace ExcelSplitter.Forms.Pages
{
    public class AboutPage : PageBase
    {
        /// <summary>
        /// Both strings go through Lang.T on every read, so they follow the current language
        /// without being stored.
        /// </summary>
        public override string Title => Lang.T("关于");
        public override string Subtitle => Lang.T("ExcelSplitter · 轻量、快速、专注的本地表格拆分工具");

        /// <summary>
        /// The three cards are added in this order in the constructor and stacked top to bottom by
        /// LayoutPage.
        /// </summary>
        private readonly HeroPanel _hero = new HeroPanel();
        private readonly CardPanel _intro = new CardPanel();
        private readonly CardPanel _foot = new CardPanel();

        private readonly TLabel _lblIntroTitle = new TLabel();
        /// <summary>
        /// The note draws its Lead and Body properties itself, so it gets its text through those
        /// properties rather than through Text.
        /// </summary>
        private readonly SoftNote _note = new SoftNote(Glyph.Info);
        private readonly TLabel _lblFootTitle = new TLabel();
        private readonly TLabel _lblRuntime = new TLabel();
        private readonly TLabel _lblShortcut = new TLabel();
        private readonly TLabel _lblCopy = new TLabel();

        public AboutPage()
        {
            Controls.Add(_hero);
            Controls.Add(_intro);
            Controls.Add(_foot);

            _lblIntroTitle.UseFont = Theme.FontH2;
            _lblIntroTitle.UseColor = Theme.P.TextPrimary;
            _intro.Controls.Add(_lblIntroTitle);
            _intro.Controls.Add(_note);

            _lblFootTitle.UseFont = Theme.FontH2;
            _lblFootTitle.UseColor = Theme.P.TextPrimary;
            _foot.Controls.Add(_lblFootTitle);
            _lblRuntime.UseFont = Theme.FontSmall;
            _lblRuntime.UseColor = Theme.P.TextSecondary;
            _foot.Controls.Add(_lblRuntime);
            _lblShortcut.UseFont = Theme.FontSmall;
            _lblShortcut.UseColor = Theme.P.TextSecondary;
            _foot.Controls.Add(_lblShortcut);
            _lblCopy.UseFont = Theme.FontSmall;
            _lblCopy.UseColor = Theme.P.TextMuted;
            _foot.Controls.Add(_lblCopy);

            // The hero subtitle is not set here; HeroPanel's own constructor sets it, and
            // Retranslate refreshes it.
            ApplyTexts();
        }

        private void ApplyTexts()
        {
            _lblIntroTitle.Text = Lang.T("软件说明");
            _note.Lead = Lang.T("ExcelSplitter 是一款专注本地处理的 Excel 批量拆分工具。");
            _note.Body = Lang.T(
                "把重复繁琐的表格拆分工作交给程序：导入文件、选择拆分方式、指定输出目录，一键即可得到结果文件。" +
                "全部运算都在本机完成，不上传表格内容，也无需注册账号。" + "\n\n" +
                "软件官网：https://selrorel.app");
            _lblFootTitle.Text = Lang.T("技术信息");
            _lblRuntime.Text = Lang.T("运行环境 Windows ");
            _lblShortcut.Text = Lang.T("快捷键 Ctrl+O 选择文件        F5 开始拆分        Esc 取消任务");
            _lblCopy.Text = Lang.F("ExcelSplitter v{0} · 表格文件只在本机处理、不上传，保护你的数据安全。", AppInfo.Version);

            // Lead and Body are plain auto-properties that do not trigger a repaint, so the note
            // needs an explicit Invalidate; the other children are invalidated as well to pick up
            // their new text.
            _note.Invalidate();
            foreach (Control c in _intro.Controls) c.Invalidate();
            foreach (Control c in _foot.Controls) c.Invalidate();
        }

        public void Retranslate()
        {
            ApplyTexts();
            _hero.SubText = Lang.T("轻量 · 快速 · 专注的 Excel 批量拆分工具");
            // The layout has to be redone because the intro card's height depends on how long the
            // translated note text is.
            LayoutPage();
            Invalidate(true);
        }

        protected override void LayoutPage()
        {
            // Below 320×260 the method returns early, so the controls keep their previous bounds.
            if (Width < 320 || Height < 260) return;
            // Width is capped at 940 and keeps a 24 px margin on each side, and x0 centres the
            // column; for example, at Width 1200, w = 940 and x0 = 24 + (1152 − 940) / 2 = 130.
            int w = Math.Min(940, Width - 48);
            int x0 = 24 + Math.Max(0, (Width - 48 - w) / 2);
            int heroH = 224;

            // 软件说明是长文本：按当前宽度量出所需高度，长文不被截断。
            int noteH = 240;
            int footH = 194;
            const int noteInnerW = 40;
            try
            {
                // Estimates the note's width before layout as the card width minus 56; for w = 940
                // that gives 884.
                int noteWNow = w - 16 - noteInnerW;
                int measured;
                using (Graphics mg = CreateGraphics())
                    measured = SoftNote.MeasureContentHeight(mg, noteWNow, _note.Lead, _note.Body);
                // The extra 80 px covers the title row above the note and the space below it: the
                // note starts 50 px into the card content and ends 14 px before its bottom.
                noteH = Math.Max(240, measured + 80);
            }
            catch { }
            // This is the height left for the note after the margins, the hero, the two 16 px gaps
            // and the footer. At Height 700 it is 700 − 48 − 224 − 32 − 194 = 202, so noteH is
            // capped at 202; it never goes below 200, even if the page overflows.
            int maxNoteH = Height - 48 - heroH - 16 - 16 - footH;
            if (noteH > maxNoteH) noteH = Math.Max(200, maxNoteH);

            int totalH = heroH + 16 + noteH + 16 + footH;
            // Dividing the spare height by 4 places the block above the vertical centre; for
            // example, at Height 900 with totalH 690, y0 = 24 + 162 / 4 = 64.
            int y0 = 24 + Math.Max(0, (Height - 48 - totalH) / 4);

            _hero.SetBounds(x0, y0, w, heroH);
            _intro.SetBounds(x0, y0 + heroH + 16, w, noteH);
            // The footer's y offset adds both 16 px gaps, which is the 32.
            _foot.SetBounds(x0, y0 + heroH + noteH + 32, w, footH);

            Rectangle ci = _intro.ContentRect;
            int introX = ci.X + 20, introW = ci.Width - 40;
            _lblIntroTitle.SetBounds(introX, ci.Y + 16, introW, 24);
            // The note's height has a floor of 60 px, even when the card's content area is shorter
            // than that.
            _note.SetBounds(introX, ci.Y + 50, introW, Math.Max(60, ci.Height - 64));

            Rectangle cf = _foot.ContentRect;
            int footX = cf.X + 20, footW = cf.Width - 40;
            _lblFootTitle.SetBounds(footX, cf.Y + 16, footW, 24);
            // The three footer text rows sit 30 px apart, starting 52 px below the top of the
            // content.
            _lblRuntime.SetBounds(footX, cf.Y + 52, footW, 22);
            _lblShortcut.SetBounds(footX, cf.Y + 82, footW, 22);
            _lblCopy.SetBounds(footX, cf.Y + 112, footW, 22);
        }

        /// <summary>
        /// A rounded panel tinted with the accent colour, holding a gradient bar, an icon badge, a
        /// bold lead line and wrapped body text that starts at x = 88.
        /// </summary>
        private sealed class SoftNote : TControl
        {
            private readonly Glyph _icon;
            private const int TextLeft = 88;
            private const int TextRight = 20;
            private const int PadTop = 18;
            private const int PadBottom = 18;
            private const int LeadGap = 2;
            private const int LeadOneLine = 22;

            public static int TextAreaWidth(int noteWidth)
            {
                // For example, a noteWidth of 884 gives 884 − 1 − 88 − 20 = 775; the result never
                // drops below 80.
                return Math.Max(80, noteWidth - 1 - TextLeft - TextRight);
            }

            private static bool FitsOneLine(Graphics g, int noteWidth, string text, Font font)
            {
                return g.MeasureString(text, font).Width <= TextAreaWidth(noteWidth);
            }

            // 副标题能放下整行就保持普通粗体，放不下再让出一档宽度。
            private static Font LeadFont(Graphics g, int noteWidth, string lead)
            {
                return FitsOneLine(g, noteWidth, lead, Theme.FontBodyBold) ? Theme.FontBodyBold : Theme.FontSmallBold;
            }

            private static bool LeadWraps(Graphics g, int noteWidth, string lead)
            {
                // The test uses the smaller bold font, so a lead that fits only after stepping
                // down a font size still counts as a single line.
                return !FitsOneLine(g, noteWidth, lead, Theme.FontSmallBold);
            }

            public static int MeasureLeadHeight(Graphics g, int noteWidth, string lead)
            {
                // 只有真会换行的副标题才让它占两行，其余一律保持整齐的单行
                if (!LeadWraps(g, noteWidth, lead)) return LeadOneLine;
                float h = g.MeasureString(lead, Theme.FontSmallBold, TextAreaWidth(noteWidth)).Height;
                // Two pixels of slack are added and the result is clamped to 22–40; for example, a
                // measured 37.4 becomes 38 + 2 = 40.
                return Math.Min(40, Math.Max(LeadOneLine, (int)Math.Ceiling(h) + 2));
            }

            public static int MeasureContentHeight(Graphics g, int noteWidth, string lead, string body)
            {
                int inner = TextAreaWidth(noteWidth);
                int total = MeasureLeadHeight(g, noteWidth, lead) + LeadGap;
                if (!string.IsNullOrEmpty(body))
                    total += (int)Math.Ceiling(g.MeasureString(body, Theme.FontBody, inner).Height) + LeadGap;
                return PadTop + total + PadBottom;
            }

            public string Lead { get; set; } = "";
            public string Body { get; set; } = "";

            public SoftNote(Glyph icon)
            {
                _icon = icon;
                SetStyle(ControlStyles.Selectable, false);
                BackColor = Color.Transparent;
            }

            /// <summary>
            /// The background is painted in this colour first, so the area outside the rounded
            /// corners matches whatever lies behind the note.
            /// </summary>
            public override Color SurfaceColor => this.ResolveBackdrop();

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Gfx.SetQuality(g);
                Palette Pal = Theme.P;

                using (var bgBrush = new SolidBrush(SurfaceColor))
                    g.FillRectangle(bgBrush, ClientRectangle);

                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                // When the note is smaller than 120×56, only the background fill is drawn.
                if (r.Width < 120 || r.Height < 56) return;

                Gfx.FillRound(g, r, 12, Gfx.Blend(Pal.Card, Pal.Accent, 0.05));
                Gfx.StrokeRound(g, r, 12, Pal.AccentBorder, 1.0f);

                // The accent bar leaves 18 px above and below, has a minimum height of 24 and is
                // centred vertically.
                int barH = Math.Max(24, r.Height - 36);
                int barY = r.Y + (r.Height - barH) / 2;
                using (var barBrush = new LinearGradientBrush(
                    new Rectangle(r.X + 16, barY, 4, barH), Pal.Accent, Pal.AccentAlt, 90f))
                    Gfx.FillRound(g, new Rectangle(r.X + 16, barY, 4, barH), 2, barBrush);

                // The badge is aligned with the top of the text, and the 18 px glyph sits 11 px
                // inside it, which centres it in the 40 px square.
                var iconRect = new Rectangle(r.X + 32, r.Y + PadTop, 40, 40);
                using (var badgeBrush = new LinearGradientBrush(iconRect, Pal.Accent, Pal.AccentAlt, 45f))
                    Gfx.FillRound(g, iconRect, 11, badgeBrush);
                Icons.Draw(g, _icon,
                    new RectangleF(iconRect.X + 11, iconRect.Y + 11, 18, 18),
                    Color.White, 1.6f);

                // 文本区横向统一：图标右边预留一个空白区，副标题与说明更好区分
                // Uses Width, not the rectangle r that is one pixel narrower, because
                // TextAreaWidth already subtracts that pixel.
                int textW = TextAreaWidth(Width);
                int textTop = r.Y + PadTop;
                // This is the same calculation LayoutPage relies on, so the drawn lead height
                // matches the height it reserved.
                int leadH = MeasureLeadHeight(g, Width, Lead);
                bool leadMulti = leadH > LeadOneLine;

                // A single-line lead is vertically centred in its 22 px row with wrapping turned
                // off; a multi-line lead is top-aligned and allowed to wrap.
                Gfx.Text(g, Lead, LeadFont(g, Width, Lead), Pal.TextPrimary,
                    new Rectangle(TextLeft, textTop, textW, leadH),
                    leadMulti ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft,
                    noWrap: !leadMulti);

                int bodyTop = textTop + leadH + LeadGap;
                Gfx.Text(g, Body, Theme.FontBody, Pal.TextSecondary,
                    new Rectangle(TextLeft, bodyTop, textW, Math.Max(TextRight, r.Bottom - PadBottom - bodyTop)),
                    ContentAlignment.TopLeft,
                    noWrap: false);
            }
        }

        /// <summary>
        /// Paints the base card, then draws a soft halo, a brand mark, the app name, SubText and a
        /// version pill, all centred on the content's horizontal midpoint.
        /// </summary>
        private sealed class HeroPanel : CardPanel
        {
            public string SubText { get; set; } = "";

            public HeroPanel()
            {
                SubText = Lang.T("轻量 · 快速 · 专注的 Excel 批量拆分工具");
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                Gfx.SetQuality(g);
                Palette Pal = Theme.P;
                Rectangle content = ContentRect;
                // If the content is narrower than 120 px, only the base card is painted.
                if (content.Width < 120) return;

                using (var path = new GraphicsPath())
                {
                    // A 340 px circle that starts 260 px left of the content's right edge and 90
                    // px above its top. It is filled with a radial gradient that fades from faint
                    // AccentAlt at the centre to fully transparent at the edge.
                    Rectangle soft = new Rectangle(content.Right - 260, content.Y - 90, 340, 340);
                    path.AddEllipse(soft);
                    var halo = new PathGradientBrush(path);
                    halo.CenterColor = Gfx.Alpha(Pal.AccentAlt, 22);
                    halo.SurroundColors = new Color[] { Gfx.Alpha(Pal.AccentAlt, 0) };
                    try { g.FillEllipse(halo, soft); }
                    finally { halo.Dispose(); }
                }

                int cx = content.X + content.Width / 2;
                // The rows stack at fixed offsets: the badge from 26 to 94, the name from 104 to
                // 142, the subtitle from 146 to 170 and the pill from 180 to 206.
                Rectangle badge = new Rectangle(cx - 34, content.Y + 26, 68, 68);
                Icons.DrawBrandMark(g, badge, Pal.Accent, Pal.AccentAlt, 18);

                Gfx.Text(g, "ExcelSplitter", Theme.FontHero, Pal.TextPrimary,
                    new Rectangle(content.X, content.Y + 104, content.Width, 38),
                    ContentAlignment.MiddleCenter,
                    noWrap: true);
                Gfx.Text(g, SubText, Theme.FontBody, Pal.TextSecondary,
                    new Rectangle(content.X, content.Y + 146, content.Width, 24),
                    ContentAlignment.MiddleCenter,
                    noWrap: true);

                string ver = "v" + AppInfo.Version;
                Size verSize = TextRenderer.MeasureText(ver, Theme.FontSmallBold);
                // The pill is the text width plus 20 px on each side and is centred on cx. Its
                // corner radius of 13 is half its 26 px height, which gives fully rounded ends.
                Rectangle verRect = new Rectangle(cx - (verSize.Width + 40) / 2, content.Y + 180, verSize.Width + 40, 26);
                Gfx.FillRound(g, verRect, 13, Pal.AccentSoft);
                Gfx.StrokeRound(g, verRect, 13, Pal.AccentBorder, 1.0f);
                Gfx.Text(g, ver, Theme.FontSmallBold, Pal.Accent, verRect, ContentAlignment.MiddleCenter, noWrap: true);
            }
        }
    }
}
