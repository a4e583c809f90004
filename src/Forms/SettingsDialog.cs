/*
 * A small borderless dialog for choosing the UI language. Its list holds a follow-system entry
 * first, then one entry per Lang.All item. A selection change calls Apply, which sets the
 * language, saves it in AppSettings, has the main window retranslate and then rebuilds this
 * dialog's texts and list. _sync guards that rebuild so refilling the list does not re-enter
 * Apply. Esc and the close button only close the dialog, because changes are already in effect.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelSplitter.App;
using ExcelSplitter.Controls;

namespace ExcelSplitter.Forms
{
    /// <summary>设置对话框：切换界面语言，立即生效并记住选择。</summary>
    public sealed class SettingsDialog : Form
    {
        /// <summary>
        /// Main window that Apply asks to retranslate after each language change.
        /// </summary>
        private readonly MainForm _main;
        private readonly CardPanel _card = new CardPanel();
        private readonly TLabel _lblTitle = new TLabel("", null, null);
        private readonly TLabel _lblLang = new TLabel("", null, null);
        private readonly SelectBox _langPick = new SelectBox();
        private readonly TLabel _lblHint = new TLabel("", null, null);
        private readonly FlatButton _btnClose = new FlatButton();
        /// <summary>Set while the list is refilled, so the change handler does not apply it again.</summary>
        private bool _sync;

        public SettingsDialog(MainForm main)
        {
            _main = main;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 250);
            BackColor = Theme.P.AppBg;
            KeyPreview = true;
            // With KeyPreview on, Esc reaches this handler even while the select box has focus.
            KeyDown += delegate(object _, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            _card.Dock = DockStyle.Fill;
            Controls.Add(_card);
            _lblTitle.UseFont = Theme.FontH2;
            _lblTitle.UseColor = Theme.P.TextPrimary;
            _lblTitle.SetBounds(30, 26, 380, 28);
            _lblLang.UseFont = Theme.FontBody;
            _lblLang.UseColor = Theme.P.TextSecondary;
            _lblLang.SetBounds(30, 72, 96, 38);
            _langPick.SetBounds(130, 72, 296, 38);
            // Each selection change is applied at once, unless _sync marks it as the dialog's own
            // refill.
            _langPick.SelectedIndexChanged += delegate { if (!_sync) Apply(); };
            _lblHint.UseFont = Theme.FontSmall;
            _lblHint.UseColor = Theme.P.TextMuted;
            _lblHint.Wrap = true;
            _lblHint.SetBounds(30, 120, 396, 40);
            _btnClose.Variant = ButtonVariant.Primary;
            _btnClose.SetBounds(306, 184, 120, 38);
            _btnClose.Click += delegate { Close(); };
            _card.Controls.AddRange(new Control[] { _lblTitle, _lblLang, _langPick, _lblHint, _btnClose });
            ApplyTexts();
        }

        /// <summary>第一项是「跟随系统」，其余按 Lang.All 的顺序。</summary>
        private void ApplyTexts()
        {
            Text = Lang.T("设置");
            _lblTitle.Text = Lang.T("设置");
            _lblLang.Text = Lang.T("语言");
            _lblHint.Text = Lang.T("切换后立即生效，并会记住你的选择。");
            _btnClose.Text = Lang.T("关闭");
            RightToLeft = Lang.Current.Rtl ? RightToLeft.Yes : RightToLeft.No;

            // Index 0 (follow system) is kept unless some Lang.All code equals the saved code.
            string saved = AppSettings.Current.LangCode;
            // Clearing and refilling raise SelectedIndexChanged; _sync makes the handler ignore
            // them, and the finally block resets it even if the refill throws.
            _sync = true;
            try
            {
                _langPick.Items.Clear();
                // The first item names, in its native form, the language that Lang.Detect reports.
                _langPick.Items.Add(Lang.F("跟随系统 · {0}", NativeName(Lang.Detect())));
                int selected = 0;
                for (int i = 0; i < Lang.All.Length; i++)
                {
                    _langPick.Items.Add(Lang.All[i].Native);
                    // Offset by one for the follow-system item; for example, a saved code matching
                    // Lang.All[2] selects item 3.
                    if (Lang.All[i].Code == saved) selected = i + 1;
                }
                _langPick.SelectedIndex = selected;
            }
            finally { _sync = false; }
            Invalidate(true);
        }

        private static string NativeName(string code)
        {
            // Linear lookup; a code with no Lang.All entry is shown as the raw code.
            foreach (LangDef d in Lang.All) if (d.Code == code) return d.Native;
            return code;
        }

        private void Apply()
        {
            int index = _langPick.SelectedIndex;
            // -1 means nothing is selected, so there is nothing to apply.
            if (index < 0) return;
            // 0 = 跟随系统：设置里存空串，Lang.Set(null) 重新识别系统语言
            string code = index == 0 ? null : Lang.All[index - 1].Code;
            Lang.Set(code);
            AppSettings.Current.LangCode = code ?? "";
            AppSettings.Current.Save();
            // The main window is retranslated first, then this dialog's texts; that refill runs
            // under _sync, so the new choice stays selected without a second Apply.
            _main.Retranslate();
            ApplyTexts();
        }
    }
}
