using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Dorvovia.PrintAgent.Tests;

/// <summary>Regole e percorsi d'errore che non richiedono il PrintHub.</summary>
public class AgentRulesTests
{
    private static readonly IOptions<AgentOptions> Settings =
        Options.Create(new AgentOptions { TcpTimeoutMs = 2000, HttpTimeoutMs = 5000 });

    private static Task<JobOutcome> Execute(string format, string body, int port = 9, string configJson = "{}") =>
        new PrintExecutor(Settings, NullLogger<PrintExecutor>.Instance)
            .ExecuteAsync(new PrintJobMessage("job-1", "receipt", "test", "127.0.0.1", port, configJson, format, body),
                CancellationToken.None);

    [Fact]
    public async Task UnknownFormatAndSpoolerOffWindowsFail()
    {
        Assert.Equal("Unsupported format: pdf", (await Execute("pdf", "")).ErrorMessage);
        var spooler = await Execute("spooler-base64", "G0A=", configJson: "{\"queueName\":\"Cassa\"}");
        Assert.False(spooler.Success);
        Assert.Equal("Windows spooler richiede Windows (agent non-Windows).", spooler.ErrorMessage);
    }

    [Theory]
    [InlineData(500, "stampante occupata")]
    [InlineData(200, "<response success=\"false\" code=\"EPTR_REC_EMPTY\" status=\"2\"></response>")]
    public async Task EposXmlPrinterErrorFails(int status, string reply)
    {
        var port = TestPorts.Free();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            Assert.Equal("/cgi-bin/fpmate.cgi", ctx.Request.Url!.AbsolutePath);
            ctx.Response.StatusCode = status;
            await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(reply));
            ctx.Response.Close();
        });

        var outcome = await Execute("epos-xml", "<printerFiscalReceipt/>", port);
        await serve;
        Assert.False(outcome.Success);
        Assert.Equal($"HTTP {status}: {reply}", outcome.ErrorMessage);
    }

    [Fact]
    public async Task EscPosToClosedOrStalledPrinterFails()
    {
        var outcome = await Execute("escpos-base64", "G0A=", TestPorts.Free());
        Assert.False(outcome.Success);
        Assert.False(string.IsNullOrEmpty(outcome.ErrorMessage));

        // Stampante che accetta la connessione e poi smette di leggere: il job deve fallire entro TcpTimeoutMs.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Server.ReceiveBufferSize = 4096;
        printer.Start();
        try
        {
            var job = Execute("escpos-base64", Convert.ToBase64String(new byte[8 * 1024 * 1024]),
                ((IPEndPoint)printer.LocalEndpoint).Port);
            Assert.Same(job, await Task.WhenAny(job, Task.Delay(15000)));
            Assert.False((await job).Success);
        }
        finally
        {
            printer.Stop();
        }
    }

    [Fact]
    public async Task VerifyReportsHubDownAndEachPrinter()
    {
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        try
        {
            var open = $"127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}";
            var closed = $"127.0.0.1:{TestPorts.Free()}";
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Agent:VerifyPrinters:0"] = open,
                ["Agent:VerifyPrinters:1"] = closed
            }).Build();
            var options = new AgentOptions
            {
                HubUrl = $"http://127.0.0.1:{TestPorts.Free()}/hubs/print", AgentToken = "t", TcpTimeoutMs = 2000
            };

            var result = await AgentDiagnostics.RunVerifyAsync(config, options, CancellationToken.None);

            Assert.False(result.HubReachable);
            Assert.NotNull(result.HubError);
            Assert.Equal([open, closed], result.Printers.Select(p => p.Endpoint));
            Assert.Equal([true, false], result.Printers.Select(p => p.Reachable));
            Assert.NotNull(result.Printers[1].Error);
            Assert.False(result.Ok);
        }
        finally
        {
            printer.Stop();
        }
    }

    [Fact]
    public async Task UpdateIsRefusedWhenDisabled()
    {
        var updater = new AgentUpdater(Options.Create(new AgentOptions { AutoUpdateEnabled = false, SelfUpdate = true }),
            NullLogger<AgentUpdater>.Instance);

        var outcome = await updater.CheckAndUpdateAsync(manual: true);

        Assert.False(outcome.Success);
        Assert.Equal("AutoUpdate disabilitato (Agent:AutoUpdateEnabled=false).", outcome.Error);
    }
}
