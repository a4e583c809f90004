/*
 * Holds the UI string catalog and the active language, and turns Simplified Chinese source strings
 * into the active language's text. Set runs the requested code through Resolve: a supported code
 * is kept, and anything else is replaced by Detect's guess from the OS cultures. T and F look up
 * the key in the active language's dictionary, then in English, then return the key itself. Each
 * dictionary is built by a per-language method the first time it is needed and is then cached
 * behind a lock, so later lookups reuse the same instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ExcelSplitter.App
{
    /// <summary>
    /// UI string catalog: the Chinese source strings are the keys, each
    /// language maps them to its own text, and English is the fallback.
    /// </summary>
    public static partial class Lang
    {
        /// <summary>
        /// Must stay a compile-time constant because Build uses it as a case label, and T uses it
        /// to skip a second lookup that would repeat the first.
        /// </summary>
        public const string Fallback = "en";

        /// <summary>
        /// The order matters for Current, which returns the first entry when no code matches.
        /// Native holds each language's name in its own script, and Rtl is set only for Arabic.
        /// </summary>
        public static readonly LangDef[] All = new LangDef[]
        {
            new LangDef { Code = "en", Native = "English" },
            new LangDef { Code = "zh", Native = "简体中文" },
            new LangDef { Code = "zh-Hant", Native = "繁體中文" },
            new LangDef { Code = "es", Native = "Español" },
            new LangDef { Code = "de", Native = "Deutsch" },
            new LangDef { Code = "fr", Native = "Français" },
            new LangDef { Code = "it", Native = "Italiano" },
            new LangDef { Code = "pt", Native = "Português" },
            new LangDef { Code = "ru", Native = "Русский" },
            new LangDef { Code = "ja", Native = "日本語" },
            new LangDef { Code = "ar", Native = "العربية", Rtl = true },
        };

        /// <summary>The active language code.</summary>
        public static string Code { get; private set; } = "en";

        /// <summary>The effective language — never null.</summary>
        public static LangDef Current
        {
            // Scans All for the entry whose Code equals the active code. It falls back to All[0],
            // English, so callers never get null.
            get
            {
                foreach (LangDef c in All)
                {
                    // Plain ordinal equality, so the case must match exactly: "zh-hant" does not
                    // match "zh-Hant".
                    if (c.Code == Code) return c;
                }
                return All[0];
            }
        }

        public static bool IsSupported(string code)
        {
            // Null and empty codes are rejected before the scan, so Resolve treats a missing saved
            // value as a request to detect from the OS.
            if (string.IsNullOrEmpty(code)) return false;
            foreach (LangDef c in All)
            {
                if (c.Code == code) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the OS UI culture, then the regional culture, onto a supported
        /// code. Anything unmapped falls back to English.
        /// </summary>
        public static string Detect()
        {
            // The UI culture is tried first. Example: UI culture "ko-KR" maps to nothing because
            // Korean is not in All, so the regional culture is tried next. If that is "de-DE", the
            // result is "de".
            string byUi = Map(CultureInfo.CurrentUICulture);
            if (byUi != null) return byUi;

            string byCulture = Map(CultureInfo.CurrentCulture);
            // Returns English only when neither culture maps to a supported code.
            return byCulture ?? Fallback;
        }

        /// <summary>
        /// Resolves a persisted selection: a supported code wins, anything
        /// else follows the OS.
        /// </summary>
        public static string Resolve(string saved)
        {
            // Example: a saved "fr" is kept, while a saved "xx" or null is replaced by whatever
            // Detect finds.
            return IsSupported(saved) ? saved : Detect();
        }

        /// <summary>Switch at runtime.</summary>
        public static void Set(string code)
        {
            // An unsupported code does not switch to English directly. It resolves through OS
            // detection, so the result can be any supported language.
            Code = Resolve(code);
        }

        /// <summary>
        /// Translate a Chinese source string. A key missing for the current
        /// locale falls back to English, then to the Chinese itself — so an
        /// incomplete catalog degrades rather than throwing.
        /// </summary>
        public static string T(string zh)
        {
            // Null and empty keys come back unchanged instead of being looked up.
            if (string.IsNullOrEmpty(zh)) return zh;
            // The keys are the Simplified Chinese text, so "zh" needs no table. Returning early
            // also skips the lock in Table.
            if (Code == "zh") return zh;

            string v;
            if (TryGet(Code, zh, out v)) return v;
            // The English lookup runs only when the active language is not English, so a key
            // missing from en is not searched twice before falling back to the Chinese.
            if (Code != Fallback && TryGet(Fallback, zh, out v)) return v;
            return zh;
        }

        /// <summary>Translate, then string.Format with invariant digits.</summary>
        public static string F(string zh, params object[] args)
        {
            // Formatting uses the invariant culture, so numbers in the arguments look the same in
            // every language. Example: F("版本 {0}", 1.5) under de gives the German template filled
            // with "1.5", not "1,5". Each translation must keep the same {n} placeholders as its
            // key, or string.Format throws.
            return string.Format(CultureInfo.InvariantCulture, T(zh), args);
        }

        private static bool TryGet(string code, string key, out string value)
        {
            string v;
            // An entry whose value is empty counts as missing, so T moves on to the next fallback
            // instead of showing a blank label.
            if (Table(code).TryGetValue(key, out v) && !string.IsNullOrEmpty(v))
            {
                value = v;
                return true;
            }
            // The out parameter must be assigned on every path. An empty string is returned here,
            // and callers rely only on the boolean.
            value = "";
            return false;
        }

        /// <summary>Read-only view of a locale's catalog.</summary>
        internal static IReadOnlyDictionary<string, string> TableFor(string code)
        {
            // Returns the cached dictionary itself, typed as read-only. It is not a copy.
            return Table(code);
        }

        /// <summary>
        /// Maps a culture onto a supported code: Traditional Chinese regions
        /// (Hant / TW / HK / MO) go to zh-Hant, other Chinese to zh, the rest
        /// collapse to the bare language.
        /// </summary>
        private static string Map(CultureInfo ci)
        {
            // Null and cultures with no name return null, so Detect moves on to its next source.
            // InvariantCulture has Name "" and is caught by the empty-name check below.
            if (ci == null) return null;

            // The name is lowercased before the suffix and substring checks, so "zh-TW" and
            // "zh-tw" are handled the same way.
            string name = (ci.Name ?? "").Trim().ToLowerInvariant();
            // An empty name, as with InvariantCulture, yields null so Detect moves on to its next
            // source.
            if (string.IsNullOrEmpty(name)) return null;

            if (name.StartsWith("zh", StringComparison.Ordinal))
            {
                // Examples: "zh-hant-hk" contains "hant" and "zh-tw" ends in "-tw", so both go to
                // zh-Hant. "zh-cn" and "zh-sg" go to zh.
                return (name.Contains("hant")
                    || name.EndsWith("-tw", StringComparison.Ordinal)
                    || name.EndsWith("-hk", StringComparison.Ordinal)
                    || name.EndsWith("-mo", StringComparison.Ordinal)) ? "zh-Hant" : "zh";
            }

            // Only the language part before the first hyphen is kept. Example: "pt-br" becomes
            // "pt", which is supported. "ko-kr" becomes "ko", which is not in All, so null is
            // returned.
            string bare = name.Split('-')[0];
            return IsSupported(bare) ? bare : null;
        }

        // ---- catalogs -------------------------------------------------------
        // One dictionary per language, built on first use then cached.

        private static readonly object TableGate = new object();
        /// <summary>
        /// Keyed by language code. An entry is added only inside the lock in Table and is then
        /// reused for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> TableCache =
            new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The lock covers both the lookup and the build. Concurrent first callers for one code
        /// therefore get the same dictionary, and the cache is never written by two threads at
        /// once.
        /// </summary>
        private static Dictionary<string, string> Table(string code)
        {
            lock (TableGate)
            {
                Dictionary<string, string> t;
                if (TableCache.TryGetValue(code, out t)) return t;

                // A code with no catalog still gets an empty dictionary stored here, so later
                // calls for it hit the cache and T falls back to English.
                t = Build(code);
                TableCache[code] = t;
                return t;
            }
        }

        /// <summary>
        /// There is no "zh" case because T never consults a table for it. Any code not listed here,
        /// including "zh", gets an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> Build(string code)
        {
            switch (code)
            {
                case Fallback: return En();
                case "zh-Hant": return ZhHant();
                case "es": return Es();
                case "de": return De();
                case "fr": return Fr();
                case "it": return It();
                case "pt": return Pt();
                case "ru": return Ru();
                case "ja": return Ja();
                case "ar": return Ar();
                default: return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// The English catalog is also the fallback for every other language.
        /// </summary>
        private static Dictionary<string, string> En()
        {
            // Keys must match the source strings passed to T exactly, including spaces, full-width
            // punctuation, tabs and \r\n, or the lookup misses. With indexer-style initializers, a
            // repeated key silently keeps its last value instead of throwing.
            return new Dictionary<string, string>
            {
                ["功能菜单"] = "Menu",
                ["本地离线运行 · 文件不上传"] = "Runs locally · No uploads",
                ["版本 {0}"] = "Version {0}",
                ["按Sheet表拆分"] = "Split by worksheet",
                ["按固定行数拆分"] = "Split by row count",
                ["按列值分组拆分"] = "Split into groups by column",
                ["关于"] = "About",
                ["设置"] = "Settings",
                ["语言"] = "Language",
                ["切换后立即生效，并会记住你的选择。"] = "Takes effect immediately, and your choice is remembered.",
                ["关闭"] = "Close",
                ["跟随系统 · {0}"] = "Follow system · {0}",

                ["选择文件"] = "Choose file",
                ["松开鼠标即可载入"] = "Release to load",
                ["拖拽 Excel 文件到此处"] = "Drag an Excel file here",
                ["支持 .xlsx / .xlsm / .xltx / .csv    也可以点击此处浏览文件"] =
                    "Supports .xlsx / .xlsm / .xltx / .csv    or click here to browse",
                ["更换文件"] = "Change file",
                ["等待任务开始…"] = "Waiting for the task to start…",

                ["— 请选择 —"] = "— Select —",
                ["出错了"] = "Something went wrong",
                ["确定"] = "OK",
                ["取消"] = "Cancel",
                ["知道了"] = "Got it",
                ["确认"] = "Confirm",

                ["拆分工作区"] = "Split workspace",
                ["拖入 Excel · 选择策略 · 一键导出"] = "Drop an Excel in · pick a strategy · export in one click",
                ["拆分参数"] = "Split options",
                ["每个文件的数据行数"] = "Data rows per file",
                ["行"] = "rows",
                ["每个分片重复标题行"] = "Repeat the header row in every part",
                ["分组列"] = "Grouping column",
                ["首行是标题行（不参与数据拆分）"] = "First row is the header (not split as data)",
                ["执行结果"] = "Results",
                ["数据预览"] = "Data preview",
                ["运行日志"] = "Log",
                ["输出文件"] = "Output files",
                ["打开目录"] = "Open folder",
                ["复制清单"] = "Copy list",
                ["输出目录"] = "Output folder",
                ["浏览"] = "Browse",
                ["准备就绪 · 请先载入一个 Excel 文件"] = "Ready · load an Excel file to begin",
                ["开始拆分"] = "Start splitting",

                ["目标工作表"] = "Target worksheet",
                ["工作表"] = "Worksheet",
                ["将Excel文件中的每一张Sheet表分别导出为一个独立的.xlsx 文件。\n例如：1个Excel文件，有5张Sheet表，则拆分后会生成5个.xlsx文件。"] =
                    "Exports every worksheet in the Excel file as its own .xlsx file.\nExample: one Excel file with 5 worksheets produces 5 .xlsx files.",
                ["将Excel文件中所选Sheet表按指定的行数从上到下切成若干个小文件，生成若干个.xlsx文件。\n例如：1个Excel文件，某个Sheet表中有10000行数据，按每1000行拆分，则拆分后生成10个.xlsx文件。"] =
                    "Cuts the selected worksheet of the Excel file from top to bottom into several smaller files by the given row count.\nExample: one worksheet with 10,000 data rows, split every 1,000 rows → 10 .xlsx files.",
                ["将Excel文件中所选Sheet表按照所选列的不同取值分组，同一取值的所有行拆分为一个.xlsx文件。\n例如：1个Excel文件，某个Sheet表按列A的值分组，则按列A的值分组后生成多个.xlsx文件。"] =
                    "Groups the selected worksheet by the distinct values of the chosen column; all rows with the same value go into one .xlsx file.\nExample: group a worksheet by the value of column A → one .xlsx file per distinct value.",

                ["选择要拆分的 Excel 文件"] = "Choose the Excel file to split",
                ["文件不存在"] = "File not found",
                ["找不到文件：\n{0}"] = "Cannot find file:\n{0}",
                ["格式不支持"] = "Unsupported format",
                ["请选择 .xlsx / .xlsm / .xltx / .csv 格式的文件。"] =
                    "Please choose a .xlsx / .xlsm / .xltx / .csv file.",
                ["正在解析文件…"] = "Reading the file…",
                ["载入失败"] = "Load failed",
                ["载入失败：{0}"] = "Load failed: {0}",
                ["无法读取文件"] = "Cannot read the file",
                ["{0}  ·  {1} 个工作表  ·  {2} 行  ·  修改于 {3}"] =
                    "{0}  ·  {1} worksheet(s)  ·  {2} rows  ·  modified {3}",
                ["已载入：{0}（{1} 个工作表）"] = "Loaded: {0} ({1} worksheet(s))",
                ["文件已就绪 · 点击「开始拆分」执行任务"] = "File ready · click \"Start splitting\" to run",
                ["文件载入成功"] = "File loaded",
                ["预览失败：{0}"] = "Preview failed: {0}",
                ["尚未载入文件\r\n把 Excel 文件拖到上方区域，即可在此预览前 {0} 行数据"] =
                    "No file loaded yet\r\nDrop an Excel file above to preview the first {0} rows here",
                ["还没有拆分结果\r\n完成一次拆分后，这里会列出全部输出文件"] =
                    "No results yet\r\nAfter a split finishes, every output file will be listed here",
                ["文件名"] = "File name",
                ["分组 / 来源"] = "Group / source",
                ["数据行"] = "Data rows",
                ["大小"] = "Size",
                ["{0}  ·  前 {1} 行预览  ·  {2} 行 × {3} 列{4}"] =
                    "{0}  ·  preview of first {1} rows  ·  {2} rows × {3} columns{4}",
                ["  ·  已截断显示"] = "  ·  truncated",
                ["共 {0} 个文件  ·  合计 {1}  ·  用时 {2}s"] = "{0} files  ·  {1} total  ·  {2}s",
                ["选择拆分结果的保存位置"] = "Choose where to save the split results",
                ["目录不可用"] = "Folder unavailable",
                ["输出目录尚不存在，请先选择或执行一次拆分。"] =
                    "The output folder does not exist yet — choose one, or run a split first.",
                ["无法打开目录"] = "Cannot open the folder",
                ["文件已被移动或删除：\n{0}"] = "The file has been moved or deleted:\n{0}",
                ["无法打开文件"] = "Cannot open the file",
                ["文件名\t分组\t数据行\t大小"] = "File name\tGroup\tData rows\tSize",
                ["文件清单已复制到剪贴板"] = "File list copied to the clipboard",
                ["复制失败"] = "Copy failed",
                ["尚未选择文件"] = "No file selected",
                ["请先载入一个 Excel 文件。"] = "Please load an Excel file first.",
                ["缺少输出目录"] = "Output folder missing",
                ["请先选择拆分结果的保存位置。"] = "Please choose where to save the split results first.",
                ["正在拆分…"] = "Splitting…",
                ["开始拆分 · 模式：{0}"] = "Starting split · mode: {0}",
                ["源文件：{0}"] = "Source file: {0}",
                ["任务已取消"] = "Task cancelled",
                ["任务已被用户取消"] = "The task was cancelled by the user",
                ["拆分失败"] = "Split failed",
                ["未知错误"] = "Unknown error",
                ["失败：{0}"] = "Failed: {0}",
                ["完成 · 生成 {0} 个文件 · {1} 行 · 用时 {2}s"] =
                    "Done · {0} files · {1} rows · {2}s",
                ["  ↳ {0}  ({1} 行 · {2})"] = "  ↳ {0}  ({1} rows · {2})",
                ["  ↳ … 其余 {0} 个文件已省略"] = "  ↳ … {0} more file(s) omitted",
                ["拆分完成，共生成 {0} 个文件"] = "Split finished — {0} file(s) created",
                ["正在取消…"] = "Cancelling…",

                ["ExcelSplitter · 轻量、快速、专注的本地表格拆分工具"] = "ExcelSplitter · a small, fast, focused local Excel splitter",
                ["软件说明"] = "About the app",
                ["ExcelSplitter 是一款专注本地处理的 Excel 批量拆分工具。"] = "ExcelSplitter is a batch Excel splitting tool built around local processing.",
                ["把重复繁琐的表格拆分工作交给程序：导入文件、选择拆分方式、指定输出目录，一键即可得到结果文件。全部运算都在本机完成，不上传表格内容，也无需注册账号。\n\n软件官网：https://selrorel.app"] =
                    "Let the app take over the repetitive, tedious spreadsheet splitting: import a file, pick a split mode, choose an output folder, and get the result files in one click. Everything runs on your own machine — no spreadsheets are uploaded and no account is required.\n\nOfficial site: https://www.product-site.example",
                ["技术信息"] = "Technical details",
                ["运行环境 Windows "] = "Platform Windows ",
                ["快捷键 Ctrl+O 选择文件        F5 开始拆分        Esc 取消任务"] =
                    "Shortcuts   Ctrl+O choose file        F5 start splitting        Esc cancel task",
                ["ExcelSplitter v{0} · 表格文件只在本机处理、不上传，保护你的数据安全。"] =
                    "ExcelSplitter v{0} · spreadsheet files are processed only on this machine and never uploaded, keeping your data safe.",
                ["轻量 · 快速 · 专注的 Excel 批量拆分工具"] = "A small, fast, focused batch Excel splitter",

                ["Excel 工作簿 (*.xlsx;*.xlsm;*.xltx)|*.xlsx;*.xlsm;*.xltx|CSV 文本 (*.csv)|*.csv|所有文件 (*.*)|*.*"] =
                    "Excel workbook (*.xlsx;*.xlsm;*.xltx)|*.xlsx;*.xlsm;*.xltx|CSV text (*.csv)|*.csv|All files (*.*)|*.*",

                ["第 {0} 列"] = "Column {0}",
                ["检测到旧版 .xls 格式。请先用 Excel/WPS 另存为 .xlsx 后再拆分。"] =
                    "Legacy .xls format detected. Please save it as .xlsx in Excel/WPS first, then split.",
                ["不支持的文件类型：{0}"] = "Unsupported file type: {0}",
                ["文件不存在或已被移动。"] = "The file does not exist or has been moved.",
                ["未命名"] = "Untitled",
                ["_拆分结果"] = "_split",

                ["正在读取源文件…"] = "Reading the source file…",
                ["源文件中没有可用的工作表。"] = "The source file has no usable worksheet.",
                ["导出工作表：{0}"] = "Exporting worksheet: {0}",
                ["跳过空工作表：{0}"] = "Skipping empty worksheet: {0}",
                ["工作表「{0}」没有数据。"] = "Worksheet \"{0}\" has no data.",
                ["没有可拆分的数据行。"] = "There are no data rows to split.",
                ["生成第 {0}/{1} 个分片（第 {2}-{3} 行）"] = "Creating part {0}/{1} (rows {2}-{3})",
                ["第{0}部分"] = "part{0}",
                ["数据"] = "Data",
                ["第 {0} 部分"] = "Part {0}",
                ["共识别 {0} 个分组"] = "Identified {0} group(s)",
                ["导出分组「{0}」（{1} 行）"] = "Exporting group \"{0}\" ({1} rows)",
                ["该列共有 {0} 个不同取值，超过安全上限 {1} 个文件。请更换列或提高上限。"] =
                    "This column has {0} distinct values, exceeding the safety limit of {1} files. Choose another column or raise the limit.",
                ["(空值)"] = "(blank)",

                ["全部完成"] = "All done",
                ["当前版本 {0} 已停止支持，请前往官网下载最新版本。"] =
                    "Version {0} is no longer supported. Please download the latest version from the official site.",
                ["下载地址："] = "Download: ",
                ["需要更新版本"] = "Update required",
                ["ExcelSplitter 输出"] = "ExcelSplitter Output",
            };
        }
    }
}
