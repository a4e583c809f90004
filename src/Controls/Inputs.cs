using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExcelSplitter.App;

namespace ExcelSplitter.Controls;

/// <summary>自绘文字标签：UseFont / UseColor 为空时用正文字体与主文字色；Wrap 时按宽度换行。</summary>
public class TLabel : TControl
{
    private Font _font;
    private Color? _color;
    private bool _wrap;
    private ContentAlignment _align = ContentAlignment.MiddleLeft;

    public TLabel()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
    }

    public TLabel(string text, Font font, Color? color) : this()
    {
        Text = text;
        _font = font;
        _color = color;
    }

    public Font UseFont { get => _font; set { _font = value; Invalidate(); } }
    public Color? UseColor { get => _color; set { _color = value; Invalidate(); } }
    public bool Wrap { get => _wrap; set { _wrap = value; Invalidate(); } }
    public ContentAlignment TextAlign { get => _align; set { _align = value; Invalidate(); } }

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Gfx.SetQuality(g);
        using (var b = new SolidBrush(SurfaceColor)) g.FillRectangle(b, ClientRectangle);
        Gfx.Text(g, Text, _font ?? Theme.FontBody, _color ?? Theme.P.TextPrimary, ClientRectangle, _align, !_wrap);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
}

/// <summary>1 px 分隔线。</summary>
public class HLine : TControl
{
    public HLine()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Height = 1;
    }

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var b = new SolidBrush(Theme.P.CardBorder);
        e.Graphics.FillRectangle(b, ClientRectangle);
    }
}

/// <summary>圆角输入框：内嵌无边框 TextBox（Inner），为空且未聚焦时显示占位文字。</summary>
public class FieldBox : TControl
{
    // 属性初始化器先于基类构造函数执行，重写的 Text 因而随时可用
    public TextBox Inner { get; } = new TextBox();
    private readonly TLabel _hint = new TLabel();
    private string _placeholder = "";

    public FieldBox()
    {
        Height = 38;
        Cursor = Cursors.IBeam;
        SetStyle(ControlStyles.Selectable, false);
        Inner.BorderStyle = BorderStyle.None;
        Inner.Font = Theme.FontBody;
        Inner.BackColor = Theme.P.Field;
        Inner.ForeColor = Theme.P.TextPrimary;
        Inner.TextChanged += (_, _) => SyncHint();
        Inner.GotFocus += (_, _) => { SyncHint(); Invalidate(); };
        Inner.LostFocus += (_, _) => { SyncHint(); Invalidate(); };
        _hint.UseFont = Theme.FontBody;
        _hint.UseColor = Theme.P.TextMuted;
        _hint.Cursor = Cursors.IBeam;
        _hint.Visible = false;
        _hint.MouseDown += (_, _) => Inner.Focus();
        Controls.Add(Inner);
        Controls.Add(_hint);
        _hint.BringToFront();
    }

    public override string Text { get => Inner.Text; set => Inner.Text = value ?? ""; }

    public string Placeholder
    {
        get => _placeholder;
        set { _placeholder = value ?? ""; _hint.Text = _placeholder; SyncHint(); }
    }

    /// <summary>子控件（TextBox、占位文字）坐在输入框底色上。</summary>
    public override Color SurfaceColor => Theme.P.Field;

    private void SyncHint() => _hint.Visible = _placeholder.Length > 0 && Inner.Text.Length == 0 && !Inner.Focused;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int w = Math.Max(10, Width - 24);
        Inner.SetBounds(12, (Height - Inner.Height) / 2, w, Inner.Height);
        _hint.SetBounds(10, 2, w + 2, Math.Max(1, Height - 4));
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Inner.Focus(); }

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Gfx.SetQuality(g);
        var p = Theme.P;
        using (var b = new SolidBrush(this.ResolveBackdrop())) g.FillRectangle(b, ClientRectangle);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        g.FillRound(r, 9, p.Field);
        bool focused = Inner.Focused;
        g.StrokeRound(r, 9, focused ? p.Accent : p.FieldBorder.Blend(p.Accent, 0.35 * HoverAnim.Value), focused ? 1.5f : 1f);
    }
}

/// <summary>开关：点击切换，滑块带缓动。</summary>
public class ToggleSwitch : TControl
{
    private bool _checked;
    private readonly Tween _knob;

    public event EventHandler CheckedChanged;

    public ToggleSwitch()
    {
        Cursor = Cursors.Hand;
        Size = new Size(44, 24);
        _knob = new Tween(this, 0f, 0.35f);
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            SetSilent(value);
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>只改状态，不触发 CheckedChanged。</summary>
    public void SetSilent(bool value)
    {
        _checked = value;
        _knob.To(value ? 1f : 0f);
        Invalidate();
    }

    protected override void OnClick(EventArgs e) { base.OnClick(e); Checked = !Checked; }

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Gfx.SetQuality(g);
        var p = Theme.P;
        using (var b = new SolidBrush(SurfaceColor)) g.FillRectangle(b, ClientRectangle);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        if (r.Width < 8 || r.Height < 8) return;
        float t = _knob.Value;
        var track = p.FieldBorder.Blend(p.TextMuted, 0.3).Blend(p.Accent, t).Lighten(0.08 * HoverAnim.Value);
        g.FillRound(r, r.Height / 2, track);
        float d = r.Height - 5;
        float x = 2.5f + t * (r.Width - 5 - d);
        using (var sb = new SolidBrush(Color.FromArgb(40, 0, 0, 40))) g.FillEllipse(sb, x, 3.5f, d, d);
        using (var kb = new SolidBrush(Color.White)) g.FillEllipse(kb, x, 2.5f, d, d);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _knob.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>下拉选择框：点击弹出列表，点选一项即选中；未选时显示「— 请选择 —」。</summary>
public class SelectBox : TControl
{
    /// <summary>清空时一并清掉选中项。</summary>
    public sealed class ItemList : Collection<string>
    {
        private readonly SelectBox _owner;
        internal ItemList(SelectBox owner) { _owner = owner; }
        protected override void ClearItems() { base.ClearItems(); _owner.SelectedIndex = -1; _owner.Invalidate(); }
        protected override void InsertItem(int index, string item) { base.InsertItem(index, item ?? ""); _owner.Invalidate(); }
    }

    private int _index = -1;
    private DropList _drop;
    private DateTime _closedAt;

    public ItemList Items { get; }
    public event EventHandler SelectedIndexChanged;

    public SelectBox()
    {
        Items = new ItemList(this);
        Cursor = Cursors.Hand;
        Height = 38;
    }

    /// <summary>-1 表示未选；越界的值按 -1 处理。</summary>
    public int SelectedIndex
    {
        get => _index;
        set
        {
            int v = value >= 0 && value < Items.Count ? value : -1;
            if (v == _index) return;
            _index = v;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string SelectedItem => _index >= 0 && _index < Items.Count ? Items[_index] : "";

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        if (_drop != null) { _drop.Close(); return; }
        // 列表刚因这次点击失去焦点而关闭时，不要立刻再打开
        if ((DateTime.Now - _closedAt).TotalMilliseconds < 250) return;
        if (Items.Count == 0) return;
        _drop = new DropList(this);
        _drop.Show(FindForm());
        _drop.Activate();
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Gfx.SetQuality(g);
        var p = Theme.P;
        using (var b = new SolidBrush(SurfaceColor)) g.FillRectangle(b, ClientRectangle);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        if (r.Width < 20 || r.Height < 10) return;
        float hv = HoverAnim.Value;
        g.FillRound(r, 9, p.Field.Blend(p.FieldHover, hv));
        g.StrokeRound(r, 9, _drop != null ? p.Accent : p.FieldBorder.Blend(p.Accent, 0.35 * hv), _drop != null ? 1.5f : 1f);
        bool empty = _index < 0;
        Gfx.Text(g, empty ? Lang.T("— 请选择 —") : SelectedItem, Theme.FontBody, empty ? p.TextMuted : p.TextPrimary,
            new Rectangle(10, 0, Width - 44, Height), ContentAlignment.MiddleLeft, true);
        // 右侧的下拉箭头
        float cx = Width - 19, cy = Height / 2f;
        using var pen = new Pen(p.TextSecondary.Blend(p.Accent, hv), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLines(pen, new[] { new PointF(cx - 4.5f, cy - 2), new PointF(cx, cy + 2.5f), new PointF(cx + 4.5f, cy - 2) });
    }

    /// <summary>
    /// 弹出的列表：无边框的从属窗体承载一个自绘 ListBox。失去焦点或在列表外按下鼠标即关闭
    /// （Mono 在没有窗口管理器时不一定发 Deactivate，所以另用消息过滤器看鼠标按下）。
    /// </summary>
    private sealed class DropList : Form, IMessageFilter
    {
        private const int RowH = 32;
        private readonly SelectBox _box;
        private readonly ListBox _list;
        private int _hover = -1;

        public DropList(SelectBox box)
        {
            _box = box;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            BackColor = Theme.P.FieldBorder;
            Padding = new Padding(1);
            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = RowH,
                IntegralHeight = false,
                Font = Theme.FontBody,
                BackColor = Theme.P.Card,
            };
            foreach (string s in box.Items) _list.Items.Add(s);
            if (box.SelectedIndex >= 0) _list.SelectedIndex = box.SelectedIndex;
            _list.DrawItem += DrawRow;
            _list.MouseMove += (_, e) =>
            {
                int i = _list.IndexFromPoint(e.Location);
                if (i != _hover) { _hover = i; _list.Invalidate(); }
            };
            _list.MouseUp += (_, e) =>
            {
                int i = _list.IndexFromPoint(e.Location);
                if (e.Button == MouseButtons.Left && i >= 0) Pick(i);
            };
            Controls.Add(_list);

            // 最多显示 8 行；下方放不下时翻到选择框上方
            int h = Math.Min(box.Items.Count, 8) * RowH + 2;
            var at = box.PointToScreen(new Point(0, box.Height + 4));
            var screen = Screen.FromControl(box).WorkingArea;
            if (at.Y + h > screen.Bottom) at.Y = box.PointToScreen(Point.Empty).Y - 4 - h;
            Bounds = new Rectangle(at, new Size(Math.Max(120, box.Width), h));
            Application.AddMessageFilter(this);
        }

        public bool PreFilterMessage(ref Message m)
        {
            // WM_LBUTTONDOWN / WM_RBUTTONDOWN / WM_MBUTTONDOWN / WM_NCLBUTTONDOWN
            if (m.Msg == 0x201 || m.Msg == 0x204 || m.Msg == 0x207 || m.Msg == 0xA1)
            {
                var c = Control.FromChildHandle(m.HWnd);
                if (c == null || c.FindForm() != this) Close();
            }
            return false;
        }

        private void Pick(int index)
        {
            Close();
            _box.SelectedIndex = index;
        }

        private void DrawRow(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            var g = e.Graphics;
            Gfx.SetQuality(g);
            var p = Theme.P;
            var b = e.Bounds;
            using (var bg = new SolidBrush(p.Card)) g.FillRectangle(bg, b);
            bool current = e.Index == _box.SelectedIndex;
            var row = new Rectangle(b.X + 4, b.Y + 2, b.Width - 9, b.Height - 4);
            if (current) g.FillRound(row, 7, p.AccentSoft);
            else if (e.Index == _hover || (e.State & DrawItemState.Selected) != 0) g.FillRound(row, 7, p.FieldHover);
            Gfx.Text(g, _list.Items[e.Index].ToString(), current ? Theme.FontBodyBold : Theme.FontBody,
                current ? p.Accent : p.TextPrimary, new Rectangle(row.X + 8, row.Y, row.Width - 12, row.Height), ContentAlignment.MiddleLeft, true);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.Return && _list.SelectedIndex >= 0) Pick(_list.SelectedIndex);
        }

        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); if (!IsDisposed) Close(); }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            Application.RemoveMessageFilter(this);
            _box._drop = null;
            _box._closedAt = DateTime.Now;
            _box.Invalidate();
        }
    }
}

/// <summary>分段标签：一条圆角轨道，选中段为白色浮起块；点击即选中。</summary>
public class SegmentedTabs : TControl
{
    private string[] _items = new string[0];
    private int _index;
    private int _hover = -1;

    public event EventHandler SelectedIndexChanged;

    public SegmentedTabs()
    {
        Cursor = Cursors.Hand;
        Height = 30;
    }

    public void SetItems(string[] items)
    {
        _items = items ?? new string[0];
        Invalidate();
    }

    public int SelectedIndex
    {
        get => _index;
        set
        {
            if (value == _index || value < 0 || value >= _items.Length) return;
            _index = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private int SegmentAt(int x)
    {
        if (_items.Length == 0) return -1;
        return Num.Clamp((x - 3) * _items.Length / Math.Max(1, Width - 6), 0, _items.Length - 1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) SelectedIndex = SegmentAt(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = SegmentAt(e.X);
        if (i != _hover) { _hover = i; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Gfx.SetQuality(g);
        var p = Theme.P;
        var back = SurfaceColor;
        using (var b = new SolidBrush(back)) g.FillRectangle(b, ClientRectangle);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        if (r.Width < 20 || r.Height < 10 || _items.Length == 0) return;
        g.FillRound(r, 9, back.Blend(p.TextPrimary, 0.045));
        g.StrokeRound(r, 9, p.CardBorder);
        float segW = (Width - 6f) / _items.Length;
        for (int i = 0; i < _items.Length; i++)
        {
            var seg = new Rectangle((int)(3 + i * segW), 3, (int)segW, Height - 7);
            bool sel = i == _index;
            if (sel)
            {
                g.SoftShadow(seg, 7, p.Shadow, 2, 1);
                g.FillRound(seg, 7, p.Card);
                g.StrokeRound(seg, 7, p.CardBorder);
            }
            else if (i == _hover) g.FillRound(seg, 7, back.Blend(p.TextPrimary, 0.07));
            Gfx.Text(g, _items[i], Theme.FontSmallBold, sel ? p.Accent : i == _hover ? p.TextPrimary : p.TextSecondary,
                seg, ContentAlignment.MiddleCenter, true);
        }
    }
}
