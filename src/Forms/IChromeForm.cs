/*
 * Contract through which a frameless window reports the height of its caption band.
 */
namespace ExcelSplitter.Forms
{
    /// <summary>无边框窗口：顶部 CaptionHeight 像素是标题栏，这一带永远不触发缩放。</summary>
    public interface IChromeForm
    {
        int CaptionHeight { get; }
    }
}
