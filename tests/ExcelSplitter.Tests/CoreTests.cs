/*
 * xUnit tests that call ExcelService and SplitEngine directly on small files created in fresh
 * directories from TestEnv.NewDir. They compare exact Chinese messages, so the constructor sets
 * the language to zh, and xUnit builds a new instance for each test. They cover the refusal of
 * .xls files, unsupported extensions and missing files, and the column split's file-count cap
 * firing before anything is written. They also cover an empty target sheet, CSV parsing of quoted
 * commas, line breaks and doubled quotes, generated column names, and file-name sanitizing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ClosedXML.Excel;
using ExcelSplitter.App;
using ExcelSplitter.Core;
using Xunit;

namespace ExcelSplitter.Tests
{
    public class CoreTests
    {
        public CoreTests() { Lang.Set("zh"); }

        [Theory]
        [InlineData("old.xls", true, "检测到旧版 .xls 格式。请先用 Excel/WPS 另存为 .xlsx 后再拆分。")]
        [InlineData("notes.txt", true, "不支持的文件类型：.txt")]
        [InlineData("gone.xlsx", false, "文件不存在或已被移动。")]
        public void Open_RefusesWithItsOwnMessage(string name, bool exists, string message)
        {
            // The .xls and .txt files exist with placeholder content, so their refusal cannot come
            // from a missing file; gone.xlsx is never created.
            string path = Path.Combine(TestEnv.NewDir("open"), name);
            if (exists) File.WriteAllText(path, "x");
            // ThrowsAny accepts any exception type; only the message text is compared.
            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => ExcelService.Open(path)).Message);
        }

        /// <summary>
        /// Every workbook gets a filled sheet named Data and an untouched sheet named Empty.
        /// </summary>
        private static string MakeXlsx(string dir, Action<IXLWorksheet> fill)
        {
            string path = Path.Combine(dir, "src.xlsx");
            using (var wb = new XLWorkbook())
            {
                fill(wb.AddWorksheet("Data"));
                wb.AddWorksheet("Empty");
                wb.SaveAs(path);
            }
            return path;
        }

        [Fact]
        public void ByColumn_OverMaxFiles_WritesNothing()
        {
            string dir = TestEnv.NewDir("max");
            string src = MakeXlsx(dir, ws =>
            {
                ws.Cell(1, 1).Value = "Key";
                // Rows 2–6 hold K2 to K6, five distinct values under the header Key, one more than
                // MaxFiles 4.
                for (int r = 2; r <= 6; r++) ws.Cell(r, 1).Value = "K" + r;
            });
            string outDir = Path.Combine(dir, "out");
            var o = new SplitOptions { Mode = SplitMode.ByColumn, SourcePath = src, OutputDir = outDir, CreateSubfolder = false, TargetSheet = "Data", MaxFiles = 4 };
            var ex = Assert.Throws<InvalidOperationException>(() => SplitEngine.Run(o, null, CancellationToken.None));
            Assert.Equal("该列共有 5 个不同取值，超过安全上限 4 个文件。请更换列或提高上限。", ex.Message);
            // The output folder holds no file, so the limit was checked before any write.
            Assert.Empty(Directory.GetFiles(outDir));
        }

        [Fact]
        public void ByRows_EmptyTargetSheet_Throws()
        {
            string dir = TestEnv.NewDir("empty");
            string src = MakeXlsx(dir, ws => ws.Cell(1, 1).Value = "x");
            // Targets the sheet with no cells, while Data still has one.
            var o = new SplitOptions { Mode = SplitMode.ByRows, SourcePath = src, OutputDir = dir, CreateSubfolder = false, TargetSheet = "Empty" };
            var ex = Assert.Throws<InvalidOperationException>(() => SplitEngine.Run(o, null, CancellationToken.None));
            Assert.Equal("工作表「Empty」没有数据。", ex.Message);
        }

        [Fact]
        public void Csv_QuotedCommasAndLineBreaks()
        {
            string path = Path.Combine(TestEnv.NewDir("csv"), "q.csv");
            // Written with a UTF-8 BOM; row 2 has a quoted comma and a bare LF inside quotes, and
            // row 3 has doubled quotes.
            File.WriteAllText(path, "名称,说明\r\n\"a,b\",\"第一行\n第二行\"\r\n\"say \"\"hi\"\"\",x\r\n", new UTF8Encoding(true));
            using (var wb = ExcelService.Open(path))
            {
                var ws = wb.Worksheets.Single();
                // Three rows despite four line breaks in the text, because the LF inside quotes
                // stays in the cell.
                Assert.Equal(3, ws.LastRowUsed().RowNumber());
                Assert.Equal(2, ws.LastColumnUsed().ColumnNumber());
                Assert.Equal("名称", ws.Cell(1, 1).GetString());
                Assert.Equal("a,b", ws.Cell(2, 1).GetString());
                Assert.Equal("第一行\n第二行", ws.Cell(2, 2).GetString());
                Assert.Equal("say \"hi\"", ws.Cell(3, 1).GetString());
            }
        }

        [Fact]
        public void GetColumns_WithoutHeader_NumbersColumns()
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("S");
                ws.Cell(1, 1).Value = "Name";
                ws.Cell(1, 3).Value = "City";
                // Without a header, every used column is numbered, including the empty column 2;
                // with a header, a blank header cell falls back to its number.
                Assert.Equal(new[] { "第 1 列", "第 2 列", "第 3 列" }, ExcelService.GetColumns(ws, false).Select(c => c.Name));
                Assert.Equal(new[] { "Name", "第 2 列", "City" }, ExcelService.GetColumns(ws, true).Select(c => c.Name));
            }
        }

        [Fact]
        public void SanitizeFileName_IllegalAndEmpty()
        {
            // Each of the characters < > : " / \ | ? becomes _, and the surrounding spaces are
            // trimmed.
            Assert.Equal("a_b_c_d_e_f_g_h_i", ExcelService.SanitizeFileName(" a<b>c:d\"e/f\\g|h?i ", 90));
            // Cut to a maximum of 2 characters, so x*yz gives x_.
            Assert.Equal("x_", ExcelService.SanitizeFileName("x*yz", 2));
            // Whitespace-only input gives the fallback name 未命名.
            Assert.Equal("未命名", ExcelService.SanitizeFileName("   ", 90));
        }
    }
}
