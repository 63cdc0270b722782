/*
 * Keeps a SignalR connection to the print hub alive and serves the commands the hub sends over it.
 * Each handler registered on the connection runs a local action (print job, printer scan, verify,
 * log tail, restart, update) and sends its result back with a matching Report call, logging
 * instead of rethrowing if that send fails. ExecuteAsync registers every handler before its
 * polling loop first starts the connection; the loop then checks the state every 5 seconds,
 * restarts a disconnected connection and sends the Windows print queue list once per started
 * connection. A separate task checks for updates periodically, and _lastConnectedUtc, set on start
 * and on reconnect, lets the Closed handler spot a close that comes right after connecting.
 */
using System.Net.Sockets;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Serilog;

namespace Dorvovia.PrintAgent;

/// <summary>
/// BackgroundService: connects via SignalR to the PrintHub, executes the print jobs it receives
/// and answers the Admin requests (printer scan, verify, logs, restart, update).
/// </summary>
public class Worker : BackgroundService
{
    private readonly AgentOptions _opt;
    private readonly IConfiguration _config;
    private readonly PrintExecutor _executor;
    private readonly AgentUpdater _updater;
    private readonly ILogger<Worker> _logger;
    /// <summary>
    /// Built in ExecuteAsync and null until then, which is why ReportUpdate checks it before use.
    /// </summary>
    private HubConnection? _conn;

    /// <summary>Ultima volta che il canale è risultato connesso — per diagnosticare chiusure rapide.</summary>
    private DateTime _lastConnectedUtc;

    public Worker(IOptions<AgentOptions> opt, IConfiguration config, PrintExecutor executor,
        AgentUpdater updater, ILogger<Worker> logger)
    {
        _opt = opt.Value;
        _config = config;
        _executor = executor;
        _updater = updater;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both values are required; without them the method returns at once, so neither the
        // connection nor the auto-update loop is started.
        if (string.IsNullOrWhiteSpace(_opt.HubUrl) || string.IsNullOrWhiteSpace(_opt.AgentToken))
        {
            _logger.LogError("Agent:HubUrl e Agent:AgentToken sono obbligatori in appsettings.json");
            return;
        }

        // The three headers go with every connect; the version falls back to "0.0.0" when the
        // assembly carries none. Automatic reconnect retries after 0, 2, 5, 10 and 30 seconds and
        // then gives up, leaving the state Disconnected so the polling loop below calls StartAsync
        // again.
        _conn = new HubConnectionBuilder()
            .WithUrl(_opt.HubUrl, options =>
            {
                options.Headers["X-Agent-Token"] = _opt.AgentToken;
                options.Headers["X-Agent-Version"] = typeof(Worker).Assembly.GetName().Version?.ToString() ?? "0.0.0";
                options.Headers["X-Agent-Machine"] = _opt.MachineName;
            })
            .WithAutomaticReconnect([
                TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)
            ])
            .Build();

        // Runs the job, then reports its outcome keyed by JobId; if that report fails it is only
        // logged and not retried, so the hub gets no result for the job.
        _conn.On<PrintJobMessage>("ExecuteJob", async msg =>
        {
            _logger.LogInformation("Job ricevuto {JobId} → {Provider} @ {Ip}:{Port}", msg.JobId, msg.Provider, msg.IpAddress, msg.Port);
            var outcome = await _executor.ExecuteAsync(msg, stoppingToken);
            try
            {
                await _conn.InvokeAsync("ReportJobResult",
                    new
                    {
                        jobId = msg.JobId,
                        success = outcome.Success,
                        fiscalDocNumber = outcome.FiscalDocNumber,
                        errorMessage = outcome.ErrorMessage
                    }, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Impossibile riportare esito job {JobId}", msg.JobId);
            }
        });

        // A failed scan is reported as an empty list, so the hub still receives a
        // ReportDiscoveredPrinters reply.
        _conn.On("RequestScanPrinters", async () =>
        {
            _logger.LogInformation("Scansione stampanti richiesta da Admin");
            List<DiscoveredPrinter> found;
            try
            {
                // LanScanBudgetMs is handed to the scan as its time budget in milliseconds.
                found = await PrinterDiscovery.ScanAsync(_opt.LanScanBudgetMs, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Scansione stampanti fallita");
                found = [];
            }

            try
            {
                await _conn.InvokeAsync("ReportDiscoveredPrinters",
                    new
                    {
                        printers = found.Select(p => new
                        {
                            queueName = p.QueueName,
                            location = p.Location,
                            ipAddress = p.IpAddress,
                            label = p.Label
                        }).ToList()
                    }, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Impossibile riportare stampanti trovate");
            }
        });

        _conn.On("RequestVerify", async () =>
        {
            _logger.LogInformation("Verifica remota richiesta da Admin");
            var result = await AgentDiagnostics.RunVerifyAsync(_config, _opt, stoppingToken);
            try
            {
                // The agent version is read the same way as for the X-Agent-Version header.
                await _conn.InvokeAsync("ReportVerifyResult",
                    new
                    {
                        machineName = result.MachineName,
                        agentVersion = typeof(Worker).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                        ok = result.Ok,
                        hubReachable = result.HubReachable,
                        hubError = result.HubError,
                        printers = result.Printers.Select(p => new { endpoint = p.Endpoint, reachable = p.Reachable, error = p.Error })
                            .ToList()
                    },
                    stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Impossibile riportare esito verifica remota");
            }
        });

        _conn.On<int>("RequestLogs", async tailKb =>
        {
            // Clamp keeps the request between 8 and 256 KB, then converts to bytes: a request of 0
            // reads 8192 bytes, 64 reads 65536, 1000 reads 262144.
            var tail = Math.Clamp(tailKb, 8, 256) * 1024;
            _logger.LogInformation("Log remoti richiesti da Admin (tail {Kb}KB)", tail / 1024);
            var (log, path, available) = AgentDiagnostics.ReadLogTail(tail);
            try
            {
                await _conn.InvokeAsync("ReportLogs", new { log, path, available }, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Impossibile riportare log remoti");
            }
        });

        _conn.On("RequestRestart", () =>
        {
            _logger.LogWarning("Riavvio remoto richiesto da Admin");
            // Outside a Windows service the request is only logged and the agent keeps running.
            if (WindowsServiceHelpers.IsWindowsService())
            {
                // Usciamo con codice != 0: Windows applica la recovery del servizio.
                Environment.Exit(1);
            }
            else
            {
                _logger.LogWarning("Riavvio ignorato: non in esecuzione come servizio Windows");
            }

            return Task.CompletedTask;
        });

        _conn.On("RequestUpdate", async () =>
        {
            _logger.LogInformation("Aggiornamento richiesto da Admin");
            UpdateOutcome outcome;
            try
            {
                // manual: l'aggiornamento è stato richiesto esplicitamente da Admin.
                outcome = await _updater.CheckAndUpdateAsync(manual: true, ct: stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Aggiornamento richiesto da Admin fallito");
                // An exception becomes a failed UpdateOutcome carrying its message, so the hub
                // still gets a ReportUpdateResult.
                outcome = new UpdateOutcome(false, null, ex.Message);
            }

            try
            {
                await _conn.InvokeAsync("ReportUpdateResult",
                    new { success = outcome.Success, newVersion = outcome.NewVersion, error = outcome.Error },
                    stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Impossibile riportare esito aggiornamento");
            }
        });

        _conn.Reconnected += id =>
        {
            // Refreshing the timestamp here makes the Closed check measure from the latest
            // connect, not the first one.
            _lastConnectedUtc = DateTime.UtcNow;
            _logger.LogInformation("Riconnesso a PrintHub: {Id}", id);
            return Task.CompletedTask;
        };

        _conn.Closed += err =>
        {
            // A close less than 3 seconds after the last connect gets the bad-token hint:
            // connected at 10:00:00 and closed at 10:00:02 gives 2 < 3. A default timestamp means
            // no connect has happened yet, so the plain warning is logged.
            if (_lastConnectedUtc != default && (DateTime.UtcNow - _lastConnectedUtc).TotalSeconds < 3)
            {
                _logger.LogWarning("Connessione PrintHub chiusa subito dopo il collegamento: token agent errato? " +
                                   "Rigenera il token in Admin → Stampanti e riavvia il servizio. ({Err})",
                    err?.Message);
            }
            else
            {
                _logger.LogWarning(err, "Connessione PrintHub chiusa");
            }

            return Task.CompletedTask;
        };

        // Background loop: aggiornamento automatico periodico — controlla una release nuova e, se c'è,
        // la installa.
        _ = Task.Run(() => AutoUpdateLoopAsync(stoppingToken), CancellationToken.None);

        // Reset only when the loop restarts a Disconnected connection, so an automatic reconnect
        // leaves it true and sends no second queue list.
        bool spoolerReportedForConn = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Connecting and Reconnecting states are left alone, so this loop does not compete
                // with the automatic reconnect.
                if (_conn.State == HubConnectionState.Disconnected)
                {
                    spoolerReportedForConn = false;
                    _logger.LogInformation("Connessione a {Url}…", _opt.HubUrl);
                    await _conn.StartAsync(stoppingToken);
                    _lastConnectedUtc = DateTime.UtcNow;
                    _logger.LogInformation("Connesso. ConnectionId={Id}", _conn.ConnectionId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Connessione fallita, ritento tra 10s");
                // A failed start waits 10 seconds instead of the normal 5-second poll before
                // trying again.
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                continue;
            }

            // Una volta sola per connessione: report code di stampa Windows (niente scan LAN 254 host).
            if (!spoolerReportedForConn && _conn.State == HubConnectionState.Connected)
            {
                spoolerReportedForConn = true;
                // Sent on the thread pool so the polling loop is not held up; the current
                // connection object is passed in.
                _ = Task.Run(() => ReportSpoolerAsync(_conn, stoppingToken), CancellationToken.None);
            }

            // Poll interval: once automatic reconnect has given up, a dropped connection is
            // restarted within about 5 seconds.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }

        // Disposing stops the connection once the stopping token has ended the loop.
        if (_conn is not null)
            await _conn.DisposeAsync();
    }

    /// <summary>
    /// Runs only when both AutoUpdateEnabled and SelfUpdate are on; otherwise it returns without
    /// any check.
    /// </summary>
    private async Task AutoUpdateLoopAsync(CancellationToken ct)
    {
        if (!_opt.AutoUpdateEnabled || !_opt.SelfUpdate)
        {
            _logger.LogInformation("Auto-update disabilitato in config: salta il controllo periodico.");
            return;
        }
        // Keeps the interval between 1 hour and one week: 0 becomes 1, 24 stays 24, 500 becomes
        // 168.
        var hours = Math.Clamp(_opt.AutoUpdateCheckHours, 1, 168);
        // Primo check dopo 2 minuti dall'avvio; poi ogni `hours` ore.
        await Task.Delay(TimeSpan.FromMinutes(2), ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var outcome = await _updater.CheckAndUpdateAsync(manual: false, ct: ct);
                // After a successful update the result is reported and the loop stops, so no later
                // periodic check runs in this process.
                if (outcome.Success)
                {
                    _logger.LogInformation("Auto-update periodico: versione {New}", outcome.NewVersion);
                    ReportUpdate(outcome, ct);
                    // Aggiornato: esce dal ciclo.
                    break;
                }

                // Errors starting with "Manifest" are not logged as warnings; any other error is,
                // and the next check follows after the interval.
                if (outcome.Error != null
                    && !outcome.Error.StartsWith("Manifest", StringComparison.Ordinal))
                {
                    _logger.LogWarning("Auto-update periodico: {Err}", outcome.Error);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; other exceptions are logged below and the next check
                // still happens.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto-update periodico fallito (prossimo check tra {Hours}h)", hours);
            }

            await Task.Delay(TimeSpan.FromHours(hours), ct);
        }
    }

    private void ReportUpdate(UpdateOutcome outcome, CancellationToken ct)
    {
        // Copied into a local so the queued send uses the same connection whose state was checked
        // here.
        var conn = _conn;
        // If there is no connection or it is not Connected, the result is dropped without being
        // sent.
        if (conn is null || conn.State != HubConnectionState.Connected) return;
        // Sent on the thread pool so the caller can leave its loop without waiting for the send.
        _ = Task.Run(async () =>
        {
            try
            {
                await conn.InvokeAsync("ReportUpdateResult",
                    new { success = outcome.Success, newVersion = outcome.NewVersion, error = outcome.Error }, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Impossibile riportare esito auto-update");
            }
        }, CancellationToken.None);
    }
    /// <summary>
    /// Enumerates the Windows print queues and sends them with the same message name and field
    /// shape as the Admin-requested scan. On other systems it returns without sending. A failure is
    /// only logged, so the list is not sent again until a new connection is started.
    /// </summary>
    private async Task ReportSpoolerAsync(HubConnection conn, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            var found = PrinterDiscovery.EnumerateSpoolerQueues();
            await conn.InvokeAsync("ReportDiscoveredPrinters",
                new { printers = found.Select(p => new {
                        queueName = p.QueueName, location = p.Location, ipAddress = p.IpAddress, label = p.Label
                    }).ToList() }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Report code Windows non inviato");
        }
    }
}
