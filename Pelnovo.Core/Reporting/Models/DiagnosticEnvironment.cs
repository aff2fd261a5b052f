namespace Reporting.Models;

/// <summary>
/// 诊断环境信息（系统/版本/就绪/激活态）。
/// </summary>
/// <param name="AppVersion">应用版本。</param>
/// <param name="WindowsVersion">Windows 版本。</param>
/// <param name="Is64Bit">是否为 64 位进程。</param>
/// <param name="EngineReady">引擎是否就绪。</param>
/// <param name="OcrReady">OCR 是否就绪。</param>
/// <param name="Activated">是否已激活。</param>
/// <param name="LogFileCount">日志文件数。</param>
/// <param name="LogLineCount">日志行数。</param>
/// <param name="LastErrorTime">最近一次 ERROR 时间（若有）。</param>
public sealed record DiagnosticEnvironment(
    string AppVersion,
    string WindowsVersion,
    bool Is64Bit,
    bool EngineReady,
    bool OcrReady,
    bool Activated,
    int LogFileCount,
    int LogLineCount,
    string? LastErrorTime);

/// <summary>
/// 诊断日志包。
/// </summary>
/// <param name="FilePath">日志包文件路径。</param>
/// <param name="LogFileCount">日志文件数。</param>
/// <param name="LogLineCount">日志总行数。</param>
public sealed record DiagnosticBundle(string FilePath, int LogFileCount, int LogLineCount);
