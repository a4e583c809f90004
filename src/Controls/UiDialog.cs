/*
 * Shows a borderless modal notice centred on its owner. Warn uses the Warning colour, and Error
 * uses Danger plus a default title when the title is empty. MessageForm sizes itself in its
 * constructor from the measured message, then paints the accent strip, the badge, the title and
 * the message itself. Because the size is fixed before Show positions the form, the centring maths
 * can use dlg.Width and dlg.Height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls;

/// <summary>应用风格的模态提示框：图标、标题、说明文字和「知道了」按钮，居中于所属窗体。</summary>
public static class UiDialog
{
    public static void Warn(IWin32Window owner, string title, string message) => Show(owner, title, message, false);

    public static void Error(IWin32Window owner, string title, string message)
        => Show(owner, string.IsNullOrEmpty(title) ? Lang.T("出错了") : title, message, true);

    private static void Show(IWin32Window owner, string title, string message, bool error)
    {
        using var dlg = new MessageForm(title ?? "", message ?? "", error);
        // The owner's on-screen client area is used only when the owner is a visible Control with
        // non-zero width; otherwise the dialog is centred on the primary screen's working area.
        var area = owner is Control c && c.Visible && c.Width > 0
            ? c.RectangleToScreen(c.ClientRectangle)
            : Screen.PrimaryScreen.WorkingArea;
        dlg.Location = new Point(area.X + (area.Width - dlg.Width) / 2, area.Y + (area.Height - dlg.Height) / 2);
        if (owner != null) dlg.ShowDialog(owner); else dlg.ShowDialog();
    }

    private sealed class MessageForm : Form, ISurface
    {
        /// <summary>
        /// W is the client width. TextX is where the title and message column starts, to the right
        /// of the 40-pixel badge at Pad.
        /// </summary>
        private const int W = 440, Pad = 24, TextX = 80;
        private readonly string _title, _message;
        private readonly bool _error;
        private readonly int _msgH;

        public Color SurfaceColor => Theme.P.Card;

        public MessageForm(string title, string message, bool error)
        {
            _title = title;
            _message = message;
            _error = error;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            // KeyPreview lets the form see Escape and Enter before the focused button handles
            // them.
            KeyPreview = true;
            BackColor = Theme.P.Card;
            DoubleBuffered = true;
            Text = title;

            int textW = W - TextX - Pad;
            // The message is measured with word wrapping at the text column's width, plus 6
            // pixels, and the height is capped at 320.
            _msgH = Math.Min(320, TextRenderer.MeasureText(message, Theme.FontBody, new Size(textW, 0), TextFormatFlags.WordBreak).Height + 6);
            var ok = new FlatButton { Variant = ButtonVariant.Primary, Text = Lang.T("知道了"), Height = 36 };
            ok.Width = Math.Max(96, TextRenderer.MeasureText(ok.Text, Theme.FontBodyBold).Width + 40);
            // The button sits 18 pixels below whichever is lower: the badge bottom (Pad + 40 = 64)
            // or the message bottom (58 + _msgH). For example, with _msgH 40 the button is at 98 +
            // 18 = 116, and the client height is 116 + 36 + 20 = 172.
            int btnY = Math.Max(Pad + 40, 58 + _msgH) + 18;
            ok.Location = new Point(W - Pad - ok.Width, btnY);
            ok.Click += (_, _) => Close();
            Controls.Add(ok);
            ClientSize = new Size(W, btnY + ok.Height + 20);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape and Enter both close the dialog, just as the button does.
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Gfx.SetQuality(g);
            var p = Theme.P;
            var accent = _error ? p.Danger : p.Warning;
            // 顶部一道强调色细条 + 外框
            using (var top = new SolidBrush(accent)) g.FillRectangle(top, 0, 0, Width, 3);
            using (var pen = new Pen(p.CardBorder)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            var badge = new Rectangle(Pad, Pad, 40, 40);
            g.FillRound(badge, 12, accent.Blend(p.Card, 0.86));
            Icons.Draw(g, _error ? Glyph.Close : Glyph.Info, new RectangleF(badge.X + 10, badge.Y + 10, 20, 20), accent, 2f);
            Gfx.Text(g, _title, Theme.FontH3, p.TextPrimary, new Rectangle(TextX, Pad, W - TextX - Pad, 26), ContentAlignment.MiddleLeft, true);
            Gfx.Text(g, _message, Theme.FontBody, p.TextSecondary, new Rectangle(TextX, 58, W - TextX - Pad, _msgH), ContentAlignment.TopLeft, false);
        }
    }
}
