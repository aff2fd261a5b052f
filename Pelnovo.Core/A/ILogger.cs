/*
 * Logging contract with five severity levels; only Error and Fatal accept an optional exception.
 */
namespace A;

/// <summary>程序日志接口；DiagnosticLogger 是它的实现。</summary>
public interface ILogger
{
    void Debug(string message);

    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? exception = null);

    void Fatal(string message, Exception? exception = null);
}
