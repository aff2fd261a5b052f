/*
 * Adapts the app's logger interface onto one shared NLog logger. Every level method funnels its
 * text through Compose, which redacts the message and any exception with SensitiveDataRedactor
 * before NLog sees it.
 */
using Pelnovo.Support;
using NLog;

namespace App.Updates;

/// <summary>
/// 日志接口的 NLog 实现。
/// 每条消息（连同异常文本）在写入前经 <see cref="SensitiveDataRedactor"/> 脱敏，
/// 和诊断包看到的是同一种脱敏后的内容。
/// </summary>
public sealed class DiagnosticLogger : A.ILogger
{
    /// <summary>
    /// One static logger named Pelnovo is shared by all instances. The rule installed by
    /// LogSetup.Configure matches every logger name, so its output lands in the daily file.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetLogger("Pelnovo");

    public void Debug(string message)
    {
        Logger.Debug(Compose(message));
    }

    public void Info(string message)
    {
        Logger.Info(Compose(message));
    }

    public void Warn(string message)
    {
        Logger.Warn(Compose(message));
    }

    public void Error(string message, Exception? exception = null)
    {
        Logger.Error(Compose(message, exception));
    }

    public void Fatal(string message, Exception? exception = null)
    {
        Logger.Fatal(Compose(message, exception));
    }

    /// <summary>
    /// 把调用方消息与异常各自脱敏后拼成一条，再交给 NLog。
    /// 调用方语义照旧：消息描述做了什么，异常保留堆栈而不丢弃。
    /// 异常文本也脱敏，是为了顺带覆盖其中的文件路径
    /// （异常消息常带上传源/产出目标的完整路径）。
    /// </summary>
    private static string Compose(string message, Exception? exception = null)
    {
        var composed = SensitiveDataRedactor.Redact(message);
        if (exception is null)
        {
            return composed;
        }

        // CRLF is folded to LF first so no stray carriage returns survive, then each later line is
        // indented by four spaces; with the prefix added below, "A\r\nB" becomes "    A\n    B"
        // under the message line.
        var detail = SensitiveDataRedactor.Redact(exception.ToString())
            .Replace("\r\n", "\n")
            .Replace("\n", "\n    ");

        return composed + Environment.NewLine + "    " + detail;
    }
}
