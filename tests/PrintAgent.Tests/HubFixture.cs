using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Dorvovia.PrintAgent.Tests;

internal static class TestPorts
{
    /// <summary>Una porta libera (e quindi chiusa) su 127.0.0.1.</summary>
    public static int Free()
    {
        // Port 0 lets the OS pick a free port. After Stop nothing listens on it, which
        // ClosedPrinter relies on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Agent o stand-in avviato come processo dal suo output di build accanto ai test; ne tiene l'output.</summary>
public sealed class TestProcess : IDisposable
{
    private readonly StringBuilder _output = new();

    public TestProcess(string dll, Dictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        Process = Process.Start(start)!;
        // Handlers run on separate threads, hence the lock. At end of stream e.Data is null and
        // only a newline is appended.
        Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public Process Process { get; }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public int WaitForExit()
    {
        Assert.True(Process.WaitForExit(60_000), "il processo non è terminato entro 60 s");
        // The timed WaitForExit above can return before the async output handlers finish, so this
        // untimed call is needed or Output may lack the last lines.
        Process.WaitForExit(); // svuota stdout/stderr
        return Process.ExitCode;
    }

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill(entireProcessTree: true);
        Process.WaitForExit();
        Process.Dispose();
    }
}

/// <summary>Lo stand-in del PrintHub e un agent connesso, avviati una volta per tutti i test end-to-end.</summary>
public sealed class HubFixture : IAsyncLifetime
{
    public const string Token = "token-di-prova-0123456789";
    public const string Machine = "cassa-test";
    public const string RawPrinter = "127.0.0.1:9100";

    public int HubPort { get; } = TestPorts.Free();
    public string ClosedPrinter { get; } = $"127.0.0.1:{TestPorts.Free()}";
    public HttpClient Admin { get; private set; } = null!;
    public TestProcess Agent { get; private set; } = null!;
    private TestProcess _stub = null!;

    public async Task InitializeAsync()
    {
        Admin = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{HubPort}") };
        // 0.0.0.0: la stampante RAW risponde anche su 10.99.0.1 e 10.99.0.2 (namespace di tests/run).
        _stub = new TestProcess("PrintHub.dll", new() { ["AgentToken"] = Token, ["RawPrinterAddress"] = "0.0.0.0" },
            "--urls", $"http://127.0.0.1:{HubPort}");
        // Poll until the hub answers, so the agent's first connection attempt isn't refused.
        await Until(async () => (await Admin.GetAsync("/admin/agents")).IsSuccessStatusCode);
        Agent = StartAgent(Token, Machine, RawPrinter, ClosedPrinter);
        // The agent counts as ready only once the hub lists its machine name.
        await Until(async () => (await Admin.GetStringAsync("/admin/agents")).Contains(Machine));
    }

    public TestProcess StartAgent(string token, string machine, params string[] verifyPrinters) =>
        new("PrintAgent.dll", AgentEnvironment(token, machine, verifyPrinters));

    public Dictionary<string, string> AgentEnvironment(string token, string machine, params string[] verifyPrinters)
    {
        var environment = new Dictionary<string, string>
        {
            ["Agent__HubUrl"] = $"http://127.0.0.1:{HubPort}/hubs/print",
            ["Agent__AgentToken"] = token,
            ["Agent__MachineName"] = machine
        };
        for (var i = 0; i < verifyPrinters.Length; i++)
            environment[$"Agent__VerifyPrinters__{i}"] = verifyPrinters[i];
        return environment;
    }

    /// <summary>Il primo report di quel tipo (e che soddisfa <paramref name="match"/>) in GET /admin/reports.</summary>
    public async Task<JsonElement> WaitForReport(string kind, Func<JsonElement, bool>? match = null)
    {
        JsonElement found = default;
        await Until(async () =>
        {
            using var reports = JsonDocument.Parse(await Admin.GetStringAsync("/admin/reports"));
            foreach (var report in reports.RootElement.EnumerateArray())
            {
                var data = report.GetProperty("data");
                // A null match accepts the first report of that kind.
                if (report.GetProperty("kind").GetString() != kind || !(match?.Invoke(data) ?? true)) continue;
                // Clone the element because the JsonDocument is disposed when the lambda returns,
                // which would invalidate the original.
                found = data.Clone();
                return true;
            }
            return false;
        });
        return found;
    }

    public static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                if (await condition()) return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline)
            {
                // stand-in non ancora in ascolto
            }

            Assert.True(DateTime.UtcNow < deadline, "condizione non raggiunta entro 30 s");
            await Task.Delay(200);
        }
    }

    public Task DisposeAsync()
    {
        Agent.Dispose();
        _stub.Dispose();
        Admin.Dispose();
        return Task.CompletedTask;
    }
}
