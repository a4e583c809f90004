/*
 * Base classes for theme-aware, owner-painted controls, plus the card and button controls built on
 * them. TPanel and TControl both turn on double-buffered user painting. They subscribe to
 * Theme.Changed while a window handle exists and unsubscribe when it is destroyed. They also give
 * WindowChrome.TryResizeHitTest the first chance at every window message. On a theme change,
 * TPanel resets BackColor from SurfaceColor, calls the OnThemeChanged hook and repaints its
 * children; TControl only calls the hook and repaints itself. Children read SurfaceColor, not
 * BackColor, to match what lies behind them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls
{
    /// <summary>可变色底板：主题切换时改用 <see cref="SurfaceColor"/> 作底色并整体重绘。</summary>
    public abstract class TPanel : Panel, ISurface
    {
        protected TPanel()
        {
            // ResizeRedraw repaints the whole panel on every resize. AllPaintingInWmPaint with
            // OptimizedDoubleBuffer skips the separate background erase and draws off-screen to
            // avoid flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.P.AppBg;
        }

        /// <summary>本面板的真实底色；在它上面绘制的子控件据此取色、而不是读 BackColor。</summary>
        public virtual Color SurfaceColor => Theme.P.AppBg;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Subscribing per handle pairs with the unsubscribe in OnHandleDestroyed, so a
            // recreated handle does not subscribe twice and a destroyed one is no longer
            // referenced by the event.
            Theme.Changed += HandleThemeChanged;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Theme.Changed -= HandleThemeChanged;
            base.OnHandleDestroyed(e);
        }

        private void HandleThemeChanged(object s, EventArgs e)
        {
            // Order matters: BackColor is set first so OnThemeChanged can overwrite it (Sidebar
            // and CardPanel do). Invalidate(true) then repaints the child controls too.
            BackColor = SurfaceColor;
            OnThemeChanged();
            Invalidate(true);
        }

        protected virtual void OnThemeChanged() { }

        protected override void WndProc(ref Message m)
        {
            // 无边框窗口的拉伸命中最先处理。
            if (WindowChrome.TryResizeHitTest(this, ref m)) return;
            // Reached only when the resize hit test did not consume the message.
            base.WndProc(ref m);
        }
    }

    /// <summary>可变色裸控件。</summary>
    public abstract class TControl : Control, ISurface
    {
        /// <summary>
        /// A shared hover tween for subclasses: it moves to 1 on mouse enter and 0 on leave, and
        /// FlatButton reads its Value as the hover amount.
        /// </summary>
        protected readonly Tween HoverAnim;

        protected TControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The background is transparent; subclasses fill their own backdrop, for example with
            // ResolveBackdrop, at the start of OnPaint.
            BackColor = Color.Transparent;
            HoverAnim = new Tween(this, 0f, 0.30f);
        }

        /// <summary>本控件会落到的真实底色。</summary>
        public virtual Color SurfaceColor => this.ResolveBackdrop();

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.Changed += HandleThemeChanged;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Theme.Changed -= HandleThemeChanged;
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Unlike TPanel, leaves BackColor alone and invalidates only this control, not its
        /// children.
        /// </summary>
        private void HandleThemeChanged(object s, EventArgs e) { OnThemeChanged(); Invalidate(); }
        protected virtual void OnThemeChanged() { }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); HoverAnim.To(1f); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); HoverAnim.To(0f); }

        protected override void WndProc(ref Message m)
        {
            // 同 TPanel：拉伸命中优先。
            if (WindowChrome.TryResizeHitTest(this, ref m)) return;
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            // The control owns HoverAnim and releases it when disposed.
            if (disposing) HoverAnim?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>大圆角浅色卡片：衬底 + 柔光投影 + 白卡 + 细描边。</summary>
    public class CardPanel : TPanel
    {
        public int Radius { get; set; } = 12;
        public bool ShowShadow { get; set; } = true;
        public bool ShowBorder { get; set; } = true;
        public int ShadowSpread { get; set; } = 5;
        /// <summary>
        /// The margin between the control edge and the card, left in AppBg and used by the shadow;
        /// ContentRect and painting read it.
        /// </summary>
        public int Inset { get; set; } = 8;

        /// <summary>内容区的外接矩形——给子控件布局用，避开衬底边距。</summary>
        public Rectangle ContentRect => new Rectangle(Inset, Inset, Math.Max(0, Width - Inset * 2), Math.Max(0, Height - Inset * 2));

        /// <summary>
        /// Color.Empty means "no override", so SurfaceColor falls back to the theme's Card color.
        /// </summary>
        private Color _fillOverride = Color.Empty;

        /// <summary>非空时卡片用这个专属底色而不是主题的 Card。</summary>
        public Color FillOverride
        {
            get => _fillOverride;
            set
            {
                _fillOverride = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Children placed on the card read this, so they match the card face, not the AppBg
        /// margin.
        /// </summary>
        public override Color SurfaceColor => _fillOverride.IsEmpty ? Theme.P.Card : _fillOverride;

        public CardPanel()
        {
            // Padding copies Inset once, here; changing Inset later moves ContentRect but leaves
            // Padding as it was.
            Padding = new Padding(Inset);
            BackColor = Theme.P.AppBg;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Gfx.SetQuality(g);
            g.Clear(BackColor);                       // 衬底
            var r = ContentRect;
            // Below 3 pixels there is no room for the rounded card, so only the backing is drawn.
            if (r.Width <= 2 || r.Height <= 2) return;
            // The shadow is drawn before the fill, so the card face covers its inner part and only
            // the spread shows in the margin.
            if (ShowShadow) Gfx.SoftShadow(g, r, Radius, Theme.P.Shadow, ShadowSpread, 2);
            using var fill = new SolidBrush(SurfaceColor);
            Gfx.FillRound(g, r, Radius, fill);
            if (ShowBorder) Gfx.StrokeRound(g, r, Radius, Theme.P.CardBorder);
        }

        /// <summary>
        /// The base has just set BackColor to SurfaceColor (the card color); this puts the margin
        /// back to AppBg.
        /// </summary>
        protected override void OnThemeChanged() => BackColor = Theme.P.AppBg;
    }

    /// <summary>
    /// A button painted by Variant, optionally pill-shaped, with an optional icon and text centered
    /// together. Left mouse press, Space and Enter all trigger Click.
    /// </summary>
    public class FlatButton : TControl
    {
        public ButtonVariant Variant { get; set; }
        public bool Pill { get; set; }
        public int Radius { get; set; } = 9;
        public Glyph? Icon { get; set; }
        public int IconSize { get; set; } = 17;
        public int IconGap { get; set; } = 7;
        public bool Bold { get; set; } = true;
        public bool IconOnly { get; set; }
        public Color? AccentOverride { get; set; }
        /// <summary>
        /// Set on left mouse down and cleared on mouse up or leave; it darkens or tints the fill
        /// while held.
        /// </summary>
        private bool _pressed;

        public FlatButton()
        {
            Cursor = Cursors.Hand;
            Font = Theme.FontBody;
            Height = 36;
            Width = 120;
            TabStop = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Gfx.SetQuality(g);
            var p = Theme.P;
            // The whole client is filled with the backdrop first, because BackColor is transparent
            // and the rounded corners would otherwise show through.
            var backSrc = this.ResolveBackdrop();
            using (var b0 = new SolidBrush(backSrc)) g.FillRectangle(b0, ClientRectangle);
            // One pixel smaller than the client so the 1-pixel border on the right and bottom
            // edges stays inside.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 2 || r.Height <= 2) return;
            // A pill uses half the height as radius: Height 36 gives 18 and fully round ends.
            var radius = Pill ? Height / 2 : Radius;
            float hv = HoverAnim.Value;
            bool en = Enabled;
            var acc = AccentOverride ?? p.Accent;
            // The gradient's second stop is the override lightened by 20%, or the theme's
            // AccentAlt when there is no override.
            var accHi = AccentOverride is { } o ? Gfx.Lighten(o, 0.20) : p.AccentAlt;
            var border = Color.Transparent;
            Color textColor;

            switch (Variant)
            {
                case ButtonVariant.Primary:
                case ButtonVariant.Danger:
                {
                    // Danger always uses the theme's Danger color and ignores AccentOverride.
                    Color c = Variant == ButtonVariant.Danger ? p.Danger : acc;
                    Color c2 = Variant == ButtonVariant.Danger ? Gfx.Lighten(p.Danger, 0.16) : accHi;
                    // Precedence is disabled, then pressed, then hover. Hover lightens by up to 6%
                    // at hv = 1.
                    if (!en) { c = Gfx.Blend(p.TextMuted, backSrc, 0.5); c2 = Gfx.Blend(p.TextMuted, backSrc, 0.34); }
                    else if (_pressed) { c = Gfx.Darken(c, 0.10); c2 = Gfx.Darken(c2, 0.10); }
                    else if (hv > 0)   { c = Gfx.Lighten(c, 0.06 * hv); c2 = Gfx.Lighten(c2, 0.06 * hv); }
                    // The glow appears only when enabled and above 0.02 hover, with alpha up to 70
                    // at full hover.
                    if (en && hv > 0.02f)
                        Gfx.SoftShadow(g, r, radius, Gfx.Alpha(c, (int)(70 * hv)), 4, 2);
                    using var br = new LinearGradientBrush(new Rectangle(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height)), c, c2, 12f);
                    Gfx.FillRound(g, r, radius, br);
                    textColor = p.TextOnAccent;
                }
                break;
                case ButtonVariant.Secondary:
                {
                    // Accent weight goes from 5% at rest to 12% at full hover and 14% while
                    // pressed; disabled replaces both.
                    var fill = Gfx.Blend(backSrc, acc, 0.05 + 0.07 * hv);
                    if (_pressed) fill = Gfx.Blend(backSrc, acc, 0.14);
                    if (!en) fill = Gfx.Blend(backSrc, p.TextMuted, 0.05);
                    Gfx.FillRound(g, r, radius, fill);
                    border = en ? Gfx.Blend(p.FieldBorder, acc, 0.30 + 0.35 * hv) : p.FieldBorder;
                    textColor = en ? Gfx.Blend(p.TextPrimary, acc, 0.5) : p.TextMuted;
                }
                break;
                case ButtonVariant.Ghost:
                {
                    if (hv > 0.01f || _pressed)
                        Gfx.FillRound(g, r, radius, Gfx.Blend(backSrc, p.TextPrimary, (_pressed ? 0.09 : 0.05) * (hv + 0.20f)));
                    textColor = en ? p.TextSecondary : p.TextMuted;
                }
                break;
                // Any other variant paints like an input field, with a fixed FieldBorder.
                default:
                {
                    Color fill = p.Field;
                    if (_pressed) fill = p.Pressed;
                    else if (hv > 0) fill = Gfx.Blend(p.Field, p.FieldHover, hv);
                    Gfx.FillRound(g, r, radius, fill);
                    border = p.FieldBorder;
                    textColor = en ? p.TextPrimary : p.TextMuted;
                }
                break;
            }

            // Primary, Danger and Ghost leave the border transparent, so they get no stroke.
            if (border.A > 0) Gfx.StrokeRound(g, r, radius, border, 1f);

            var font = Bold ? Theme.FontBodyBold : Theme.FontBody;
            int gap = Icon.HasValue ? IconGap : 0;
            int iw = Icon.HasValue ? IconSize + 2 : 0;
            // IconOnly or empty Text measures as zero width, so the icon alone is centered.
            Size tw = string.IsNullOrEmpty(Text) || IconOnly ? Size.Empty : TextRenderer.MeasureText(Text, font);
            int total = iw + gap + tw.Width;
            // Width 120, IconSize 17 (iw 19), gap 7 and text 60 give a total of 86, so x0 = 17.
            int x0 = (Width - total) / 2;       // 图标+文字整体居中
            if (Icon.HasValue)
            {
                var iconRect = new RectangleF(x0 + 1, (Height - IconSize) / 2f, IconSize, IconSize);
                // Stroke width scales with icon size: 17 / 12 + 0.6 ≈ 2.02.
                Icons.Draw(g, Icon.Value, iconRect, textColor, IconSize / 12f + 0.6f);
            }
            if (!string.IsNullOrEmpty(Text) && !IconOnly)
            {
                var tr = new Rectangle(x0 + iw + gap, 0, Width - (x0 + iw + gap), Height);
                Gfx.Text(g, Text, font, textColor, tr, ContentAlignment.MiddleLeft, true);
            }
        }

        /// <summary>
        /// Only the left button shows the pressed state; mouse up clears it only if it was set.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (_pressed) { _pressed = false; Invalidate(); } }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _pressed = false; }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Invalidate(); }

        /// <summary>
        /// Space and Enter are input keys for OnKeyDown; Tab and the arrow keys stay dialog keys, so
        /// focus moves on.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => keyData == Keys.Space || keyData == Keys.Return || base.IsInputKey(keyData);
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space or Enter raises Click through PerformClick, then passes the key to the base
            // handler.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { PerformClick(); e.Handled = true; }
            base.OnKeyDown(e);
        }
        public void PerformClick() => OnClick(EventArgs.Empty);
    }

    /// <summary>
    /// A small icon-only button that shows a tinted rounded background on hover or press and blends
    /// the icon toward the tint.
    /// </summary>
    public class IconButton : TControl
    {
        public Glyph Icon { get; set; } = Glyph.Close;
        public int IconSize { get; set; } = 16;
        public int Radius { get; set; } = 8;
        public Color? HoverColor { get; set; }
        public Color? IconColor { get; set; }
        private bool _pressed;
        private readonly Tween _hi;

        public IconButton()
        {
            Cursor = Cursors.Hand;
            Size = new Size(34, 30);
            _hi = new Tween(this, 0f, 0.35f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Gfx.SetQuality(g);
            var p = Theme.P;
            using (var backB = new SolidBrush(this.ResolveBackdrop())) g.FillRectangle(backB, ClientRectangle);
            float hv = _hi.Value;
            var tint = HoverColor ?? p.Accent;
            // The background is drawn only when enabled. Pressed uses alpha 46; hover ranges from
            // alpha 20 to 36 as hv goes from 0 to 1.
            if (Enabled && (_pressed || hv > 0.01f))
            {
                var a = _pressed ? Gfx.Alpha(tint, 46) : Gfx.Alpha(tint, (int)(20 + 16 * hv));
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                Gfx.FillRound(g, r, Radius, a);
            }
            // IconColor, when set, wins over the enabled and disabled defaults. On hover the icon
            // shifts up to 90% toward the tint.
            var icCol = IconColor ?? (Enabled ? p.TextSecondary : p.TextMuted);
            if (Enabled && hv > 0) icCol = Gfx.Blend(icCol, tint, hv * 0.9);
            float size = IconSize;
            Icons.Draw(g, Icon, new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size), icCol, 1.8f);
        }
        /// <summary>
        /// Unlike FlatButton, any mouse button sets the pressed state here.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _pressed = true; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hi.To(1f); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hi.To(0f); _pressed = false; }
        protected override void Dispose(bool disposing)
        {
            if (disposing) _hi?.Dispose();
            base.Dispose(disposing);
        }
    }
}
