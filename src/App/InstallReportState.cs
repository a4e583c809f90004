using System;
using System.IO;
using System.Text.Json;

namespace ExcelSplitter.App
{
    /// <summary>
    /// 安装上报的本地状态（install-report.json）：安装 id、首次运行时间、机器码，以及已上报的版本。
    /// </summary>
    public sealed class InstallReportState
    {
        // A fresh state gets a new 36-character GUID and the current UTC time; a file missing
        // these fields gets them the same way.
        public string InstallId { get; set; } = Guid.NewGuid().ToString();
        public string FirstRunUtc { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        public string MachineCode { get; set; } = "";
        public bool Reported { get; set; }
        public string ReportedVersion { get; set; } = "";

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>读取状态；文件缺失或读不了时给一个全新的、未上报的状态，从不抛异常。</summary>
        public static InstallReportState Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<InstallReportState>(File.ReadAllText(path), JsonOpts) ?? new InstallReportState();
            }
            catch { /* 损坏的状态文件按首次运行处理 */ }
            return new InstallReportState();
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
        }

        /// <summary>
        /// Records the current machine code. When the state was written on another machine, the
        /// earlier report no longer counts.
        /// </summary>
        public void TouchMachine(string code)
        {
            if (!string.IsNullOrEmpty(MachineCode) && MachineCode != code) Reported = false;
            MachineCode = code;
        }

        /// <summary>同一台机器、同一版本已上报过 → true（不再重复上报）。</summary>
        public bool Matches(string machine, string version)
            => Reported && MachineCode == machine && ReportedVersion == version;
    }
}
