/*
 * Result shapes for store API calls, each with a success flag and an optional error.
 * ProductListResult.Ok is the only factory that sets Success, so every Fail result reads as
 * unsuccessful.
 */
namespace A;

/// <summary>调用官网公开 API 的客户端基类。</summary>
public abstract class ApiClientBase
{
}

/// <summary>商品列表查询结果。</summary>
public sealed class ProductListResult
{
    public bool Success { get; init; }

    public string? Error { get; init; }

    public IReadOnlyList<LicenseDefinition> Items { get; init; } = [];

    public static ProductListResult Ok(IReadOnlyList<LicenseDefinition> items) => new() { Success = true, Items = items };

    public static ProductListResult Fail(string error) => new() { Error = error };
}

/// <summary>按机器码查最近一笔订单的结果；成功时 Error 带服务器的提示。</summary>
public sealed class OrderLookupResult
{
    public bool Success { get; init; }

    public string OrderNo { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public int AmountCents { get; init; }

    public string? ActivationCode { get; init; }

    public string? Error { get; init; }

    /// <summary>订单状态为 paid 即已付款。</summary>
    public bool IsPaid => string.Equals(Status, "paid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fail leaves Status empty, so IsPaid is false. IsPaid ignores case, so PAID also counts as
    /// paid.
    /// </summary>
    public static OrderLookupResult Fail(string error) => new() { Error = error };
}
