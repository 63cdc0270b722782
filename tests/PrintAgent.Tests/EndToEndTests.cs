using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace Dorvovia.PrintAgent.Tests;

/// <summary>Un test per job, dall'Admin (HTTP sullo stand-in del PrintHub) all'agent e ritorno.</summary>
public class EndToEndTests(HubFixture hub) : IClassFixture<HubFixture>
{
    private Task SendJob(string jobId, string format, int port, string body) =>
        hub.Admin.PostAsJsonAsync("/admin/jobs", new PrintJobMessage(jobId, "receipt", "test", "127.0.0.1", port, "{}", format, body));

    private Task<JsonElement> JobResult(string jobId) =>
        hub.WaitForReport("ReportJobResult", r => r.GetProperty("jobId").GetString() == jobId);

    [Fact]
    public async Task AgentConnectsWithMachineAndVersion()
    {
        var agents = await hub.Admin.GetFromJsonAsync<JsonElement>("/admin/agents");
        Assert.Contains(agents.EnumerateArray(), a => a.GetProperty("machine").GetString() == HubFixture.Machine
            && a.GetProperty("version").GetString() == typeof(Worker).Assembly.GetName().Version!.ToString());
    }

    [Fact]
    public async Task WrongTokenGetsConnectionClosed()
    {
        using var intruder = hub.StartAgent("token-sbagliato", "cassa-intrusa");
        await HubFixture.Until(() => Task.FromResult(intruder.Output.Contains("token agent errato?")));
        Assert.DoesNotContain("cassa-intrusa", await hub.Admin.GetStringAsync("/admin/agents"));
    }

    [Fact]
    public async Task EscPosJobReachesPrinterUnchanged()
    {
        byte[] bytes = [0x1B, 0x40, .. "Scontrino n. 1\n"u8, 0x00, 0xFF, 0x1D, 0x56, 0x00];
        var body = Convert.ToBase64String(bytes);
        await SendJob("escpos-1", "escpos-base64", 9100, body);

        Assert.True((await JobResult("escpos-1")).GetProperty("success").GetBoolean());
        await hub.WaitForReport("RawPrint", r => r.GetProperty("base64").GetString() == body);
    }

    [Fact]
    public async Task EposXmlJobReturnsFiscalReceiptNumber()
    {
        const string receipt = "<printerFiscalReceipt><printRecItem description=\"Caffè\" unitPrice=\"1,20\"/></printerFiscalReceipt>";
        await SendJob("epos-1", "epos-xml", hub.HubPort, receipt);

        var result = await JobResult("epos-1");
        var printed = await hub.WaitForReport("FiscalReceipt", r => r.GetProperty("xml").GetString() == receipt);
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(printed.GetProperty("number").GetInt32().ToString(), result.GetProperty("fiscalDocNumber").GetString());
    }

    [Fact]
    public async Task ScanFindsRawPrinterOnTheLan()
    {
        // Solo dentro il namespace di tests/run: lo sweep prova la porta 9100 su ogni host di ogni /24.
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
        Assert.All(addresses, u => Assert.StartsWith("10.99.0.", u.Address.ToString()));

        await hub.Admin.PostAsync("/admin/scan", null);
        var found = await hub.WaitForReport("ReportDiscoveredPrinters");
        var labels = found.GetProperty("printers").EnumerateArray().Select(p => p.GetProperty("label").GetString()).ToList();
        Assert.Contains("10.99.0.1:9100", labels);
        Assert.Contains("10.99.0.2:9100", labels);
    }

    [Fact]
    public async Task VerifyReportsHubAndEachPrinter()
    {
        await hub.Admin.PostAsync("/admin/verify", null);
        var result = await hub.WaitForReport("ReportVerifyResult");

        Assert.True(result.GetProperty("hubReachable").GetBoolean());
        Assert.Equal(HubFixture.Machine, result.GetProperty("machineName").GetString());
        var printers = result.GetProperty("printers").EnumerateArray()
            .Select(p => (p.GetProperty("endpoint").GetString(), p.GetProperty("reachable").GetBoolean()));
        Assert.Equal([(HubFixture.RawPrinter, true), (hub.ClosedPrinter, false)], printers);
        Assert.False(result.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task LogsReturnTailOfAgentLogFile()
    {
        await hub.Admin.PostAsync("/admin/logs?tailKb=1", null);
        var logs = await hub.WaitForReport("ReportLogs");

        Assert.True(logs.GetProperty("available").GetBoolean());
        Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, "logs", "printagent-"), logs.GetProperty("path").GetString());
        Assert.Contains("Log remoti richiesti da Admin (tail 8KB)", logs.GetProperty("log").GetString());
    }

    [Fact]
    public async Task RestartIsIgnoredOutsideWindowsService()
    {
        await hub.Admin.PostAsync("/admin/restart", null);
        await HubFixture.Until(() => Task.FromResult(hub.Agent.Output.Contains("Riavvio ignorato")));
        Assert.False(hub.Agent.Process.HasExited);
        Assert.Contains(HubFixture.Machine, await hub.Admin.GetStringAsync("/admin/agents"));
    }

    [Fact]
    public async Task UpdateReportsErrorOffWindows()
    {
        await hub.Admin.PostAsync("/admin/update", null);
        var result = await hub.WaitForReport("ReportUpdateResult");
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Equal("Auto-update solo su Windows.", result.GetProperty("error").GetString());
    }

    [Fact]
    public void PeriodicUpdateIsSkippedUntilSelfUpdateIsConfirmed() =>
        Assert.Contains("Auto-update disabilitato in config: salta il controllo periodico.", hub.Agent.Output);

    [Fact]
    public void VerifyModePassesAgainstHub()
    {
        using var verify = new TestProcess("PrintAgent.dll",
            hub.AgentEnvironment(HubFixture.Token, "cassa-verify", HubFixture.RawPrinter), "--verify");

        Assert.Equal(0, verify.WaitForExit());
        Assert.Contains($"Agent:AgentToken   = {AgentDiagnostics.MaskedToken(HubFixture.Token)}", verify.Output);
        Assert.DoesNotContain(HubFixture.Token, verify.Output);
        Assert.Contains($"[OK] {HubFixture.RawPrinter} raggiungibile.", verify.Output);
        Assert.Contains("=== PASS ===", verify.Output);
    }
}
