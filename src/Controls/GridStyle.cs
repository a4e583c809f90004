using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ExcelSplitter.Controls;

/// <summary>预览/文件列表表格的统一外观：只读、整行选择、无行头、主题配色。</summary>
public static class GridStyle
{
    /// <summary>构造时调用：行为与配色。</summary>
    public static void Apply(DataGridView grid)
    {
        var p = Theme.P;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.AllowUserToOrderColumns = false;
        grid.RowHeadersVisible = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 34;
        grid.RowTemplate.Height = 30;
        grid.GridColor = p.CardBorder;

        var cell = grid.DefaultCellStyle;
        cell.BackColor = p.Card;
        cell.ForeColor = p.TextPrimary;
        cell.SelectionBackColor = p.AccentSoft;
        cell.SelectionForeColor = p.TextPrimary;
        cell.Font = Theme.FontSmall;
        cell.Padding = new Padding(6, 0, 6, 0);
        cell.WrapMode = DataGridViewTriState.False;
        grid.AlternatingRowsDefaultCellStyle.BackColor = p.CardAlt;

        var head = grid.ColumnHeadersDefaultCellStyle;
        head.BackColor = p.Field;
        head.ForeColor = p.TextSecondary;
        head.SelectionBackColor = p.Field;
        head.SelectionForeColor = p.TextSecondary;
        head.Font = Theme.FontSmallBold;
        head.Padding = new Padding(6, 0, 6, 0);
        head.Alignment = DataGridViewContentAlignment.MiddleLeft;
    }

    /// <summary>载入时调用（已挂到卡片上）：底色取所在卡片，并开启双缓冲减少滚动闪烁。</summary>
    public static void Configure(DataGridView grid)
    {
        grid.BackgroundColor = grid.ResolveBackdrop();
        typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(grid, true, null);
    }
}
