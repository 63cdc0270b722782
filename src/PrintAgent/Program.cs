/*
 * Builds and runs the agent host: it can run as a Windows service, logs to the console and to a
 * daily file kept for 14 days, binds the Agent section to AgentOptions and runs Worker.
 */
using Dorvovia.PrintAgent;
using Serilog;

// A --verify argument skips the host entirely and exits with the code returned by Verify.
if (args.Contains("--verify"))
    return await Verify.RunAsync(args);

// Content root = cartella dell'eseguibile: come servizio Windows la directory corrente è System32.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddWindowsService(o => o.ServiceName = "Dorvovia PrintAgent");
builder.Services.AddSerilog(log => log
    .WriteTo.Console()
    .WriteTo.File(AgentDiagnostics.LogFilePath, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14,
        shared: true));
builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));
builder.Services.AddSingleton<PrintExecutor>();
builder.Services.AddSingleton<AgentUpdater>();
builder.Services.AddHostedService<Worker>();

await builder.Build().RunAsync();
return 0;
