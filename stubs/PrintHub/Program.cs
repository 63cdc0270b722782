// Stand-in del PrintHub del back end Dorvovia (non in questo repository), scritto da ciò che l'agent chiama
// e invia: hub SignalR su /hubs/print, richieste Admin come endpoint HTTP, e due dispositivi finti
// (fpmate.cgi di una stampante fiscale Epson, stampante ESC/POS RAW su TCP). Impostazioni da riga di
// comando o ambiente: AgentToken, RawPrinterAddress (127.0.0.1), RawPrinterPort (9100), --urls.
using System.Text.Json;
using Dorvovia.PrintAgent.Stubs;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// ReportLogs porta fino a 256 KB di log: oltre il limite di default (32 KB) di SignalR.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024);
builder.Services.AddSingleton<HubState>();
builder.Services.AddHostedService<RawPrinter>();
var app = builder.Build();

app.MapHub<PrintHub>("/hubs/print");

// Lato Admin: ogni richiesta va a tutti gli agent connessi.
var admin = app.MapGroup("/admin");
admin.MapPost("/jobs", (JsonElement job, IHubContext<PrintHub> hub) => hub.Clients.All.SendAsync("ExecuteJob", job));
admin.MapPost("/scan", (IHubContext<PrintHub> hub) => hub.Clients.All.SendAsync("RequestScanPrinters"));
admin.MapPost("/verify", (IHubContext<PrintHub> hub) => hub.Clients.All.SendAsync("RequestVerify"));
admin.MapPost("/logs", (int tailKb, IHubContext<PrintHub> hub) => hub.Clients.All.SendAsync("RequestLogs", tailKb));
admin.MapPost("/restart", (IHubContext<PrintHub> hub) => hub.Clients.All.SendAsync("RequestRestart"));
admin.MapPost("/update", (IHubContext<PrintHub> hub) => hub.Clients.All.SendAsync("RequestUpdate"));
admin.MapGet("/agents", (HubState state) => state.Agents.Values);
admin.MapGet("/reports", (HubState state) => state.Reports);

// Stampante fiscale Epson: ogni scontrino ricevuto ha il numero fiscale successivo.
var receiptNumber = 0;
app.MapPost("/cgi-bin/fpmate.cgi", async (HttpRequest request, HubState state, ILogger<HubState> logger) =>
{
    var xml = await new StreamReader(request.Body).ReadToEndAsync();
    var number = Interlocked.Increment(ref receiptNumber);
    logger.LogInformation("fpmate.cgi: scontrino {Number} ({Length} caratteri)", number, xml.Length);
    state.Add("FiscalReceipt", new { number, xml });
    return Results.Text($"<response success=\"true\" code=\"\" status=\"0\"><addInfo>" +
        $"<fiscalReceiptNumber>{number}</fiscalReceiptNumber></addInfo></response>", "text/xml");
});

app.Run();
