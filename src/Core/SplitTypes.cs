using System;
using System.Collections.Generic;

namespace ExcelSplitter.Core
{
    public enum SplitMode { BySheet, ByRows, ByColumn }

    /// <summary>一次拆分任务的全部参数。默认值与 AppSettings 一致。</summary>
    public sealed class SplitOptions
    {
        public SplitMode Mode { get; set; }
        public string SourcePath { get; set; } = "";
        public string OutputDir { get; set; } = "";
        /// <summary>Empty means "source file name + _".</summary>
        public string FileNamePrefix { get; set; } = "";
        public bool CreateSubfolder { get; set; } = true;
        // The self-test's by-sheet and CSV runs leave this unset and expect the header not counted.
        public bool FirstRowIsHeader { get; set; } = true;
        public int RowsPerFile { get; set; } = 1000;
        public bool RepeatHeader { get; set; } = true;
        /// <summary>Empty or unknown falls back to the first visible sheet.</summary>
        public string TargetSheet { get; set; } = "";
        /// <summary>Zero-based index into the used columns.</summary>
        public int KeyColumnIndex { get; set; }
        /// <summary>0 or less means no limit.</summary>
        public int MaxFiles { get; set; } = 2000;
        public bool KeepFormatting { get; set; } = true;
        public bool OpenOutputAfterFinish { get; set; }
    }

    public sealed class SplitFileResult
    {
        public string FileName { get; set; } = "";
        public string FullPath { get; set; } = "";
        public int DataRows { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>工作表名、分片名或分组取值。</summary>
        public string Group { get; set; } = "";
    }

    public sealed class SplitReport
    {
        public string OutputDir { get; set; } = "";
        public List<SplitFileResult> Files { get; } = new List<SplitFileResult>();
        public int TotalRows { get; set; }
        public TimeSpan Elapsed { get; set; }
    }

    public sealed class SheetInfo
    {
        public string Name { get; set; } = "";
        public bool Hidden { get; set; }
        /// <summary>Last used row number, header included; 0 for an empty sheet.</summary>
        public int RowCount { get; set; }
    }

    public sealed class ColumnInfo
    {
        public string Name { get; set; } = "";
    }

    /// <summary>预览数据；空实例可直接显示。</summary>
    public sealed class PreviewTable
    {
        public string[] Headers { get; set; } = new string[0];
        public List<string[]> Rows { get; } = new List<string[]>();
        /// <summary>Used rows of the sheet, header included.</summary>
        public int TotalRows { get; set; }
        public int TotalColumns { get; set; }
        /// <summary>True when rows or columns were left out.</summary>
        public bool Truncated { get; set; }
    }
}
