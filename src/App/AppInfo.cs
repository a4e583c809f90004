/*
 * Resolves the application's version string once from assembly metadata and holds the user
 * settings, which persist as indented JSON in a per-user local application data folder. Load
 * replaces the shared Current instance from disk, EnsureDefaults fills in an output folder, and
 * Save writes the instance back. Load does not call EnsureDefaults, so DefaultOutputDir can still
 * be empty after loading.
 */
#nullable enable
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using ExcelSplitter.Controls;

namespace ExcelSplitter.App;

public static class AppInfo
{
    public const string Name = "ExcelSplitter";

    private static string Resolve()
    {
        try
        {
            var asm = typeof(AppInfo).Assembly;
            // Build metadata after '+' is dropped, so "1.2.3+abc" yields "1.2.3". Without an
            // informational version, the first three assembly version parts are used. "1.1.0" is
            // returned if both are missing or reading them throws.
            var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
                return informational.Split('+')[0].Trim();
            return asm.GetName().Version?.ToString(3) ?? "1.1.0";
        }
        catch { return "1.1.0"; }
    }

    public static string Version { get; } = Resolve();
}

public sealed class AppSettings
{
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Name);
    private static string FilePath => Path.Combine(Dir, "settings.json");

    [System.Text.Json.Serialization.JsonIgnore]
    public static AppSettings Current { get; private set; } = new();

    /// <summary>
    /// A missing file or a null result leaves Current unchanged. Unreadable or invalid JSON resets
    /// it to a fresh default instance.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOpts);
                if (s != null) Current = s;
            }
        }
        catch { Current = new AppSettings(); }
    }

    public void EnsureDefaults()
    {
        if (string.IsNullOrWhiteSpace(DefaultOutputDir))
            DefaultOutputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Lang.T("ExcelSplitter 输出"));
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create folders, so the directory has to exist first. Any
            // failure here is swallowed.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch { /* 设置不是关键数据 */ }
    }

    /// <summary>
    /// Keeps a most-recent-first list of at most 8 entries, with duplicates matched
    /// case-insensitively. Re-adding a path that sits at position 5 moves it to the front and
    /// leaves the count unchanged. A ninth new path pushes the oldest entry off the end.
    /// </summary>
    public void PushRecent(string path)
    {
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > 8) RecentFiles.RemoveRange(8, RecentFiles.Count - 8);
    }

    public string DefaultOutputDir { get; set; } = "";
    public string LastSourceDir { get; set; } = "";
    public bool OpenOutputAfterFinish { get; set; } = true;
    public bool CreateSubfolder { get; set; } = true;
    public int RowsPerFile { get; set; } = 1000;
    public bool RepeatHeader { get; set; } = true;
    public bool KeepFormatting { get; set; } = true;
    public int MaxFiles { get; set; } = 2000;
    public System.Collections.Generic.List<string> RecentFiles { get; set; } = new();
    public string LangCode { get; set; } = "";

    /// <summary>
    /// Enums are serialized as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
}
