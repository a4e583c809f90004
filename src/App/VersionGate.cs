using System;
using System.Net.Http;
using System.Text.Json;
using ExcelSplitter.Controls;

namespace ExcelSplitter.App
{
    /// <summary>
    /// 启动时的版本网关：问校验地址，当前版本低于服务器下发的最低版本就弹窗并退出。
    /// 没配地址、没应答、应答看不懂 → 放行。
    /// </summary>
    public static class VersionGate
    {
        public sealed class CheckInfo
        {
            public string Action { get; set; } = "";
            public string MinVersion { get; set; } = "";
            public string LatestVersion { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
        }

        /// <summary>
        /// True when current is below min, compared numerically per segment (missing segments are
        /// 0; a leading "v" and a "-suffix" are ignored). An empty or unreadable version gives false.
        /// </summary>
        public static bool NeedsUpgrade(string current, string min)
        {
            int[] cur = Parse(current), need = Parse(min);
            if (cur == null || need == null) return false;
            for (int i = 0; i < Math.Max(cur.Length, need.Length); i++)
            {
                int a = i < cur.Length ? cur[i] : 0, b = i < need.Length ? need[i] : 0;
                if (a != b) return a < b;
            }
            return false;
        }

        private static int[] Parse(string version)
        {
            string s = (version ?? "").Trim().TrimStart('v', 'V');
            int cut = s.IndexOfAny(new[] { '-', '+' });
            if (cut >= 0) s = s.Substring(0, cut);
            if (s.Length == 0) return null;
            var parts = s.Split('.');
            var nums = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], out nums[i]) || nums[i] < 0) return null;
            return nums;
        }

        /// <summary>解析校验应答；只有 ok 为布尔 true 才采纳，否则 note 说明原因。</summary>
        public static bool TryParseCheck(string json, out CheckInfo info, out string note)
        {
            info = null;
            try
            {
                using (var doc = JsonDocument.Parse(json ?? ""))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) { note = "应答不是 JSON 对象"; return false; }
                    if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) { note = "ok 不为 true"; return false; }
                    string Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
                    info = new CheckInfo
                    {
                        Action = Str("action"),
                        MinVersion = Str("min_version"),
                        LatestVersion = Str("latest_version"),
                        DownloadUrl = Str("download_url"),
                    };
                    note = "";
                    return true;
                }
            }
            catch (JsonException ex) { note = "应答不是 JSON：" + ex.Message; return false; }
        }

        /// <summary>
        /// CheckEndpoint when set; otherwise Endpoint with its last segment "install" replaced by
        /// "check"; otherwise "" (no check).
        /// </summary>
        public static string ResolveCheckEndpoint(InstallReport.Config cfg)
        {
            if (!string.IsNullOrWhiteSpace(cfg.CheckEndpoint)) return cfg.CheckEndpoint.Trim();
            string ep = (cfg.Endpoint ?? "").Trim();
            int slash = ep.LastIndexOf('/');
            if (slash < 0 || ep.Substring(slash + 1) != "install") return "";
            return ep.Substring(0, slash + 1) + "check";
        }

        /// <summary>
        /// Asks the check endpoint with the version. Returns the answer only when it parses and
        /// the version is below its minimum; null in every other case.
        /// </summary>
        public static CheckInfo Blocking(InstallReport.Config cfg, string version)
        {
            string url = ResolveCheckEndpoint(cfg);
            if (url.Length == 0) return null;
            try
            {
                url += (url.Contains("?") ? "&" : "?") + "version=" + Uri.EscapeDataString(version);
                string body = InstallReport.Send(HttpMethod.Get, url, null, 5, out int status);
                if (status < 200 || status > 299 || !TryParseCheck(body, out var info, out _)) return null;
                return NeedsUpgrade(version, info.MinVersion) ? info : null;
            }
            catch { return null; } // 没应答 → 放行
        }

        /// <summary>启动网关：版本过低时弹窗说明下载地址并返回 false（程序不再继续）。</summary>
        public static bool Enforce(InstallReport.Config cfg)
        {
            var info = Blocking(cfg, AppInfo.Version);
            if (info == null) return true;
            UiDialog.Warn(null, Lang.T("需要更新版本"),
                Lang.F("当前版本 {0} 已停止支持，请前往官网下载最新版本。", AppInfo.Version) + "\n\n" + Lang.T("下载地址：") + info.DownloadUrl);
            return false;
        }
    }
}
