// Stand-in for the maker's web API (the program's store, order, feedback and update-feed endpoints),
// written from the clients' calls for local runs and tests. It binds to 127.0.0.1 only.
//   dotnet StoreServer.dll [--port 5080] [--updates <folder>] [--parent-pid <pid>]
// The update folder holds latest.json ({"latest":"1.2.0","notes":"..."}) and package.zip.
// Orders answer unpaid unless a caller has set one paid through POST /test/orders.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{app.Configuration["port"] ?? "5080"}");

// Stops with the process that started it (a test run), so no server outlives it.
if (int.TryParse(app.Configuration["parent-pid"], out var parentPid))
{
    var parent = Process.GetProcessById(parentPid);
    _ = parent.WaitForExitAsync().ContinueWith(_ => app.StopAsync());
}

var products = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "products.json"))).RootElement;
var paidOrders = new ConcurrentDictionary<string, PaidOrder>();
var feedback = new ConcurrentQueue<JsonElement>();
var updates = app.Configuration["updates"] ?? Path.Combine(AppContext.BaseDirectory, "updates");

app.MapGet("/api/public/store/products", (string? app) =>
    Results.Json(app is not null && products.TryGetProperty(app, out var list) ? list : JsonDocument.Parse("[]").RootElement));

app.MapGet("/api/public/store/orders/latest", (string machineCode) =>
    paidOrders.TryGetValue(machineCode, out var order)
        ? Results.Json(new { order.OrderNo, status = "paid", order.AmountCents, order.ActivationCode })
        : Results.Json(new { message = "没有查到这台机器的已支付订单（本地替身服务器）。" }, statusCode: 404));

// Test-only: marks an order paid for a machine code, with the code the test supplies.
app.MapPost("/test/orders", (PaidOrder order) => paidOrders[order.MachineCode] = order);

app.MapPost("/api/public/feedback", (JsonElement report) =>
{
    feedback.Enqueue(report);
    return Results.Json(new { ticketNo = $"FB-{feedback.Count:D6}", message = "已收到" });
});

app.MapGet("/api/public/update/latest", () =>
{
    var record = Path.Combine(updates, "latest.json");
    return File.Exists(record) ? Results.Text(File.ReadAllText(record), "application/json") : Results.NotFound();
});

app.MapGet("/api/public/update/package", () =>
{
    var package = Path.Combine(updates, "package.zip");
    return File.Exists(package) ? Results.File(package, "application/zip") : Results.NotFound();
});

app.Run();

record PaidOrder(string MachineCode, string OrderNo, int AmountCents, string ActivationCode);
