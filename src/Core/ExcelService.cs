/*
 * Opens source files, choosing the reader by extension: xlsx-family files go to ClosedXML, and CSV
 * files are parsed here into a one-sheet workbook whose values are all text. It also lists sheets
 * and columns and builds a bounded preview. GetColumns and LoadPreview share ColumnName, so both
 * fall back to the same numbered label for a blank header. The remaining helpers clean file names,
 * shorten text and format byte counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using ExcelSplitter.App;

namespace ExcelSplitter.Core
{
    /// <summary>读取源文件（xlsx / csv）、列出工作表与列、生成预览，以及文件名等小工具。</summary>
    public static class ExcelService
    {
        // Windows forbids these in file names (Path.GetInvalidFileNameChars is shorter on Mono).
        private static readonly char[] BadNameChars = "<>:\"/\\|?*".ToCharArray();

        public static string FileFilter => Lang.T("Excel 工作簿 (*.xlsx;*.xlsm;*.xltx)|*.xlsx;*.xlsm;*.xltx|CSV 文本 (*.csv)|*.csv|所有文件 (*.*)|*.*");

        /// <summary>打开源文件；调用方负责 Dispose。</summary>
        public static XLWorkbook Open(string path)
        {
            // A blank path or a missing file fails here, before the extension is examined.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException(Lang.T("文件不存在或已被移动。"), path);
            string ext = Path.GetExtension(path);
            // The extension is lower-cased first, so ".XLSX" is accepted as well.
            switch (ext.ToLowerInvariant())
            {
                case ".xlsx":
                case ".xlsm":
                case ".xltx":
                    return new XLWorkbook(path);
                case ".csv":
                    return ReadCsv(path);
                case ".xls":
                    throw new NotSupportedException(Lang.T("检测到旧版 .xls 格式。请先用 Excel/WPS 另存为 .xlsx 后再拆分。"));
                default:
                    throw new NotSupportedException(Lang.F("不支持的文件类型：{0}", ext));
            }
        }

        /// <summary>CSV 读入单表工作簿：支持引号、"" 转义、引号内的逗号与换行；值一律按文本保存。</summary>
        private static XLWorkbook ReadCsv(string path)
        {
            // ReadAllText drops a UTF-8 BOM when there is one.
            string text = File.ReadAllText(path, Encoding.UTF8);
            var wb = new XLWorkbook();
            var ws = wb.AddWorksheet(Lang.T("数据"));
            var field = new StringBuilder();
            int row = 1, col = 1;
            bool quoted = false;
            // A single pass over the text: inside quotes, commas and line breaks are kept as text,
            // and outside quotes they end a field or a row. A quote in the middle of an unquoted
            // field just switches to quoted mode, and the characters keep going into the same
            // field.
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote adds one quote and skips the second one. For
                    // example, "a""b",c yields a"b and then c.
                    if (ch != '"') field.Append(ch);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') Put(ws, row, col++, field);
                else if (ch == '\r' || ch == '\n')
                {
                    // CR followed by LF counts as a single line break, so Windows line endings do
                    // not produce blank rows.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    Put(ws, row++, col, field);
                    col = 1;
                }
                else field.Append(ch);
            }
            // The last line may lack a line break; a trailing break adds no empty row.
            if (field.Length > 0 || col > 1) Put(ws, row, col, field);
            return wb;
        }

        private static void Put(IXLWorksheet ws, int row, int col, StringBuilder field)
        {
            // An empty field writes nothing, leaving the cell blank instead of holding an empty
            // string; the buffer is cleared in both cases.
            if (field.Length > 0) ws.Cell(row, col).Value = field.ToString();
            field.Clear();
        }

        public static List<SheetInfo> GetSheets(XLWorkbook wb)
        {
            // Hidden is true for any visibility other than Visible. RowCount is 0 when the sheet
            // has no used row.
            return wb.Worksheets.Select(ws => new SheetInfo
            {
                Name = ws.Name,
                Hidden = ws.Visibility != XLWorksheetVisibility.Visible,
                RowCount = ws.LastRowUsed()?.RowNumber() ?? 0,
            }).ToList();
        }

        /// <summary>已用列的名称；列序号即 KeyColumnIndex。</summary>
        public static List<ColumnInfo> GetColumns(IXLWorksheet ws, bool firstRowIsHeader)
        {
            int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            // Every column from 1 to the last used one is listed, blank columns included, so list
            // index = column number − 1; an empty sheet gives an empty list.
            return Enumerable.Range(1, lastCol)
                .Select(c => new ColumnInfo { Name = ColumnName(ws, c, firstRowIsHeader) })
                .ToList();
        }

        private static string ColumnName(IXLWorksheet ws, int col, bool header)
        {
            // The header text is trimmed, so a header made only of spaces also gets the numbered
            // label, which uses the 1-based column number.
            string text = header ? ws.Cell(1, col).GetFormattedString().Trim() : "";
            return text.Length > 0 ? text : Lang.F("第 {0} 列", col);
        }

        /// <summary>Row 1 gives the headers; maxRows counts that header row, so at most maxRows - 1 data rows.</summary>
        public static PreviewTable LoadPreview(IXLWorksheet ws, int maxRows, int maxCols)
        {
            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
            int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            var t = new PreviewTable
            {
                TotalRows = lastRow,
                TotalColumns = lastCol,
                Truncated = lastRow > maxRows || lastCol > maxCols,
            };
            // A sheet with no used rows or columns returns with empty Headers and Rows.
            if (lastRow == 0 || lastCol == 0) return t;
            int cols = Math.Min(lastCol, maxCols);
            t.Headers = Enumerable.Range(1, cols).Select(c => ColumnName(ws, c, true)).ToArray();
            // Data starts at row 2 and stops at maxRows. For example, with lastRow 500 and maxRows
            // 101, rows 2 to 101 are read (100 data rows), and Truncated is true.
            for (int r = 2; r <= Math.Min(lastRow, maxRows); r++)
                t.Rows.Add(Enumerable.Range(1, cols).Select(c => ws.Cell(r, c).GetFormattedString()).ToArray());
            return t;
        }

        /// <summary>非法字符换成 "_"，去首尾空白，截到 maxLength；结果为空时用「未命名」。</summary>
        public static string SanitizeFileName(string name, int maxLength)
        {
            var sb = new StringBuilder();
            foreach (char ch in name ?? "")
                sb.Append(ch < 32 || Array.IndexOf(BadNameChars, ch) >= 0 ? '_' : ch);
            string s = sb.ToString().Trim();
            // The cut text is trimmed again, so the result can be shorter than maxLength.
            if (s.Length > maxLength) s = s.Substring(0, maxLength).Trim();
            return s.Length == 0 ? Lang.T("未命名") : s;
        }

        /// <summary>Longer text is cut to maxLength characters, the last one being "…".</summary>
        public static string Truncate(string text, int maxLength)
        {
            if (text == null) return "";
            // The ellipsis takes the last position. For example, "abcdef" with maxLength 4 gives
            // "abc…"; for maxLength 1 or less the result is just "…".
            return text.Length <= maxLength ? text : text.Substring(0, Math.Max(0, maxLength - 1)) + "…";
        }

        public static string HumanSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            // Divides by 1024 until the value drops below 1024 or TB is reached. For example, 1536
            // gives "1.5 KB", while 500 stays in bytes and prints the integer as "500 B".
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return u == 0 ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
                          : v.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[u];
        }
    }
}
