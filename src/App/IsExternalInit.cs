namespace System.Runtime.CompilerServices
{
    /// <summary>net48 没有这个类型；record（LogEntry）的 init 访问器需要它。</summary>
    internal static class IsExternalInit { }
}
