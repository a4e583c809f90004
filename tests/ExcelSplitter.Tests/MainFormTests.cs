/*
 * UI tests that drive a real MainForm and its WorkspacePage as a user would: loading a generated
 * workbook, switching nav pages, editing fields, splitting, cancelling and changing the language.
 * Control access goes through TestEnv.Ui, and background results are awaited with TestEnv.Pump and
 * a predicate on Page.DebugState. A WinForms timer closes every form whose type is nested in
 * UiDialog every 40 ms and records its title, so message dialogs never block and tests can assert
 * which dialog appeared. Controls are found by walking the tree with All<T>, so tests depend on
 * the order of controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using ExcelSplitter.App;
using ExcelSplitter.Controls;
using ExcelSplitter.Forms;
using ExcelSplitter.Forms.Pages;
using Xunit;

namespace ExcelSplitter.Tests
{
    /// <summary>The jobs through the main window as the program creates it.</summary>
    public class MainFormTests : IDisposable
    {
        private readonly MainForm _form;
        private readonly string _dir = TestEnv.NewDir("jobs");
        /// <summary>Closes every UiDialog as soon as it opens and keeps its title.</summary>
        private readonly Timer _closer;
        private readonly List<string> _dialogs = new List<string>();

        public MainFormTests()
        {
            // zh because exact Chinese texts are checked; follow-system language, and no opening
            // of the output folder after a split.
            Lang.Set("zh");
            AppSettings.Current.LangCode = "";
            AppSettings.Current.OpenOutputAfterFinish = false;
            _form = TestEnv.Ui(() => { var f = new MainForm(); f.Show(); return f; });
            _closer = TestEnv.Ui(() =>
            {
                var t = new Timer { Interval = 40 };
                t.Tick += delegate
                {
                    // ToList copies the matches before any of them close, since closing changes
                    // Application.OpenForms.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().DeclaringType == typeof(UiDialog)).ToList())
                    {
                        _dialogs.Add(f.Text);
                        f.Close();
                    }
                };
                t.Start();
                return t;
            });
        }

        /// <summary>
        /// Disposal runs on the UI thread, and the language goes back to zh because a test may have
        /// switched it.
        /// </summary>
        public void Dispose() => TestEnv.Ui(() => { _closer.Dispose(); _form.Dispose(); Lang.Set("zh"); });

        private WorkspacePage Page => _form.Workspace;

        /// <summary>
        /// Depth-first in Controls order, with each parent before its children, so First and
        /// ElementAt pick by that order.
        /// </summary>
        private static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (var inner in All<T>(c)) yield return inner;
            }
        }

        /// <summary>
        /// Read on the UI thread, where the timer adds to the list.
        /// </summary>
        private bool Dialog(string title) => TestEnv.Ui(() => _dialogs.Contains(title));

        /// <summary>A workbook with a 30-row sheet "订单" (城市 in column 2, three cities) and an empty sheet.</summary>
        private string MakeBook()
        {
            string path = Path.Combine(_dir, "订单.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("订单");
                ws.Cell(1, 1).Value = "编号";
                ws.Cell(1, 2).Value = "城市";
                for (int r = 1; r <= 30; r++)
                {
                    ws.Cell(r + 1, 1).Value = "N" + r;
                    // r % 3 cycles 上海, 广州, 北京 starting at r = 1, giving three cities with 10 rows
                    // each.
                    ws.Cell(r + 1, 2).Value = new[] { "北京", "上海", "广州" }[r % 3];
                }
                wb.AddWorksheet("空表");
                wb.SaveAs(path);
            }
            return path;
        }

        private void Load(string path)
        {
            TestEnv.Ui(() => Page.LoadFile(path));
            // Loading completes asynchronously; Pump waits for the ready text, and the message on
            // failure is the current state.
            Assert.True(TestEnv.Pump(() => Page.DebugState().Contains("文件已就绪")), Page.DebugState());
        }

        private string Split()
        {
            TestEnv.Ui(() => { Page.SetOutputDir(Path.Combine(_dir, "out")); Page.StartSplit(); });
            // Waits until the run has stopped and reports completion; the returned state includes
            // files=<count>.
            Assert.True(TestEnv.Pump(() => !Page.IsRunning && Page.DebugState().Contains("完成")), Page.DebugState());
            return TestEnv.Ui(() => Page.DebugState());
        }

        /// <summary>
        /// The preview meta label is the only TLabel containing " 行 × "; the result is an empty
        /// string when none shows it.
        /// </summary>
        private string Meta() => TestEnv.Ui(() => All<TLabel>(Page).Select(l => l.Text).FirstOrDefault(t => t.Contains(" 行 × ")) ?? "");

        [Fact]
        public void LoadingFillsSheetsPreviewAndRecentList()
        {
            string path = MakeBook();
            Load(path);
            TestEnv.Ui(() =>
            {
                var sheetPick = All<SelectBox>(Page).First();
                // Both sheets are listed and 订单 is selected first.
                Assert.Equal(2, sheetPick.Items.Count);
                Assert.Equal("订单", sheetPick.SelectedItem);
                // The preview grid shows 20 rows while the sheet has 31 (header plus 30), hence
                // the truncated note.
                Assert.Equal(20, All<DataGridView>(Page).Single().Rows.Count);
            });
            Assert.Contains("31 行 × 2 列  ·  已截断显示", Meta());
            Assert.Equal(path, AppSettings.Current.RecentFiles[0]);
            Assert.Equal(_dir, AppSettings.Current.LastSourceDir);
        }

        [Fact]
        public void PreviewFollowsHeaderToggleAndSheet()
        {
            Load(MakeBook());
            TestEnv.Ui(() =>
            {
                _form.Navigate(2);
                var picks = All<SelectBox>(Page).ToList();
                // In column mode the second select box lists header names; turning off the visible
                // header toggle switches them to numbered names.
                Assert.Equal(new[] { "编号", "城市" }, picks[1].Items);
                All<ToggleSwitch>(Page).Single(t => t.Visible).Checked = false;
                Assert.Equal(new[] { "第 1 列", "第 2 列" }, picks[1].Items);
                picks[0].SelectedIndex = 1;
                Assert.Equal("空表", picks[0].SelectedItem);
            });
            // The empty sheet shows no meta line.
            Assert.Equal("", Meta());
        }

        [Fact]
        public void SplitsInEachMode()
        {
            Load(MakeBook());
            // Sheet mode: 订单 produces a file and 空表 produces none, so there is one file.
            Assert.Contains("files=1", Split());          // 空表不出文件

            TestEnv.Ui(() =>
            {
                _form.Navigate(1);
                // Row mode with 10 rows per file: 30 data rows make 3 files.
                All<FieldBox>(Page).First().Text = "10";
                All<ToggleSwitch>(Page).First().Checked = false;   // 不重复标题行：只有第一个文件带表头
            });
            Assert.Contains("files=3", Split());
            string parts = Path.Combine(_dir, "out", "订单_拆分结果", "订单_第{0}部分.xlsx");
            using (var first = new XLWorkbook(string.Format(parts, "001")))
                Assert.Equal(new[] { "编号", "N1" }, new[] { 1, 2 }.Select(r => first.Worksheet(1).Cell(r, 1).GetString()));
            using (var second = new XLWorkbook(string.Format(parts, "002")))
                Assert.Equal("N11", second.Worksheet(1).Cell(1, 1).GetString());
            TestEnv.Ui(() => All<FieldBox>(Page).First().Text = "0");
            // A row count of 0 is reset to 1000, which fits all 30 rows in a single file.
            Assert.Contains("files=1", Split());           // 不合法的行数回到 1000
            Assert.Equal("1000", TestEnv.Ui(() => All<FieldBox>(Page).First().Text));

            TestEnv.Ui(() =>
            {
                _form.Navigate(2);
                // Groups by column 2, 城市.
                All<SelectBox>(Page).ElementAt(1).SelectedIndex = 1;
            });
            Assert.Contains("files=3", Split());          // 北京 / 上海 / 广州
            Assert.All(new[] { "北京", "上海", "广州" }, city => Assert.True(File.Exists(Path.Combine(_dir, "out", "订单_拆分结果", "订单_" + city + ".xlsx"))));
        }

        [Fact]
        public void CancelLeavesPageReady()
        {
            Load(MakeBook());
            // Cancelled within the same UI call that started it, so the cancel reaches a run that
            // has just begun.
            TestEnv.Ui(() => { Page.SetOutputDir(Path.Combine(_dir, "out")); Page.StartSplit(); Page.CancelSplit(); });
            Assert.True(TestEnv.Pump(() => Page.DebugState().Contains("任务已取消")), Page.DebugState());
            Assert.False(Page.IsRunning);
            // A later split after the cancel still runs normally.
            Assert.Contains("files=1", Split());
        }

        [Fact]
        public void CopyListPutsTabSeparatedListOnClipboard()
        {
            Load(MakeBook());
            Split();
            string text = TestEnv.Ui(() =>
            {
                All<FlatButton>(Page).Single(b => b.Text == "复制清单").PerformClick();
                return Clipboard.GetText();
            });
            Assert.StartsWith("文件名\t分组\t数据行\t大小", text);
            // Sheet-mode row for 订单 with its 30 data rows; the size follows the last tab.
            Assert.Contains("订单_订单.xlsx\t订单\t30\t", text);
        }

        [Fact]
        public void TabMovesOnFromAFlatButton()
        {
            TestEnv.Ui(() =>
            {
                var button = All<FlatButton>(Page).First(b => b.Visible && b.Enabled);
                button.Select();
                // A raw key-down for Tab, sent through the button's preprocessing like a real key
                // press.
                var tab = Message.Create(button.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Tab, IntPtr.Zero);
                // True means the key was handled there and focus has moved off the button.
                Assert.True(button.PreProcessMessage(ref tab));
                Assert.NotSame(button, Page.ActiveControl);
            });
        }

        [Fact]
        public void AboutPageLaysOut()
        {
            TestEnv.Ui(() =>
            {
                _form.Navigate(3);
                Assert.True(_form.About.Visible);
                Assert.False(Page.Visible);
                // Every card on the About page has a usable size after its first display.
                Assert.All(All<CardPanel>(_form.About), c => Assert.True(c.Width > 300 && c.Height > 100));
            });
        }

        [Fact]
        public void EmptyOutputFolderStopsStart()
        {
            Load(MakeBook());
            // A blank path counts as missing: a dialog appears and the split never starts.
            TestEnv.Ui(() => { Page.SetOutputDir(" "); Page.StartSplit(); });
            Assert.True(Dialog("缺少输出目录"));
            Assert.False(Page.IsRunning);
            Assert.Contains("files=-1", Page.DebugState());
        }

        [Fact]
        public void TextAndXlsFilesAreRefusedWithTheirMessage()
        {
            string book = MakeBook();
            Load(book);
            string txt = Path.Combine(_dir, "a.txt"), xls = Path.Combine(_dir, "b.xls");
            File.WriteAllText(txt, "x");
            File.WriteAllText(xls, "x");

            // The .txt file is refused right away, while the .xls file is refused by the loader
            // asynchronously (hence Pump), and the log keeps the loader's message.
            TestEnv.Ui(() => Page.LoadFile(txt));
            Assert.True(Dialog("格式不支持"));
            TestEnv.Ui(() => Page.LoadFile(xls));
            Assert.True(TestEnv.Pump(() => Dialog("无法读取文件")));
            Assert.Equal("载入失败：检测到旧版 .xls 格式。请先用 Excel/WPS 另存为 .xlsx 后再拆分。", TestEnv.Ui(() => All<LogView>(Page).Single().Entries.Last().Message));
            TestEnv.Ui(() => Page.LoadFile(Path.Combine(_dir, "gone.xlsx")));
            Assert.True(Dialog("文件不存在"));

            // Failed loads keep the first recent-list entry and the loaded workbook in place.
            Assert.Equal(book, AppSettings.Current.RecentFiles[0]);
            Assert.Contains("files=1", Split());          // 原来的文件仍在，照常拆分
        }

        /// <summary>
        /// Settings path derived from XDG_DATA_HOME; the test reads the saved file from there.
        /// </summary>
        private static string SettingsFile => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), AppInfo.Name, "settings.json");

        [Fact]
        public void LanguageChoiceRetranslatesAndIsSaved()
        {
            TestEnv.Ui(() =>
            {
                using (var dlg = new SettingsDialog(_form))
                {
                    dlg.Show(_form);
                    var pick = All<SelectBox>(dlg).Single();
                    // Item 0 is follow-system, so the German entry sits one past its Lang.All
                    // index; selecting it applies at once, retranslating the workspace and saving
                    // the file.
                    pick.SelectedIndex = 1 + Array.FindIndex(Lang.All, d => d.Code == "de");
                    Assert.Equal("Arbeitsbereich Teilen", Page.Title);
                    Assert.Contains(All<FlatButton>(Page), b => b.Text == "Teilen starten");
                    Assert.Contains("\"LangCode\": \"de\"", File.ReadAllText(SettingsFile));

                    // Back to follow-system: the language becomes the detected one, and LangCode
                    // is saved as an empty string.
                    pick.SelectedIndex = 0;
                    Assert.Equal(Lang.Detect(), Lang.Code);
                }
            });
            Assert.Contains("\"LangCode\": \"\"", File.ReadAllText(SettingsFile));
            Assert.Equal("", AppSettings.Current.LangCode);
        }

        [Fact]
        public void SelfTestPasses()
        {
            // Runs the --selftest branch of Program.Main on the UI thread; an exit code of 0 means
            // it passed.
            Assert.Equal(0, TestEnv.Ui(() => Program.Main(new[] { "--selftest" })));
        }
    }
}
