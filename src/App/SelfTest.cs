/*
 * Runs a console self-check of the splitter. It builds a sample workbook and a CSV in a fresh temp
 * folder, drives SplitEngine through its sheet, row and column modes, and then exercises preview
 * loading, borderless-window hit testing, install-report state, version gating and the language
 * tables. Every check goes through the local Ok helper, which counts passes and failures and
 * echoes each line to the console and to an in-memory log. An exception ends the remaining checks
 * and counts as one more failure. Finally the log is written to selftest.log and the exit code is
 * set to 1 if anything failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelSplitter.Core;
using ExcelSplitter.Forms;

namespace ExcelSplitter.App
{
    // ==================================================================
    //  纯逻辑自检
    //
    //  自检做成一个命令行入口：跑通过返回码 0，有失败返回码 1。
    // ==================================================================

    /// <summary>命令行自检。</summary>
    public static class SelfTest
    {
        public static void Run()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ExcelSplitterSelfTest");
            // Wiping the folder first keeps outputs from earlier runs out of the file counts
            // below. This runs before the try, so an IO error here is not caught by the handler at
            // the end.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.CreateDirectory(dir);

            int pass = 0, fail = 0;
            var log = new List<string>();
            void Ok(string name, bool ok, string detail = "")
            {
                // TrimEnd drops the trailing space left when detail is empty, so a bare check logs
                // as "[PASS] name".
                string line = ((ok ? "[PASS] " : "[FAIL] ") + name + " " + detail).TrimEnd();
                if (ok) pass++; else fail++;
                log.Add(line);
                Console.WriteLine(line);
            }

            try
            {
                // —— 1. 制作一份带表头、带多个工作表的样例 ——
                string srcPath = Path.Combine(dir, "样例数据.xlsx");
                string[] cities = { "北京", "上海", "广州", "深圳" };
                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var ws = wb.AddWorksheet("销售数据");
                    ws.Cell(1, 1).Value = "订单号";
                    ws.Cell(1, 2).Value = "城市";
                    ws.Cell(1, 3).Value = "金额";
                    ws.Cell(1, 4).Value = "日期";
                    ws.Cell(1, 5).Value = "备注";
                    // Writes 120 data rows under the header, so the sheet has 121 used rows. The
                    // city cycles by r % 4, which gives each of the four cities exactly 30 rows;
                    // the column-split checks depend on that.
                    for (int r = 1; r <= 120; r++)
                    {
                        ws.Cell(r + 1, 1).Value = string.Format("SO-{0:D4}", r);
                        ws.Cell(r + 1, 2).Value = cities[r % cities.Length];
                        ws.Cell(r + 1, 3).Value = r * 13.5;
                        ws.Cell(r + 1, 4).Value = new DateTime(2026, 1, 1).AddDays(r % 200);
                        ws.Cell(r + 1, 5).Value = r % 7 == 0 ? "加急" : "普通";
                    }
                    ws.Cell(1, 1).Style.Font.Bold = true;
                    ws.SheetView.FreezeRows(1);

                    var sheet2 = wb.AddWorksheet("汇总");
                    sheet2.Cell(1, 1).Value = "指标";
                    sheet2.Cell(1, 2).Value = "数值";
                    for (int r = 1; r <= 8; r++)
                    {
                        sheet2.Cell(r + 1, 1).Value = string.Format("指标{0}", r);
                        sheet2.Cell(r + 1, 2).Value = r * 100;
                    }
                    // This sheet gets no cells at all. The by-sheet check expects 2 files from 3
                    // sheets, so an empty sheet must yield no output.
                    wb.AddWorksheet("空表");
                    wb.SaveAs(srcPath);
                }
                Console.WriteLine("样例文件：" + srcPath);

                // A progress sink that discards reports, since the checks look only at the
                // returned results.
                var engineNoop = new Progress<ProgressInfo>(p => { });

                // —— 2. 按工作表拆 ——
                string out1 = Path.Combine(dir, "out1");
                var r1 = SplitEngine.Run(new SplitOptions
                {
                    Mode = SplitMode.BySheet, SourcePath = srcPath, OutputDir = out1,
                    CreateSubfolder = false,
                }, engineNoop, System.Threading.CancellationToken.None);
                // The expected 128 is 120 sales rows plus 8 summary rows, so TotalRows counts data
                // rows without the header line.
                Ok("按工作表·文件数", r1.Files.Count == 2, "期望 2 实际 " + r1.Files.Count);
                Ok("按工作表·行数合计", r1.TotalRows == 128, "期望 128 实际 " + r1.TotalRows);
                Ok("按工作表·文件存在", r1.Files.All(f => File.Exists(f.FullPath) && f.SizeBytes > 0));

                // —— 3. 按行数拆 ——
                string out2 = Path.Combine(dir, "out2");
                // With 50 rows per file over 120 data rows, the chunks are 50, 50 and 20, which
                // gives the expected 3 files.
                var r2 = SplitEngine.Run(new SplitOptions
                {
                    Mode = SplitMode.ByRows, SourcePath = srcPath, OutputDir = out2,
                    CreateSubfolder = false, TargetSheet = "销售数据",
                    RowsPerFile = 50, RepeatHeader = true, FirstRowIsHeader = true,
                }, engineNoop, System.Threading.CancellationToken.None);
                Ok("按行数·文件数", r2.Files.Count == 3, "期望 3 实际 " + r2.Files.Count);
                Ok("按行数·行数合计", r2.TotalRows == 120, "期望 120 实际 " + r2.TotalRows);
                // Files[1] is the second chunk, holding source rows 51–100. With RepeatHeader the
                // header sits on row 1, SO-0051 on row 2 and SO-0100 on row 51.
                using (var wb2 = new ClosedXML.Excel.XLWorkbook(r2.Files[1].FullPath))
                {
                    var ws2 = wb2.Worksheets.First();
                    bool header = ws2.Cell(1, 1).GetString() == "订单号";
                    bool firstData = ws2.Cell(2, 1).GetString() == "SO-0051";
                    bool lastData = ws2.Cell(51, 1).GetString() == "SO-0100";
                    Ok("按行数·分片2表头与数据", header && firstData && lastData,
                        string.Format("表头={0} 首行={1} 末行={2}", header, ws2.Cell(2, 1).GetString(), ws2.Cell(51, 1).GetString()));
                }

                // —— 4. 按列值拆 ——
                string out3 = Path.Combine(dir, "out3");
                // KeyColumnIndex 1 selects the city column, which is column 2 in the output as
                // read at 161, so the index is zero-based. Four cities of 30 rows each give 4
                // files.
                var r3 = SplitEngine.Run(new SplitOptions
                {
                    Mode = SplitMode.ByColumn, SourcePath = srcPath, OutputDir = out3,
                    CreateSubfolder = false, TargetSheet = "销售数据",
                    KeyColumnIndex = 1, FirstRowIsHeader = true,
                }, engineNoop, System.Threading.CancellationToken.None);
                Ok("按列值·文件数", r3.Files.Count == 4, "期望 4 实际 " + r3.Files.Count + "（" + string.Join(",", r3.Files.Select(f => f.Group)) + "）");
                Ok("按列值·行数合计", r3.TotalRows == 120, "期望 120 实际 " + r3.TotalRows);
                Ok("按列值·每组30行", r3.Files.All(f => f.DataRows == 30),
                    string.Join(",", r3.Files.Select(f => f.Group + ":" + f.DataRows)));
                using (var wb3 = new ClosedXML.Excel.XLWorkbook(r3.Files[0].FullPath))
                {
                    var ws3 = wb3.Worksheets.First();
                    // Range(2, 30) covers rows 2 through 31, which are the 30 data rows under the
                    // header. Each of them must carry the file's group value.
                    bool allSame = Enumerable.Range(2, 30).All(i => ws3.Cell(i, 2).GetString() == r3.Files[0].Group);
                    Ok("按列值·分组内容一致", allSame, "文件=" + r3.Files[0].FileName);
                }

                // —— 5. 预览读取 ——
                using (var wb4 = ExcelService.Open(srcPath))
                {
                    var ws4 = wb4.Worksheets.First(w => w.Name == "销售数据");
                    // Asking for 20 rows is expected to give 19 data rows, because the header
                    // takes one of the 20. TotalRows is expected to be 121, which includes the
                    // header line.
                    var pv = ExcelService.LoadPreview(ws4, 20, 5);
                    Ok("预览·行数", pv.Rows.Count == 19, "期望 19 实际 " + pv.Rows.Count);
                    Ok("预览·总行数", pv.TotalRows == 121, "期望 121 实际 " + pv.TotalRows);
                    Ok("预览·列名", pv.Headers[1] == "城市", string.Join("|", pv.Headers));
                    Ok("预览·首行数据", pv.Rows[0][0] == "SO-0001", string.Join("|", pv.Rows[0]));
                }

                // —— 5.5 CSV 源文件 ——
                string srcCsv = Path.Combine(dir, "样例.csv");
                // The CSV has a header line and 25 data rows. With 10 rows per file the chunks are
                // 10, 10 and 5, so 3 files are expected and the total is expected to be 25 without
                // the header.
                var csvLines = new List<string> { "编号,名称,数量" };
                for (int i = 1; i <= 25; i++) csvLines.Add(string.Format("{0},物品{1},{2}", i, i, i * 2));
                File.WriteAllLines(srcCsv, csvLines, System.Text.Encoding.UTF8);
                string out4 = Path.Combine(dir, "out4");
                var r4 = SplitEngine.Run(new SplitOptions
                {
                    Mode = SplitMode.ByRows, SourcePath = srcCsv, OutputDir = out4,
                    CreateSubfolder = false, RowsPerFile = 10, RepeatHeader = true,
                }, engineNoop, System.Threading.CancellationToken.None);
                Ok("CSV·文件数", r4.Files.Count == 3, "期望 3 实际 " + r4.Files.Count);
                Ok("CSV·行数合计", r4.TotalRows == 25, "期望 25 实际 " + r4.TotalRows);

                // —— 无边框窗口：缩放判定只落在窗口四边，便于和标题栏按钮区分开 ——
                Ok("命中·主窗体声明了标题栏保护区", typeof(IChromeForm).IsAssignableFrom(typeof(MainForm)), "");
                using (var probe = new ProbeForm())
                {
                    // Reading Handle creates the native window without showing it. PointToScreen
                    // and the WindowState changes then act on a real window.
                    _ = probe.Handle;
                    // Converts client coordinates to screen coordinates and maps a null result (no
                    // resize zone) to HTCLIENT, so every check compares against a plain hit code.
                    int EdgeHit(int x, int y)
                        => WindowChrome.EdgeHit(probe, probe.PointToScreen(new Point(x, y))) ?? WindowChrome.HTCLIENT;
                    int W = probe.ClientSize.Width, H = probe.ClientSize.Height;
                    // With a 58-pixel caption this is 29, midway down the caption band.
                    int captionPeek = probe.CaptionHeight / 2;
                    Ok("命中·探针窗口尺寸正常", W >= 600 && H >= 400, probe.ClientSize.Width + "x" + probe.ClientSize.Height);
                    // 标题栏一律不可拉伸
                    Ok("命中·标题栏顶部中央不可拉伸", EdgeHit(W / 2, 0) == WindowChrome.HTCLIENT, "得到 " + EdgeHit(W / 2, 0));
                    Ok("命中·标题栏左上角不可拉伸", EdgeHit(0, 0) == WindowChrome.HTCLIENT, "得到 " + EdgeHit(0, 0));
                    Ok("命中·标题栏右上角不可拉伸", EdgeHit(W - 1, 0) == WindowChrome.HTCLIENT, "得到 " + EdgeHit(W - 1, 0));
                    Ok("命中·标题栏左端不可拉伸", EdgeHit(0, captionPeek) == WindowChrome.HTCLIENT, "得到 " + EdgeHit(0, captionPeek));
                    // The right end of the caption at x = W - 1 sits on the screen edge column.
                    // Even so, it must not start a resize.
                    Ok("命中·标题栏右端(按钮区)不可拉伸", EdgeHit(W - 1, captionPeek) == WindowChrome.HTCLIENT, "得到 " + EdgeHit(W - 1, captionPeek));
                    // The y value here is 57, the last pixel row of the caption. The edge zones
                    // must begin below it.
                    Ok("命中·标题栏下沿整条不可拉伸", EdgeHit(W / 2, probe.CaptionHeight - 1) == WindowChrome.HTCLIENT, "");
                    // 内容区不触发缩放
                    Ok("命中·内容区不触发缩放", EdgeHit(W / 2, H / 2) == WindowChrome.HTCLIENT, "");
                    // 四边可缩放
                    Ok("命中·左边缘可缩放", EdgeHit(0, H / 2) == WindowChrome.HTLEFT, "得到 " + EdgeHit(0, H / 2));
                    Ok("命中·右边缘可缩放", EdgeHit(W - 1, H / 2) == WindowChrome.HTRIGHT, "得到 " + EdgeHit(W - 1, H / 2));
                    Ok("命中·下边缘可缩放", EdgeHit(W / 2, H - 1) == WindowChrome.HTBOTTOM, "得到 " + EdgeHit(W / 2, H - 1));
                    // Only the bottom corners are checked for resize codes, because the top
                    // corners fall inside the caption and were already expected to give HTCLIENT.
                    Ok("命中·左下角可缩放", EdgeHit(0, H - 1) == WindowChrome.HTBOTTOMLEFT, "");
                    Ok("命中·右下角可缩放", EdgeHit(W - 1, H - 1) == WindowChrome.HTBOTTOMRIGHT, "");
                    // 最大化时不缩放
                    probe.WindowState = FormWindowState.Maximized;
                    Ok("命中·最大化时不缩放", EdgeHit(W / 2, H - 1) == WindowChrome.HTCLIENT, "");
                    probe.WindowState = FormWindowState.Normal;
                }

                // —— 安装上报：机器码必须稳定、抓不到个人信息，且只上报一次 ——
                string machine = InstallReport.MachineCode();
                Ok("上报·机器码为32位十六进制且稳定",
                    machine.Length == 32 && machine.All(Uri.IsHexDigit) && machine == InstallReport.MachineCode(),
                    "机器码=" + machine);
                // The absence of '-' and ':' is taken as the sign that raw identifier text did not
                // pass through. Only the first 8 characters go into the log.
                Ok("上报·机器码已哈希（不含原始标识）", !machine.Contains("-") && !machine.Contains(":"), machine.Substring(0, 8) + "…");

                // The state file lives under the temp folder, so the wipe at the start of Run
                // clears it on each run.
                string statePath = Path.Combine(dir, "report-state", "install-report.json");
                // Round trip: load, stamp the machine, mark it reported at version 1.0.0, save,
                // then reload. The reload must also show an InstallId and FirstRunUtc filled in by
                // the state itself.
                var first = InstallReportState.Load(statePath);
                first.TouchMachine(machine);
                first.Reported = true;
                first.ReportedVersion = "1.0.0";
                first.Save(statePath);

                var loaded = InstallReportState.Load(statePath);
                Ok("上报·状态落盘与回读", loaded.Reported && loaded.MachineCode == machine
                    && loaded.ReportedVersion == "1.0.0"
                    && !string.IsNullOrWhiteSpace(loaded.InstallId) && !string.IsNullOrWhiteSpace(loaded.FirstRunUtc),
                    string.Format("reported={0} ver={1} id={2}", loaded.Reported, loaded.ReportedVersion, loaded.InstallId));
                // Matches holds only when both the machine code and the version equal the saved
                // ones. A version bump or a different 32-character code each require reporting
                // again.
                Ok("上报·同机器同版本判定为已上报", loaded.Matches(machine, "1.0.0"), "");
                Ok("上报·版本升级后需重新上报", !loaded.Matches(machine, "1.1.0"), "1.0.0 → 1.1.0");
                Ok("上报·换机器后需重新上报", !loaded.Matches(new string('0', 32), "1.0.0"), "");

                // 状态文件不存在时，读取必须安全兜底而不抛异常
                var noFile = InstallReportState.Load(Path.Combine(dir, "不存在.json"));
                Ok("上报·状态文件缺失时安全兜底", !noFile.Reported && noFile.InstallId.Length == 36, "id=" + noFile.InstallId);

                // The cases show the status and the body are judged together. Status 200 with ok
                // true in JSON, or a bare "ok" body, succeeds; status 500 fails whatever the body
                // says; an unrecognised body fails.
                Ok("上报·ok 判定：200 + {{ok:true}}", InstallReport.IsOkResponse(200, "{\"ok\":true}"), "");
                Ok("上报·ok 判定：200 + {{ok:false}} 视为失败", !InstallReport.IsOkResponse(200, "{\"ok\":\"false\"}"), "");
                Ok("上报·ok 判定：5xx 即使带 ok 也失败", !InstallReport.IsOkResponse(500, "{\"ok\":true}"), "");
                Ok("上报·ok 判定：纯文本 ok", InstallReport.IsOkResponse(200, "ok"), "");
                Ok("上报·ok 判定：未知响应体保守失败", !InstallReport.IsOkResponse(200, "<html>hi</html>"), "");

                // —— 版本网关 ——
                // 数字比较，不是字符串比较——字符串比较会把 "1.10" 判到 "1.9" 前面
                Ok("版本·低版本需升级", VersionGate.NeedsUpgrade("1.0.0", "1.0.1"), "");
                Ok("版本·相同版本放行", !VersionGate.NeedsUpgrade("1.0.0", "1.0.0"), "");
                Ok("版本·高版本放行", !VersionGate.NeedsUpgrade("1.1.0", "1.0.9"), "");
                Ok("版本·两位数字段按数值比较", VersionGate.NeedsUpgrade("1.0.9", "1.0.10") && !VersionGate.NeedsUpgrade("1.0.10", "1.0.9"), "1.0.9 vs 1.0.10");
                // Missing segments count as 0, so 1.1 equals 1.1.0 and is below 1.1.1.
                Ok("版本·少写一段补齐为0", !VersionGate.NeedsUpgrade("1.1", "1.1.0") && VersionGate.NeedsUpgrade("1.1", "1.1.1"), "1.1 视为 1.1.0");
                // 版本号可能带 v 前缀或预发布后缀
                Ok("版本·容忍 v 前缀与后缀", !VersionGate.NeedsUpgrade("v1.2.0-beta", "1.1.9") && VersionGate.NeedsUpgrade("1.2.0", "v1.2.1"), "v / -beta");
                // 没下发最低版本时不能挡掉正常用户
                Ok("版本·未下发最低版本则放行", !VersionGate.NeedsUpgrade("1.0.0", ""), "");
                Ok("版本·版本号解析不了则放行（fail-open）", !VersionGate.NeedsUpgrade("1.0.0", "abc"), "");
                VersionGate.CheckInfo info;
                string note;
                // TryParseCheck returns true and fills CheckInfo from the snake_case JSON keys
                // only when ok is true. Otherwise it leaves a reason in note.
                Ok("版本·解析 ok:true 响应", VersionGate.TryParseCheck(
                    "{\"ok\":true,\"action\":\"upgrade\",\"min_version\":\"1.0.1\",\"latest_version\":\"1.0.2\",\"download_url\":\"https://a/b\",\"message\":\"请升级\"}",
                    out info, out note) && info.MinVersion == "1.0.1" && info.LatestVersion == "1.0.2"
                    && info.DownloadUrl == "https://a/b" && info.Action == "upgrade", "");
                // A body with ok false and a body without ok must give the same exact note text.
                // Rewording that message breaks both checks.
                VersionGate.TryParseCheck("{\"ok\":false,\"min_version\":\"9.0.0\"}", out _, out note);
                Ok("版本·ok:false 不采纳", note == "ok 不为 true", note);
                VersionGate.TryParseCheck("{\"min_version\":\"9.0.0\"}", out _, out note);
                Ok("版本·缺 ok 字段不采纳", note == "ok 不为 true", note);
                // For non-JSON input, only a non-empty note is required.
                VersionGate.TryParseCheck("<html>oops</html>", out _, out note);
                Ok("版本·非 JSON 不采纳", note.Length > 0, note);
                // 校验地址从已知上报地址推出，用户不用多填一个
                var cfgInfo = new InstallReport.Config { Endpoint = "https://x.com/api/v1/install" };
                Ok("版本·由上报地址推导校验地址", VersionGate.ResolveCheckEndpoint(cfgInfo) == "https://x.com/api/v1/check", VersionGate.ResolveCheckEndpoint(cfgInfo));
                var cfg2 = new InstallReport.Config { Endpoint = "https://x.com/api/v1/install", CheckEndpoint = "https://y.com/check" };
                Ok("版本·显式校验地址优先", VersionGate.ResolveCheckEndpoint(cfg2) == "https://y.com/check");
                var cfg3 = new InstallReport.Config { Endpoint = "https://x.com/weird" };
                Ok("版本·地址不标准则不校验（避免瞎猜）", VersionGate.ResolveCheckEndpoint(cfg3).Length == 0);

                // —— 多语言 ——
                // 记下当时的界面语言码，测完恢复。
                string savedLang = Lang.Code;
                try
                {
                    // Exactly 11 selectable languages are expected.
                    Ok("语言·可选语言数量", Lang.All.Length == 11, "实际 " + Lang.All.Length);

                    // 以英语词条为基线，逐个比对其余语言（中文除外）。
                    var en = Lang.TableFor("en");
                    Ok("语言·英语基线词条数 > 0", en.Count > 0, "实际 " + en.Count + " 条");
                    foreach (var def in Lang.All)
                    {
                        if (def.Code == "zh") continue;
                        var t = Lang.TableFor(def.Code);
                        // Keys are compared in both directions, and the first missing or extra key
                        // goes into the detail.
                        var missing = en.Keys.Where(k => !t.ContainsKey(k)).ToList();
                        var extra = t.Keys.Where(k => !en.ContainsKey(k)).ToList();
                        Ok("语言·" + def.Code + " 词条与英语基线一致", missing.Count == 0 && extra.Count == 0,
                            "缺 " + missing.Count + " 条 / 多 " + extra.Count + " 条" +
                            (missing.Count > 0 ? "，例：" + missing[0] : extra.Count > 0 ? "，例：" + extra[0] : ""));
                    }

                    Lang.Set("zh");
                    Ok("语言·中文直接返回原文", Lang.T("开始拆分") == "开始拆分");

                    // 语言码不受支持时必须兜底到受支持的语言。
                    Lang.Set("xx");
                    Ok("语言·未知语言码不原样保留", Lang.Code != "xx" && Lang.IsSupported(Lang.Code), Lang.Code);
                    Lang.Set("klingon-zz");
                    Ok("语言·乱码语言码同样兜底", Lang.IsSupported(Lang.Code) && Lang.Code != "klingon-zz", Lang.Code);

                    // 除中文外每种语言都必须有译文；例句带一个数字占位符，用来一并验证格式化链路在每种语言下都活着。
                    bool everyLanguageTranslated = true;
                    string untranslated = "";
                    foreach (var def in Lang.All)
                    {
                        if (def.Code == "zh") continue;
                        Lang.Set(def.Code);
                        if (Lang.T("开始拆分") == "开始拆分") { everyLanguageTranslated = false; untranslated = def.Code + " 未翻译"; break; }
                        var fmt = Lang.F("完成 · 生成 {0} 个文件", 3);
                        if (fmt.Length == 0 || !fmt.Contains("3")) { everyLanguageTranslated = false; untranslated = def.Code + " 占位符失败：" + fmt; break; }
                    }
                    Ok("语言·每种语言均有译文且占位符可用", everyLanguageTranslated, untranslated);

                    Lang.Set("de");
                    // Under a real language, an unknown key and the empty string both fall back to
                    // the key itself.
                    Ok("语言·未收录的 key 原样返回", Lang.T("这是一个不存在的键") == "这是一个不存在的键");
                    Ok("语言·空字符串原样返回", Lang.T("") == "");

                    Lang.Set("ar");
                    // Arabic is the language whose Current definition must carry the right-to-left
                    // flag.
                    Ok("语言·阿拉伯语标记为 RTL", Lang.Current.Rtl);

                    // 繁体是独立语言包，不是简体逐字替换。
                    Lang.Set("zh-Hant");
                    // Traditional Chinese values are compared with fixed strings, so a
                    // character-by-character mapping of the simplified text would fail here.
                    Ok("语言·繁体是完整语言包而非简体逐字替换",
                        Lang.T("输出目录") == "輸出資料夾" && Lang.T("选择文件") == "選擇檔案",
                        Lang.T("输出目录") + " / " + Lang.T("选择文件"));

                    // 恢复跟随系统并再跑一次自动识别：它必须落到受支持的语言上。
                    Lang.Set(null);
                    Ok("语言·自动识别结果必受支持", Lang.IsSupported(Lang.Code), Lang.Code);
                }
                finally
                {
                    Lang.Set(savedLang);
                }
            }
            catch (Exception ex)
            {
                // An exception counts as a single failure. Its stack trace goes only to the log
                // file, not the console.
                fail++; var line0 = "[FAIL] 异常：" + ex.GetType().Name + ": " + ex.Message; log.Add(line0); Console.WriteLine(line0);
                log.Add(ex.StackTrace ?? "");
            }

            var summary = string.Format("---------- 自检结果：{0} 通过 / {1} 失败 ----------", pass, fail);
            log.Add(summary);
            Console.WriteLine(summary);
            // A failure to write the log is ignored, so the exit code below is still set.
            try { File.WriteAllText(Path.Combine(dir, "selftest.log"), string.Join(Environment.NewLine, log), System.Text.Encoding.UTF8); } catch { }
            // Setting ExitCode instead of calling Exit lets Run return normally while still
            // signalling 1 on any failure.
            Environment.ExitCode = fail == 0 ? 0 : 1;
        }

        /// <summary>自检用的假窗口：只需要一个真实 Handle 和确定的尺寸。</summary>
        private sealed class ProbeForm : Form, IChromeForm
        {
            /// <summary>
            /// A fixed 58-pixel caption gives the hit tests a known band: rows 0–57 must never
            /// resize.
            /// </summary>
            public int CaptionHeight => 58;

            public ProbeForm()
            {
                FormBorderStyle = FormBorderStyle.None;
                // A manual position at the origin and a 1200×800 client size make W and H
                // deterministic, well above the 600×400 sanity check.
                StartPosition = FormStartPosition.Manual;
                Location = new Point(0, 0);
                ClientSize = new Size(1200, 800);
            }
        }
    }
}
