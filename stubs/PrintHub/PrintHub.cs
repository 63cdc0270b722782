// Stand-in del PrintHub del back end Dorvovia (non in questo repository): hub, stato e stampante RAW.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace Dorvovia.PrintAgent.Stubs;

public sealed record AgentInfo(string ConnectionId, string Machine, string Version);

public sealed record Report(string Kind, DateTime ReceivedUtc, object Data);

/// <summary>Agent connessi e tutto ciò che hanno riportato, in ordine di arrivo.</summary>
public sealed class HubState
{
    private readonly List<Report> _reports = [];

    public ConcurrentDictionary<string, AgentInfo> Agents { get; } = new();

    public Report[] Reports
    {
        get { lock (_reports) return _reports.ToArray(); }
    }

    public void Add(string kind, object data)
    {
        lock (_reports) _reports.Add(new Report(kind, DateTime.UtcNow, data));
    }
}

public sealed class PrintHub(HubState state, IConfiguration config, ILogger<PrintHub> logger) : Hub
{
    public override Task OnConnectedAsync()
    {
        var headers = Context.GetHttpContext()!.Request.Headers;
        var machine = headers["X-Agent-Machine"].ToString();
        if (headers["X-Agent-Token"] != config["AgentToken"])
        {
            logger.LogWarning("Token agent errato da {Machine}: connessione chiusa", machine);
            Context.Abort();
            return Task.CompletedTask;
        }

        state.Agents[Context.ConnectionId] = new AgentInfo(Context.ConnectionId, machine, headers["X-Agent-Version"].ToString());
        logger.LogInformation("Agent connesso: {Machine} ({Id})", machine, Context.ConnectionId);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (state.Agents.TryRemove(Context.ConnectionId, out var agent))
            logger.LogInformation("Agent disconnesso: {Machine} ({Id})", agent.Machine, Context.ConnectionId);
        return Task.CompletedTask;
    }

    public void ReportJobResult(JsonElement result) => Keep(nameof(ReportJobResult), result);
    public void ReportDiscoveredPrinters(JsonElement result) => Keep(nameof(ReportDiscoveredPrinters), result);
    public void ReportVerifyResult(JsonElement result) => Keep(nameof(ReportVerifyResult), result);
    public void ReportLogs(JsonElement result) => Keep(nameof(ReportLogs), result);
    public void ReportUpdateResult(JsonElement result) => Keep(nameof(ReportUpdateResult), result);

    private void Keep(string kind, JsonElement result)
    {
        logger.LogInformation("{Kind} da {Id}: {Result}", kind, Context.ConnectionId, result.GetRawText());
        state.Add(kind, result.Clone());
    }
}

/// <summary>Stampante ESC/POS RAW: ascolta su TCP e tiene i byte ricevuti da ogni connessione.</summary>
public sealed class RawPrinter(HubState state, IConfiguration config, ILogger<RawPrinter> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Parse(config["RawPrinterAddress"] ?? "127.0.0.1"),
            int.Parse(config["RawPrinterPort"] ?? "9100"));
        listener.Start();
        logger.LogInformation("Stampante RAW in ascolto su {Endpoint}", listener.LocalEndpoint);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken);
                _ = ReceiveAsync(client, stoppingToken);
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task ReceiveAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            var remote = client.Client.RemoteEndPoint?.ToString();
            var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes, ct);
            // Le sonde della scansione (connect e chiudi) non mandano nulla: niente da stampare.
            if (bytes.Length == 0) return;
            logger.LogInformation("Stampante RAW: {Length} byte da {Remote}", bytes.Length, remote);
            state.Add("RawPrint", new { remote, base64 = Convert.ToBase64String(bytes.ToArray()) });
        }
    }
}
