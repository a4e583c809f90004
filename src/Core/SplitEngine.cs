/*
 * Splits one Excel workbook into several .xlsx files in one of three ways: one file per non-empty
 * worksheet, fixed-size chunks of data rows from a chosen sheet, or one file per distinct
 * displayed value in a chosen key column. RunAsync moves the work onto a thread-pool task. Run
 * opens the source, resolves the output folder and file prefix, picks the mode's routine, and then
 * fills in the report's timing and row totals. Each routine names its files through UniqueName
 * with its own set of used names, saves a fresh workbook, and records it with AddResult. Progress
 * is reported from 2 to 100 percent, and IsStep marks a change of stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using ExcelSplitter.App;

namespace ExcelSplitter.Core
{
    /// <summary>用于向界面报告进度（0-100）。IsStep 表示阶段切换，需要归档保留。</summary>
    public sealed class ProgressInfo
    {
        /// <summary>
        /// Reports that set no Percent, such as the skip and group-count messages, carry 0.
        /// </summary>
        public int Percent { get; set; }
        public string Message { get; set; } = "";
        public bool IsStep { get; set; }
    }

    /// <summary>拆分引擎：按工作表 / 按行数 / 按列取值 三种模式。</summary>
    public static class SplitEngine
    {
        /// <summary>
        /// If ct is already cancelled, the task is cancelled without running Run; later
        /// cancellation is observed inside Run through ThrowIfCancellationRequested.
        /// </summary>
        public static Task<SplitReport> RunAsync(SplitOptions options, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            return Task.Run(() => Run(options, progress, ct), ct);
        }

        /// <summary>
        /// Throws when the source has no worksheets or when a mode routine rejects its input. Files
        /// saved before an exception or cancellation stay on disk.
        /// </summary>
        public static SplitReport Run(SplitOptions o, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            var report = new SplitReport();
            var baseName = Path.GetFileNameWithoutExtension(o.SourcePath);
            // With CreateSubfolder, the folder name is the sanitized base name (limit 90) plus a
            // localized suffix. CreateDirectory leaves an existing folder as it is.
            string outDir = o.CreateSubfolder
                ? Path.Combine(o.OutputDir, ExcelService.SanitizeFileName(baseName, 90) + Lang.T("_拆分结果"))
                : o.OutputDir;
            Directory.CreateDirectory(outDir);
            report.OutputDir = outDir;
            // A blank prefix falls back to the base name plus an underscore, so "sales.xlsx" gives
            // "sales_". A custom prefix is used as given, with no underscore added.
            string prefix = string.IsNullOrWhiteSpace(o.FileNamePrefix) ? baseName + "_" : o.FileNamePrefix;

            progress?.Report(new ProgressInfo { Percent = 2, Message = Lang.T("正在读取源文件…"), IsStep = true });
            using (var wb = ExcelService.Open(o.SourcePath))
            {
                var sheets = wb.Worksheets.ToList();
                if (sheets.Count == 0)
                    throw new InvalidOperationException(Lang.T("源文件中没有可用的工作表。"));

                // A mode outside these three cases writes nothing and returns an empty report.
                switch (o.Mode)
                {
                    case SplitMode.BySheet:
                        SplitBySheet(sheets, outDir, prefix, o, report, progress, ct);
                        break;
                    case SplitMode.ByRows:
                        SplitByRows(PickSheet(sheets, o.TargetSheet), outDir, prefix, o, report, progress, ct);
                        break;
                    case SplitMode.ByColumn:
                        SplitByColumn(PickSheet(sheets, o.TargetSheet), outDir, prefix, o, report, progress, ct);
                        break;
                }

                sw.Stop();
                report.Elapsed = sw.Elapsed;
                // TotalRows adds up each file's DataRows. In BySheet mode that value is the
                // sheet's last used row minus an optional header, so blank rows inside the range
                // are counted too.
                report.TotalRows = report.Files.Sum(f => f.DataRows);
                progress?.Report(new ProgressInfo { Percent = 100, Message = Lang.T("全部完成"), IsStep = true });
                return report;
            }
        }

        /// <summary>
        /// Falls back to the first visible sheet, and then to the first sheet, when the name is
        /// blank or has no exact, case-sensitive match. Run has already ensured the list is
        /// non-empty.
        /// </summary>
        private static IXLWorksheet PickSheet(List<IXLWorksheet> sheets, string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                var s = sheets.FirstOrDefault(x => x.Name == name);
                if (s != null) return s;
            }
            return sheets.FirstOrDefault(x => x.Visibility == XLWorksheetVisibility.Visible) ?? sheets[0];
        }

        // ------------------------------------------------------------------
        // 模式 1：每个工作表一个文件
        // ------------------------------------------------------------------
        private static void SplitBySheet(List<IXLWorksheet> sheets, string outDir, string prefix,
            SplitOptions o, SplitReport report, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            // Compared case-insensitively, so two sheets whose names differ only in case cannot
            // claim the same file name.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int done = 0;

            foreach (var ws in sheets)
            {
                ct.ThrowIfCancellationRequested();
                // Percent runs from 5 up to below 90. With 4 sheets, done = 0..3 gives 5, 26, 47
                // and 68.
                progress?.Report(new ProgressInfo
                {
                    Percent = 5 + (int)(85.0 * done / sheets.Count),
                    Message = Lang.F("导出工作表：{0}", ws.Name)
                });

                int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
                int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
                // A sheet is skipped only when it has neither a used row nor a used column. It
                // still increments done, so progress keeps moving.
                if (lastRow == 0 && lastCol == 0)
                {
                    progress?.Report(new ProgressInfo { Message = Lang.F("跳过空工作表：{0}", ws.Name), IsStep = true });
                    done++;
                    continue;
                }

                // For example, prefix "sales_" and sheet "Q1" give "sales_Q1", or "sales_Q1_2" if
                // that name is already taken.
                string fileName = UniqueName(outDir, used, ExcelService.SanitizeFileName(prefix + ws.Name, 90));
                string path = Path.Combine(outDir, fileName + ".xlsx");

                using (var nb = new XLWorkbook())
                {
                    // CopyTo brings the whole sheet across. If it throws, cells are copied one by
                    // one with their styles. Pruning then deletes any empty sheet other than the
                    // copied one.
                    if (o.KeepFormatting)
                    {
                        try { ws.CopyTo(nb, ws.Name); }
                        catch { CopyByValue(ws, nb.AddWorksheet(ws.Name), o.KeepFormatting); }
                        PruneDefaultSheets(nb, ws.Name);
                    }
                    else
                    {
                        var dst = nb.AddWorksheet(ws.Name);
                        CopyByValue(ws, dst, false);
                    }
                    foreach (var sheet in nb.Worksheets.ToList())
                        if (sheet.Visibility != XLWorksheetVisibility.Visible)
                            sheet.Visibility = XLWorksheetVisibility.Visible; // 保证输出文件可见，方便用户打开
                    nb.SaveAs(path);
                }

                // Recorded rows are lastRow minus one when the first row is a header, floored at
                // 0.
                AddResult(report, path, fileName + ".xlsx", Math.Max(0, lastRow - (o.FirstRowIsHeader ? 1 : 0)), ws.Name);
                done++;
            }
        }

        // ------------------------------------------------------------------
        // 模式 2：按行数分片
        // ------------------------------------------------------------------
        private static void SplitByRows(IXLWorksheet ws, string outDir, string prefix,
            SplitOptions o, SplitReport report, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
            int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            // Either count being zero stops here, whereas BySheet skips a sheet only when both are
            // zero.
            if (lastRow == 0 || lastCol == 0)
                throw new InvalidOperationException(Lang.F("工作表「{0}」没有数据。", ws.Name));

            bool header = o.FirstRowIsHeader;
            int firstData = header ? 2 : 1;
            // With a header and lastRow 1, firstData is 2 and totalData is 0, so the next check
            // throws.
            int totalData = lastRow - firstData + 1;
            if (totalData <= 0)
                throw new InvalidOperationException(Lang.T("没有可拆分的数据行。"));

            // A RowsPerFile below 1 is treated as 1. With 2500 data rows and 1000 rows per file,
            // chunks = ceil(2.5) = 3.
            int per = Math.Max(1, o.RowsPerFile);
            int chunks = (int)Math.Ceiling(totalData / (double)per);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int c = 0; c < chunks; c++)
            {
                ct.ThrowIfCancellationRequested();
                // With a header, per = 1000 and c = 2: srcFrom = 2 + 2000 = 2002, and srcTo =
                // min(lastRow, 3001). If lastRow is 2501, this chunk holds 500 rows.
                int srcFrom = firstData + c * per;
                int srcTo = Math.Min(lastRow, srcFrom + per - 1);
                progress?.Report(new ProgressInfo
                {
                    Percent = 5 + (int)(90.0 * c / chunks),
                    Message = Lang.F("生成第 {0}/{1} 个分片（第 {2}-{3} 行）", c + 1, chunks, srcFrom, srcTo)
                });

                // The part number is zero-padded to three digits, as in "001", so names sort in
                // order up to 999 parts. Trailing underscores of the combined name are trimmed
                // before sanitizing.
                string baseName = ExcelService.SanitizeFileName((prefix + Lang.F("第{0}部分", (c + 1).ToString("D3", CultureInfo.InvariantCulture))).TrimEnd('_'), 90);
                string fileName = UniqueName(outDir, used, baseName);
                string path = Path.Combine(outDir, fileName + ".xlsx");

                using (var nb = new XLWorkbook())
                {
                    // A new workbook's first sheet is reused if one exists, otherwise one is
                    // added. Either way it ends up with the localized data name.
                    var dst = nb.Worksheets.FirstOrDefault() ?? nb.AddWorksheet(Lang.T("数据"));
                    dst.Name = Lang.T("数据");
                    int r = 1;
                    // Without RepeatHeader only the first part carries the header.
                    if (header && (o.RepeatHeader || c == 0))
                    {
                        CopyRow(ws, dst, 1, r, lastCol, o.KeepFormatting, forceHeaderStyle: true);
                        r++;
                    }
                    for (int sr = srcFrom; sr <= srcTo; sr++, r++)
                    {
                        // Checked every 500 rows. A cancelled chunk is never saved, because the
                        // exception leaves the using block before SaveAs.
                        if ((sr - srcFrom) % 500 == 0) ct.ThrowIfCancellationRequested();
                        CopyRow(ws, dst, sr, r, lastCol, o.KeepFormatting, forceHeaderStyle: false);
                    }
                    // Widths are copied only when KeepFormatting is set.
                    CopyColumnWidths(ws, dst, lastCol, o.KeepFormatting);
                    nb.SaveAs(path);
                }

                // The count excludes the header row and covers only source rows srcFrom..srcTo.
                AddResult(report, path, fileName + ".xlsx", srcTo - srcFrom + 1, Lang.F("第 {0} 部分", c + 1));
            }
        }

        // ------------------------------------------------------------------
        // 模式 3：按指定列取值分组
        // ------------------------------------------------------------------
        private static void SplitByColumn(IXLWorksheet ws, string outDir, string prefix,
            SplitOptions o, SplitReport report, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
            int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            if (lastRow == 0 || lastCol == 0)
                throw new InvalidOperationException(Lang.F("工作表「{0}」没有数据。", ws.Name));

            // KeyColumnIndex is treated as zero-based. Adding 1 gives Excel's 1-based column
            // number, which Num.Clamp then bounds to 1..lastCol.
            int keyCol = Num.Clamp(o.KeyColumnIndex + 1, 1, lastCol);
            bool header = o.FirstRowIsHeader;
            int firstData = header ? 2 : 1;
            // Only a header with no rows below it reaches this throw, since lastRow is at least 1
            // here.
            if (Math.Max(0, lastRow - firstData + 1) <= 0)
                throw new InvalidOperationException(Lang.T("没有可拆分的数据行。"));

            // 1. 按取值分组（保持首次出现顺序）
            var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            // order keeps keys in first-appearance order. The ordinal comparer makes "A" and "a"
            // separate groups; their file names then collide and UniqueName adds a suffix.
            var order = new List<string>();
            for (int r = firstData; r <= lastRow; r++)
            {
                if ((r - firstData) % 500 == 0) ct.ThrowIfCancellationRequested();
                // Grouping uses the displayed text, trimmed, so equal values shown with different
                // formats form different groups. All blank cells gather under the localized
                // empty-value key.
                string raw = ws.Cell(r, keyCol).GetFormattedString().Trim();
                string key = string.IsNullOrWhiteSpace(raw) ? Lang.T("(空值)") : raw;
                if (!groups.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    groups[key] = list;
                    order.Add(key);
                }
                list.Add(r);
            }

            // A MaxFiles of zero or less disables the limit. The check runs before any file is
            // written.
            if (o.MaxFiles > 0 && order.Count > o.MaxFiles)
                throw new InvalidOperationException(
                    Lang.F("该列共有 {0} 个不同取值，超过安全上限 {1} 个文件。请更换列或提高上限。", order.Count, o.MaxFiles));

            progress?.Report(new ProgressInfo { Message = Lang.F("共识别 {0} 个分组", order.Count), IsStep = true });

            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int gi = 0; gi < order.Count; gi++)
            {
                ct.ThrowIfCancellationRequested();
                string key = order[gi];
                var rows = groups[key];
                progress?.Report(new ProgressInfo
                {
                    Percent = 5 + (int)(90.0 * gi / order.Count),
                    Message = Lang.F("导出分组「{0}」（{1} 行）", ExcelService.Truncate(key, 22), rows.Count)
                });

                string baseName = ExcelService.SanitizeFileName(prefix + key, 90);
                string fileName = UniqueName(outDir, used, baseName);
                string path = Path.Combine(outDir, fileName + ".xlsx");

                using (var nb = new XLWorkbook())
                {
                    var dst = nb.Worksheets.FirstOrDefault() ?? nb.AddWorksheet(Lang.T("数据"));
                    // The sheet name is the key, sanitized and then cut to 28 characters by
                    // ExcelService.Truncate, which keeps it under Excel's 31-character sheet-name
                    // limit.
                    dst.Name = ExcelService.Truncate(ExcelService.SanitizeFileName(key, 90), 28);
                    int r = 1;
                    if (header)
                    {
                        // When header is true, firstData - 1 is always row 1.
                        CopyRow(ws, dst, firstData - 1, r, lastCol, o.KeepFormatting, forceHeaderStyle: true);
                        r++;
                    }
                    // Rows are packed consecutively in source order, so the other groups' rows
                    // leave no gaps.
                    foreach (var sr in rows)
                    {
                        CopyRow(ws, dst, sr, r, lastCol, o.KeepFormatting, forceHeaderStyle: false);
                        r++;
                    }
                    CopyColumnWidths(ws, dst, lastCol, o.KeepFormatting);
                    nb.SaveAs(path);
                }

                // The group label is the key itself, including the localized empty-value key.
                AddResult(report, path, fileName + ".xlsx", rows.Count, key);
            }
        }

        // ------------------------------------------------------------------
        // 复制辅助
        // ------------------------------------------------------------------
        /// <summary>复制一行：先写值，再复制样式。</summary>
        private static void CopyRow(IXLWorksheet src, IXLWorksheet dst, int srcRow, int dstRow, int cols, bool withStyle, bool forceHeaderStyle)
        {
            // Values are written for columns 1..cols. A failing style assignment is swallowed so
            // the value is still kept.
            for (int c = 1; c <= cols; c++)
            {
                var sc = src.Cell(srcRow, c);
                var dc = dst.Cell(dstRow, c);
                dc.Value = sc.Value;
                if (withStyle)
                {
                    try { dc.Style = sc.Style; } catch { }
                }
            }
            // Header cells are always made bold. The light fill is added only when source styles
            // were not copied, so copied fills are left intact.
            if (forceHeaderStyle)
            {
                for (int c = 1; c <= cols; c++)
                {
                    var dc = dst.Cell(dstRow, c);
                    dc.Style.Font.Bold = true;
                    if (!withStyle)
                    {
                        dc.Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF0FE");
                    }
                }
            }
        }

        /// <summary>使用 CopyTo 失败时的降级方案：按单元格值逐格复制。</summary>
        private static void CopyByValue(IXLWorksheet src, IXLWorksheet dst, bool withStyle)
        {
            // Copies the rectangle from A1 to the last used row and column. An empty sheet copies
            // nothing.
            int lastRow = src.LastRowUsed()?.RowNumber() ?? 0;
            int lastCol = src.LastColumnUsed()?.ColumnNumber() ?? 0;
            for (int r = 1; r <= lastRow; r++)
                for (int c = 1; c <= lastCol; c++)
                {
                    var dc = dst.Cell(r, c);
                    dc.Value = src.Cell(r, c).Value;
                    if (withStyle)
                    {
                        try { dc.Style = src.Cell(r, c).Style; } catch { }
                    }
                }
            // Widths follow the same withStyle switch as the cell styles.
            CopyColumnWidths(src, dst, lastCol, withStyle);
        }

        private static void CopyColumnWidths(IXLWorksheet src, IXLWorksheet dst, int cols, bool enabled)
        {
            // Each column's copy is wrapped separately, so one failing column does not stop the
            // rest.
            if (!enabled) return;
            for (int c = 1; c <= cols; c++)
            {
                try { dst.Column(c).Width = src.Column(c).Width; } catch { }
            }
        }

        /// <summary>删除除保留表以外的空工作表。</summary>
        private static void PruneDefaultSheets(XLWorkbook wb, string keep)
        {
            // A single sheet is always the one being kept, so there is nothing to prune.
            if (wb.Worksheets.Count <= 1) return;
            foreach (var ws in wb.Worksheets.ToList())
            {
                // The kept name is matched case-insensitively. Other sheets that hold any content
                // are left in place.
                if (string.Equals(ws.Name, keep, StringComparison.OrdinalIgnoreCase)) continue;
                int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
                int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
                if (lastRow == 0 && lastCol == 0)
                    ws.Delete();
            }
        }

        /// <summary>
        /// Checks both names already handed out in this run and files already on disk. Suffixes
        /// start at 2: "a", then "a_2", then "a_3". The chosen name is added to used before its
        /// file exists, so a later call in the same run cannot pick it.
        /// </summary>
        private static string UniqueName(string dir, HashSet<string> used, string baseName)
        {
            string name = baseName;
            int n = 2;
            while (used.Contains(name) || File.Exists(Path.Combine(dir, name + ".xlsx")))
            {
                name = $"{baseName}_{n}";
                n++;
            }
            used.Add(name);
            return name;
        }

        private static void AddResult(SplitReport report, string path, string fileName, int dataRows, string group)
        {
            long size = 0;
            // SizeBytes stays 0 when the file length cannot be read.
            try { size = new FileInfo(path).Length; } catch { }
            report.Files.Add(new SplitFileResult { FileName = fileName, FullPath = path, DataRows = dataRows, SizeBytes = size, Group = group });
        }
    }
}
