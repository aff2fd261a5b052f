/*
 * Sends a user's feedback report to the configured service and turns network, timeout and parse
 * failures into a SubmitResult. The endpoint is resolved once at construction. SubmitAsync posts a
 * JSON payload and reads the body. On an error status it prefers the server's own message over a
 * generic one built from the status code; on success it requires a non-blank TicketNo.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using A;
using Reporting.Models;

namespace Pelnovo.Support;

/// <summary>
/// 向官网提交用户反馈。
///
/// 请求里带着的邮箱只用于回复。
/// 提交失败时，用户还可以「复制诊断摘要」到官网的反馈表单提交，两条路互为兜底。
/// </summary>
public sealed class FeedbackClient : IFeedbackClient
{
    /// <summary>
    /// One static client is shared by all instances and reused across calls. Its 15-second timeout
    /// applies to each request and surfaces as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly string _endpoint;

    public FeedbackClient()
    {
        _endpoint = ApiBase.Resolve();
    }

    /// <summary>反馈服务的地址；为空时视为未配置。</summary>
    public string Endpoint => _endpoint;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(Endpoint);

    public async Task<SubmitResult> SubmitAsync(
        BugReport request, CancellationToken cancellationToken = default)
    {
        // An anonymous object whose property names become the JSON field names. The source field
        // is always pelnovo.
        var payload = new
        {
            source = "pelnovo",
            kind = request.Kind,
            email = request.Email,
            version = request.Version,
            steps = request.Steps,
            expect = request.Expect,
            diagnostic = request.Diagnostic,
            environment = request.Environment
        };

        // A TaskCanceledException raised by the caller's own token is not caught below and reaches
        // the caller; only the client's internal timeout is turned into a result.
        try
        {
            using var response = await Http.PostAsJsonAsync(
                $"{Endpoint}/api/public/feedback", payload, cancellationToken);

            // The body is read before the status check so an error response can still supply its
            // message.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return SubmitResult.CreateFailure(
                    ExtractServerMessage(text)
                    ?? $"提交失败（服务器返回 {(int)response.StatusCode}），请稍后重试");
            }

            // Case-insensitive matching lets a camelCase field bind to TicketNo.
            var body = JsonSerializer.Deserialize<FeedbackResponse>(text, FeedbackJson);
            if (body is null || string.IsNullOrWhiteSpace(body.TicketNo))
            {
                return SubmitResult.CreateFailure("服务器返回的数据无法识别，请稍后重试");
            }

            return SubmitResult.CreateSuccess(body.TicketNo);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient 的超时在内部取消，表现为 TaskCanceledException。
            return SubmitResult.CreateFailure("提交超时，请检查网络后重试");
        }
        catch (HttpRequestException)
        {
            return SubmitResult.CreateFailure(
                "无法连接服务器，请检查网络后重试；也可以点「复制诊断摘要」，到官网的反馈表单提交");
        }
        catch (JsonException)
        {
            return SubmitResult.CreateFailure("服务器返回的数据无法识别，请稍后重试");
        }
    }

    /// <summary>
    /// 拆出服务器返回的 message。失败时不回退到原文——那会把状态码当成提示文字念出来。
    /// </summary>
    private static string? ExtractServerMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            // Only a top-level JSON object with a non-blank message yields text. Arrays, other
            // shapes or a missing property give null, so the caller falls back to the status-code
            // message.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message))
            {
                var value = message.GetString();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        catch (JsonException)
        {
            // 不是合法 JSON，不拿原文当提示。
        }

        return null;
    }

    private static readonly JsonSerializerOptions FeedbackJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private sealed class FeedbackResponse
    {
        public string? TicketNo { get; set; }
        public string? Message { get; set; }
    }
}
