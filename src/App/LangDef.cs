namespace ExcelSplitter.App
{
    /// <summary>一种界面语言：代码、本地名称、是否从右到左书写。</summary>
    public sealed class LangDef
    {
        public string Code { get; set; } = "";
        public string Native { get; set; } = "";
        public bool Rtl { get; set; }
    }
}
