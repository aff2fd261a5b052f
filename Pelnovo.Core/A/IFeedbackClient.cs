/*
 * Contract for sending a BugReport asynchronously; it also reports its endpoint and whether it is
 * configured.
 */
using Reporting.Models;

namespace A;

/// <summary>问题反馈的提交端。</summary>
public interface IFeedbackClient
{
    string Endpoint { get; }

    bool IsConfigured { get; }

    Task<SubmitResult> SubmitAsync(BugReport request, CancellationToken cancellationToken = default);
}
