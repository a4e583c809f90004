namespace ExcelSplitter.Controls;

/// <summary>FlatButton 的外观；Default 是普通的浅色字段样式。</summary>
public enum ButtonVariant { Default, Primary, Secondary, Ghost, Danger }

/// <summary>LogView 一行的级别，决定彩点颜色与字重。</summary>
public enum LogLevel { Info, Success, Warning, Error, Step }
