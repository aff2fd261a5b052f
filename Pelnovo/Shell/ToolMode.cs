namespace Shell;

/// <summary>合并 / 拆分 / 压缩页的当前模式。</summary>
public enum ToolMode
{
    Merge,
    Split,
    Compress,
}
