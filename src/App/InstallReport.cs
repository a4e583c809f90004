using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ExcelSplitter.App
{
    /// <summary>
    /// 安装上报：每台机器每个版本只上报一次（安装 id、机器码哈希、版本、首次运行时间）。
    /// 地址来自程序旁的 endpoints.json；没有配置就什么都不发。
    /// </summary>
    public static class InstallReport
    {
        /// <summary>上报 / 版本校验地址。代码里不写任何地址。</summary>
        public sealed class Config
        {
            public string Endpoint { get; set; } = "";
            public string CheckEndpoint { get; set; } = "";

            /// <summary>Reads endpoints.json beside the program; a missing or unreadable file gives an empty config.</summary>
            public static Config Load()
            {
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpoints.json");
                    if (File.Exists(path))
                        return JsonSerializer.Deserialize<Config>(File.ReadAllText(path)) ?? new Config();
                }
                catch { /* 配置读不了 = 不上报、不校验 */ }
                return new Config();
            }
        }

        /// <summary>和设置文件 settings.json 同一个文件夹。</summary>
        public static string StatePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Name, "install-report.json");

        /// <summary>
        /// 32 lower-case hex characters: an MD5 of the machine name, processor count and OS, so no
        /// raw identifier leaves the machine.
        /// </summary>
        public static string MachineCode()
        {
            string raw = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.VersionString;
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(raw)).Select(b => b.ToString("x2")));
        }

        /// <summary>2xx 且响应体为 {"ok":true}（布尔 true）或纯文本 ok；其余一律算失败，下次启动再报。</summary>
        public static bool IsOkResponse(int status, string body)
        {
            if (status < 200 || status > 299) return false;
            string text = (body ?? "").Trim();
            if (string.Equals(text, "ok", StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                using (var doc = JsonDocument.Parse(text))
                    return doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
            }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Sends the report when this machine and version have not been reported yet. Only an ok
        /// answer marks the state reported and saves it. Returns whether a report was accepted;
        /// network errors give false.
        /// </summary>
        public static bool Report(Config cfg, string statePath)
        {
            try
            {
                var state = InstallReportState.Load(statePath);
                string code = MachineCode();
                state.TouchMachine(code);
                if (state.Matches(code, AppInfo.Version) || string.IsNullOrWhiteSpace(cfg.Endpoint)) return false;

                string json = JsonSerializer.Serialize(new
                {
                    install_id = state.InstallId,
                    machine_code = code,
                    version = AppInfo.Version,
                    first_run_utc = state.FirstRunUtc,
                });
                string body = Send(HttpMethod.Post, cfg.Endpoint.Trim(), json, 10, out int status);
                if (!IsOkResponse(status, body)) return false;
                state.Reported = true;
                state.ReportedVersion = AppInfo.Version;
                state.Save(statePath);
                return true;
            }
            catch { return false; }
        }

        /// <summary>启动时在后台上报，不耽误主窗口。</summary>
        public static Task StartBackground(Config cfg) => Task.Run(() => Report(cfg, StatePath));

        /// <summary>One synchronous request; gives the response body and status. Throws on network errors and timeouts.</summary>
        internal static string Send(HttpMethod method, string url, string json, int timeoutSeconds, out int status)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
            using (var req = new HttpRequestMessage(method, url))
            {
                if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var resp = http.SendAsync(req).GetAwaiter().GetResult())
                {
                    status = (int)resp.StatusCode;
                    return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
        }
    }
}
