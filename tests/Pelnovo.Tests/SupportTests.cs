/*
 * Tests logging, the diagnostics export, and the feedback and store clients against a server
 * process. StoreServerFixture starts this process once for the "StoreServer" collection, so the
 * tests here and in UpdateTests do not run in parallel with each other. Before the tests run, the
 * fixture sets PELNOVO_LOG_DIR and PELNOVO_API_BASE in this process's environment, and the loggers
 * and clients read them from there. A test that changes PELNOVO_API_BASE must set it back, since
 * later clients in the collection depend on it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using A;
using App.Updates;
using Pelnovo.Support;
using Reporting.Models;

namespace Pelnovo.Tests;

[Collection("StoreServer")]
public class SupportTests(StoreServerFixture server)
{
    [Fact]
    public void ConfiguredLogger_WritesRedactedLinesToTodaysFile()
    {
        // Configure runs before logging so the line lands in LogDirectory under today's file name,
        // which the test reads back next.
        LogSetup.Configure();
        // The message holds a path, an email address, and text shaped like a licence key in the
        // exception. Each must come out as <path>, <email> and <license>.
        new DiagnosticLogger().Error(@"open C:\Users\li\合同.pdf for li@example.com", new IOException("DSK1:abcdefghijklmnop"));

        var text = File.ReadAllText(Path.Combine(LogSetup.LogDirectory, LogSetup.CurrentFileName));
        Assert.Contains("|ERROR|open <path> for <email>", text);
        Assert.Contains("<license>", text);
        Assert.DoesNotContain("li@example.com", text);
        Assert.DoesNotContain("DSK1:", text);
    }

    [Fact]
    public void Exporter_SummarisesAndZipsReadmeAndMaskedLogs()
    {
        // This dated log is written straight into the log folder, bypassing the logger, so only
        // the exporter's masking can remove its path, email address and key.
        File.WriteAllText(Path.Combine(LogSetup.LogDirectory, "pelnovo-2020-01-01.log"),
            "2020-01-01 10:00:00.0000|INFO |saved D:\\客户\\报价.docx for wang@example.com key DSK1:ABCDEFGHIJKLMNOP\n");
        var exporter = new DiagnosticsExporter(new DiagnosticLogger(), new OcrReady(),
            new LicenseStore(Path.Combine(Path.GetTempPath(), $"pelnovo-licence-{Guid.NewGuid():N}.json")));

        var summary = exporter.BuildSummaryText();
        Assert.Contains("本地 OCR：已就位", summary);
        Assert.Contains("授权状态：未激活", summary);

        var bundle = exporter.Export(Directory.CreateTempSubdirectory("pelnovo-export-").FullName);
        using var zip = ZipFile.OpenRead(bundle.FilePath);
        // This reads a zip entry as text, and the "!" makes a missing entry fail the test.
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("授权状态：未激活", Read("system-info.txt"));
        Assert.Contains("脱敏", Read("README.txt"));
        // LogFileCount must equal the number of entries under "logs/".
        Assert.Equal(bundle.LogFileCount, zip.Entries.Count(e => e.FullName.StartsWith("logs/")));
        // The exported copy ends with the masked line, while the file on disk keeps its original
        // text.
        Assert.EndsWith("|INFO |saved <path> for <email> key <license>\n", Read("logs/pelnovo-2020-01-01.log"));
    }

    /// <summary>
    /// This stub reports the local OCR engine as available, which the summary line checks.
    /// </summary>
    private sealed class OcrReady : IEngineStatus
    {
        public bool IsAvailable => true;
    }

    [Fact]
    public async Task FeedbackClient_ReturnsTicketAndReportsAServerThatIsDown()
    {
        var report = new BugReport { Kind = "bug", Email = "a@b.cn", Version = "1.0.0", Steps = "open, click" };

        var sent = await new FeedbackClient().SubmitAsync(report);
        Assert.True(sent.Success, sent.Error);
        Assert.StartsWith("FB-", sent.TicketNo);

        // Nothing listens on the fresh port, and the client captures the base address when it is
        // constructed.
        Environment.SetEnvironmentVariable("PELNOVO_API_BASE", $"http://127.0.0.1:{StoreServerFixture.FreePort()}");
        var down = new FeedbackClient();
        // The variable is set back at once. The client built above still points at the dead port,
        // but later clients use the fixture server again.
        Environment.SetEnvironmentVariable("PELNOVO_API_BASE", server.BaseUrl);
        var failed = await down.SubmitAsync(report);
        Assert.False(failed.Success);
        Assert.StartsWith("无法连接服务器", failed.Error);
    }

    [Fact]
    public async Task StoreClient_ListsProductsAndFindsOnlyOrdersSetPaid()
    {
        var store = new StoreClient();

        var products = await store.GetProductsAsync();
        Assert.True(products.Success, products.Error);
        // The product list must include the yearly code with feature mask 63 and a price of 19900
        // cents.
        Assert.Contains(products.Items, p => p.Code == "pro-1y" && p.Features == 63 && p.PriceCents == 19900);

        // No order has been registered for this machine code, so the lookup fails and is not paid.
        var unpaid = await store.GetLatestOrderAsync("MC-UNPAID");
        Assert.False(unpaid.Success || unpaid.IsPaid);
        Assert.Contains("替身", unpaid.Error);

        using var http = new HttpClient();
        (await http.PostAsJsonAsync(server.BaseUrl + "/test/orders",
            new { machineCode = "MC-PAID", orderNo = "O-1", amountCents = 19900, activationCode = "CODE" })).EnsureSuccessStatusCode();
        var paid = await store.GetLatestOrderAsync("MC-PAID");
        Assert.True(paid.Success && paid.IsPaid);
        Assert.Equal(("O-1", 19900, "CODE"), (paid.OrderNo, paid.AmountCents, paid.ActivationCode));
    }

    [Fact]
    public void BuyUrl_CarriesMachineCodeAndProduct()
    {
        // The machine code is URL-escaped: "+" becomes %2B and the space becomes %20.
        Assert.EndsWith("?mc=AB%2BC%20D&product=pro-1y", new StoreClient().BuildBuyUrl("AB+C D", "pro-1y"));
    }
}

/// <summary>
/// Starts the stand-in web API (stubs/StoreServer) on a free loopback port for the tests of the
/// store, feedback and update clients, points the clients at it with PELNOVO_API_BASE, and gives
/// it an update folder. Logs go to a temp folder through PELNOVO_LOG_DIR.
/// </summary>
public sealed class StoreServerFixture : IDisposable
{
    /// <summary>
    /// This is the server process. Dispose kills it after the last test in the collection.
    /// </summary>
    private readonly Process _server;

    public string BaseUrl { get; }

    public string UpdatesDir { get; } = Directory.CreateTempSubdirectory("pelnovo-updates-").FullName;

    public StoreServerFixture()
    {
        // The log folder is set before any test calls LogSetup, so logs never go to the default
        // location.
        Environment.SetEnvironmentVariable("PELNOVO_LOG_DIR", Directory.CreateTempSubdirectory("pelnovo-logs-").FullName);
        // The server DLL path comes from an AssemblyMetadata entry named StoreServerDll. Single
        // throws if that entry is missing.
        var dll = typeof(StoreServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "StoreServerDll").Value!;
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet",
            [dll, "--port", port.ToString(), "--updates", UpdatesDir, "--parent-pid", Environment.ProcessId.ToString()]);
        // The server's default log level is raised to Warning.
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _server = Process.Start(start)!;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // The loop polls the product list every 100 ms, with a 2-second timeout per request. Once
        // i reaches 100, or the server has exited, the filter stops matching and the
        // AggregateException escapes the constructor.
        for (var i = 0; ; i++)
        {
            try
            {
                http.GetAsync(BaseUrl + "/api/public/store/products").Result.Dispose();
                break;
            }
            catch (AggregateException) when (i < 100 && !_server.HasExited)
            {
                Thread.Sleep(100);
            }
        }
        // The API base is published only after the server has answered, so no client is pointed at
        // a server that is not ready.
        Environment.SetEnvironmentVariable("PELNOVO_API_BASE", BaseUrl);
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system choose a free loopback port. Disposing the listener
        // releases it for the server or for a test to use.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

/// <summary>
/// Binds the "StoreServer" name to StoreServerFixture, so every class in the collection shares one
/// fixture instance.
/// </summary>
[CollectionDefinition("StoreServer")]
public sealed class StoreServerCollection : ICollectionFixture<StoreServerFixture>;
