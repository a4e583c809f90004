/*
 * Holds one fixed colour palette and a set of shared fonts, all created once when the classes are
 * first used; controls read Theme.P and the Font fields when they paint. Font families come from
 * Pick, which takes the first listed family that is installed and otherwise falls back to a system
 * default. ISurface lets a container publish its background colour. ResolveBackdrop walks up a
 * control's parents to the nearest such container, so rounded children can fill their corners with
 * the right colour, and uses AppBg when there is none.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ExcelSplitter.Controls;

/// <summary>界面配色：浅灰底、白卡片、靛紫强调色、深靛渐变侧栏。</summary>
public sealed class Palette
{
    public Color AppBg { get; init; }
    public Color Card { get; init; }
    public Color CardAlt { get; init; }
    public Color CardBorder { get; init; }
    public Color Shadow { get; init; }
    public Color Field { get; init; }
    public Color FieldBorder { get; init; }
    public Color FieldHover { get; init; }
    public Color Pressed { get; init; }
    public Color TextPrimary { get; init; }
    public Color TextSecondary { get; init; }
    public Color TextMuted { get; init; }
    public Color TextOnAccent { get; init; }
    public Color Accent { get; init; }
    public Color AccentAlt { get; init; }
    public Color AccentDeep { get; init; }
    public Color AccentSoft { get; init; }
    public Color AccentBorder { get; init; }
    public Color Info { get; init; }
    public Color Success { get; init; }
    public Color Warning { get; init; }
    public Color Danger { get; init; }
    public Color CaptionBg { get; init; }
    public Color CaptionLine { get; init; }
    public Color SideTop { get; init; }
    public Color SideBottom { get; init; }
    public Color SidePill { get; init; }
    /// <summary>Only its alpha is read: the hover fill is white at this alpha.</summary>
    public Color SidePillHover { get; init; }
    public Color SideGlow { get; init; }
    public Color SideSubText { get; init; }
    public Color SideMuted { get; init; }
    public Color SideLine { get; init; }

    /// <summary>
    /// Every property is init-only, so Light cannot change after this initializer runs. Shadow,
    /// SidePill, SidePillHover and SideLine have an alpha below 255, so they tint whatever is drawn
    /// beneath them.
    /// </summary>
    public static readonly Palette Light = new Palette
    {
        AppBg = Color.FromArgb(243, 244, 249),
        Card = Color.White,
        CardAlt = Color.FromArgb(248, 249, 252),
        CardBorder = Color.FromArgb(228, 230, 240),
        Shadow = Color.FromArgb(34, 38, 36, 92),
        Field = Color.FromArgb(247, 248, 252),
        FieldBorder = Color.FromArgb(216, 219, 232),
        FieldHover = Color.FromArgb(238, 240, 248),
        Pressed = Color.FromArgb(226, 229, 242),
        TextPrimary = Color.FromArgb(30, 32, 52),
        TextSecondary = Color.FromArgb(76, 81, 106),
        TextMuted = Color.FromArgb(138, 143, 164),
        TextOnAccent = Color.White,
        Accent = Color.FromArgb(92, 84, 230),
        AccentAlt = Color.FromArgb(146, 92, 246),
        AccentDeep = Color.FromArgb(67, 56, 202),
        AccentSoft = Color.FromArgb(239, 238, 253),
        AccentBorder = Color.FromArgb(212, 208, 250),
        Info = Color.FromArgb(59, 130, 246),
        Success = Color.FromArgb(22, 163, 106),
        Warning = Color.FromArgb(230, 150, 20),
        Danger = Color.FromArgb(229, 72, 77),
        CaptionBg = Color.White,
        CaptionLine = Color.FromArgb(230, 232, 241),
        SideTop = Color.FromArgb(40, 36, 96),
        SideBottom = Color.FromArgb(22, 20, 58),
        SidePill = Color.FromArgb(48, 255, 255, 255),
        SidePillHover = Color.FromArgb(22, 255, 255, 255),
        SideGlow = Color.FromArgb(167, 139, 250),
        SideSubText = Color.FromArgb(204, 201, 240),
        SideMuted = Color.FromArgb(146, 141, 196),
        SideLine = Color.FromArgb(40, 255, 255, 255),
    };
}

/// <summary>当前配色与字体。只有一套浅色配色；Changed 供面板重取底色。</summary>
public static class Theme
{
    /// <summary>
    /// A getter-only auto property assigned once, so every caller gets the same Light instance for
    /// the life of the process.
    /// </summary>
    public static Palette P { get; } = Palette.Light;

    // 只有一套配色，目前没有地方触发它；面板照常订阅。
#pragma warning disable CS0067
    public static event EventHandler Changed;
#pragma warning restore CS0067

    /// <summary>
    /// Static initializers run in textual order, so Family and MonoFamily must stay above the font
    /// fields; if they were moved below, F would read a null family name. Family tries the listed
    /// names in order and uses the default UI font family only when none of them is installed.
    /// </summary>
    private static readonly string Family = Pick(SystemFonts.DefaultFont.FontFamily.Name,
        "Microsoft YaHei UI", "Microsoft YaHei", "Segoe UI", "Noto Sans CJK SC", "DejaVu Sans");
    /// <summary>
    /// Falls back to the platform's generic monospace family when none of the listed names is
    /// installed.
    /// </summary>
    private static readonly string MonoFamily = Pick(FontFamily.GenericMonospace.Name, "Consolas", "Cascadia Mono", "DejaVu Sans Mono");

    /// <summary>
    /// Each font is created once and shared by every caller, so callers must not dispose them.
    /// Sizes are given in points, not pixels.
    /// </summary>
    public static readonly Font FontHero = F(20f, FontStyle.Bold);
    public static readonly Font FontBrand = F(12f, FontStyle.Bold);
    public static readonly Font FontH2 = F(12.5f, FontStyle.Bold);
    public static readonly Font FontH3 = F(11f, FontStyle.Bold);
    public static readonly Font FontBody = F(9.75f);
    public static readonly Font FontBodyBold = F(9.75f, FontStyle.Bold);
    public static readonly Font FontSmall = F(9f);
    public static readonly Font FontSmallBold = F(9f, FontStyle.Bold);
    public static readonly Font FontTiny = F(8f);
    /// <summary>
    /// Built directly instead of through F, so it uses the monospace family, in which every digit
    /// has the same width.
    /// </summary>
    public static readonly Font FontNum = new Font(MonoFamily, 8.25f, FontStyle.Regular, GraphicsUnit.Point);

    private static Font F(float size, FontStyle style = FontStyle.Regular) => new Font(Family, size, style, GraphicsUnit.Point);

    /// <summary>第一个已安装的字体族；都没有时用 fallback。</summary>
    private static string Pick(string fallback, params string[] names)
    {
        // The installed names are listed afresh on each call, and matching ignores case. For
        // example, if only "Segoe UI" and "DejaVu Sans" are installed, the result is "Segoe UI",
        // because the names are tried in the order given.
        var installed = FontFamily.Families.Select(f => f.Name).ToList();
        return names.FirstOrDefault(n => installed.Contains(n, StringComparer.OrdinalIgnoreCase)) ?? fallback;
    }
}

/// <summary>有自己底色的容器；子控件画圆角时用它的 SurfaceColor 填角。</summary>
public interface ISurface
{
    Color SurfaceColor { get; }
}

public static class SurfaceExtensions
{
    /// <summary>最近一个 ISurface 祖先的底色（从父控件开始找）；都没有时为 AppBg。</summary>
    public static Color ResolveBackdrop(this Control c)
    {
        // The search starts at Parent, so a control that is itself an ISurface gets its
        // container's colour, not its own.
        for (var p = c.Parent; p != null; p = p.Parent)
            if (p is ISurface s) return s.SurfaceColor;
        return Theme.P.AppBg;
    }
}
