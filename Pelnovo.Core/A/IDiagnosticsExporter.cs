/*
 * Contract for gathering environment diagnostics, turning them into summary text and writing a
 * diagnostic bundle into a chosen folder.
 */
using Reporting.Models;

namespace A;

/// <summary>诊断信息：系统摘要与诊断包导出。</summary>
public interface IDiagnosticsExporter
{
    /// <summary>日志目录。</summary>
    string LogDirectory { get; }

    DiagnosticEnvironment CollectDiagnostics();

    string BuildSummaryText();

    /// <summary>在目标目录生成诊断包。</summary>
    DiagnosticBundle Export(string targetDirectory);
}
