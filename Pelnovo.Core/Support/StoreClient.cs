/*
 * Talks to the public store endpoints to list products and look up the latest paid order for a
 * machine code, and builds the purchase-page link. The constructor fixes the API base (via
 * ApiBase) and the buy page once per instance. Both lookups share one static HttpClient and turn
 * non-success status codes, timeouts, connection errors and unreadable JSON into Fail results
 * carrying a user-facing message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using A;

namespace Pelnovo.Support;

/// <summary>
/// 连 /api/public/store/* 公开端点：拉商品列表、查订单。
///
/// 兜底：只要后端地址没配，本类 <see cref="IsConfigured" /> 为 false。
/// </summary>
public sealed class StoreClient : ApiClientBase
{
    // 「去官网购买」兜底落地页。
    private const string BuyPageFallback = "https://store.example/buy.html";

    /// <summary>
    /// One shared client for all instances; its 12-second timeout surfaces as a
    /// TaskCanceledException, which the methods below report as a timeout.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    private readonly string endpoint;
    private readonly string buyPage;

    public StoreClient()
    {
        endpoint = ApiBase.Resolve();
        buyPage = ResolveBuyPage();
    }

    public string Endpoint => endpoint;

    /// <summary>
    /// False when the resolved base is blank, e.g. PELNOVO_API_BASE set to "/", which Normalize
    /// reduces to an empty string.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Endpoint);

    /// <summary>拼出带机器码（及可选商品）的官网购买页地址。</summary>
    public string BuildBuyUrl(string machineCode, string productCode = null)
    {
        // Example: machine code "AB 1" with product "pro" gives "mc=AB%201&product=pro".
        var query = "mc=" + Uri.EscapeDataString(machineCode);
        if (!string.IsNullOrWhiteSpace(productCode))
        {
            query = query + "&product=" + Uri.EscapeDataString(productCode);
        }
        // Appends with "&" when the page already has a query string, so "buy.html?lang=en" becomes
        // "buy.html?lang=en&mc=...".
        var separator = buyPage.Contains('?') ? "&" : "?";
        return buyPage + separator + query;
    }

    /// <summary>
    /// 官网购买页地址。优先级：环境变量 PELNOVO_BUY_PAGE → 程序目录的 api-base.txt 的备用行（第 2 行）→ 兜底常量。
    /// </summary>
    private static string ResolveBuyPage()
    {
        var env = Environment.GetEnvironmentVariable("PELNOVO_BUY_PAGE");
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "api-base.txt");
            if (File.Exists(file))
            {
                // This is the same file ApiBase reads: its first qualifying line is the API base,
                // and the second qualifying line, if present, is the buy page; with only one line
                // the fallback is used.
                var lines = File.ReadLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
                if (lines.Count > 1) return lines[1];
            }
        }
        catch
        {
            // 读不到就用内置兜底
        }
        return BuyPageFallback;
    }

    /// <summary>从服务端错误响应里取出 message 字段；取不到返回 null。</summary>
    private static string StoreErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only an object root with a "message" property yields text; arrays, other shapes,
            // blank messages and malformed JSON all give null.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("message", out var message))
            {
                var text = message.GetString();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

    /// <summary>按机器码查询最近一笔订单及其授权码。</summary>
    public async Task<OrderLookupResult> GetLatestOrderAsync(string machineCode, CancellationToken ct = default)
    {
        try
        {
            var url = Endpoint + "/api/public/store/orders/latest"
                      + "?machineCode=" + Uri.EscapeDataString(machineCode)
                      + "&app=" + Uri.EscapeDataString("pelnovo");
            using var resp = await Http.GetAsync(url, ct);

            // A 404 means no paid order was found; the server's own message is preferred over the
            // generic hint so its wording reaches the user.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                var nfBody = await resp.Content.ReadAsStringAsync(ct);
                var serverMsg = StoreErrorMessage(nfBody);
                var genericNf = "没有查到这台机器的已支付订单。若刚付完款，等几秒后重试。";
                return OrderLookupResult.Fail(serverMsg ?? genericNf);
            }

            if (!resp.IsSuccessStatusCode)
            {
                return OrderLookupResult.Fail($"查询失败（服务器返回 {(int)resp.StatusCode}），请稍后重试");
            }

            var data = await resp.Content.ReadFromJsonAsync<OrderResponse>(JsonOpts, ct);

            if (data == null) return OrderLookupResult.Fail("返回的数据无法识别，请稍后重试");

            // Missing order number or status become empty strings, while the activation code may
            // stay null; the server's message is passed through even on success.
            return new OrderLookupResult
            {
                Success = true,
                OrderNo = data.OrderNo ?? string.Empty,
                Status = data.Status ?? string.Empty,
                AmountCents = data.AmountCents,
                ActivationCode = data.ActivationCode,
                Error = data.Message,
            };
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates the client timeout from caller cancellation: when ct was
            // cancelled, the exception propagates instead of becoming a Fail result.
            return OrderLookupResult.Fail("查询超时，请检查网络后重试");
        }
        catch (HttpRequestException)
        {
            return OrderLookupResult.Fail("无法连接服务器，请检查网络后重试");
        }
        catch (JsonException)
        {
            return OrderLookupResult.Fail("服务器返回的数据无法识别，请稍后重试");
        }
    }

    /// <summary>拉商品列表（含标价）。</summary>
    public async Task<ProductListResult> GetProductsAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.GetAsync(Endpoint + "/api/public/store/products?app=" + Uri.EscapeDataString("pelnovo"), ct);
            if (!resp.IsSuccessStatusCode)
            {
                return ProductListResult.Fail($"服务器返回 {(int)resp.StatusCode}，暂时无法获取商品列表");
            }
            var items = await resp.Content.ReadFromJsonAsync<List<LicenseDefinition>>(JsonOpts, ct);
            // A JSON null body yields an empty list, so a successful result never carries a null
            // list.
            return ProductListResult.Ok(items ?? new List<LicenseDefinition>());
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return ProductListResult.Fail("连接服务器超时，请检查网络后重试");
        }
        catch (HttpRequestException)
        {
            return ProductListResult.Fail("无法连接服务器，价格暂时显示不出来；点「去官网购买」仍可查看最新价格");
        }
        catch (JsonException)
        {
            return ProductListResult.Fail("服务器返回的数据无法识别，请稍后重试");
        }
    }

    /// <summary>
    /// Deserialized with case-insensitive property names, so "orderNo" or "OrderNo" both bind.
    /// </summary>
    private sealed class OrderResponse
    {
        public string OrderNo { get; set; }

        public string Status { get; set; }

        public int AmountCents { get; set; }

        public string ActivationCode { get; set; }

        public string Message { get; set; }
    }
}
