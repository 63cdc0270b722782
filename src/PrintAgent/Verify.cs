/*
 * Runs a one-shot check of the agent's setup and reports each step on the console, returning 0 on
 * pass and 1 on fail. It first requires at least one appsettings*.json file in the application
 * base directory and stops with 1 if none is found. It then loads the options through
 * AgentDiagnostics and prints them with the token masked. A single RunVerifyAsync call probes the
 * hub and the printers, and its result drives both the printed outcome and the exit code.
 */
using Microsoft.Extensions.Configuration;

namespace Dorvovia.PrintAgent;

/// <summary>
/// `--verify` mode, no service install: read config + connect to hub + try TCP for each printer +
/// exit 0/1. Used for “post-install functional test” on Windows.
/// </summary>
internal static class Verify
{
    public static async Task<int> RunAsync(string[] args)
    {
        // The token handed to RunVerifyAsync is cancelled 60 seconds after this line, so all of
        // its checks must finish within that one deadline.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        try
        {
            Console.WriteLine("=== Dorvovia PrintAgent --verify ===");
            Console.WriteLine();

            // BaseDirectory: where worker.exe runs; ContentRootPath in host setup is also from here.
            var baseDir = AppContext.BaseDirectory;
            var curDir = Directory.GetCurrentDirectory();
            Console.WriteLine($"BaseDirectory (content root): {baseDir}");
            Console.WriteLine($"CurrentDirectory:             {curDir}");
            // A missing base directory yields an empty array, which lands in the fail branch below
            // instead of throwing.
            var configFiles = Directory.Exists(baseDir)
                ? Directory.GetFiles(baseDir, "appsettings*.json")
                : [];
            // This exit happens before any config is loaded or any network check runs; the finally
            // block still disposes the token source.
            if (configFiles.Length == 0)
            {
                Console.WriteLine("[FAIL] Nessun appsettings*.json trovato in BaseDirectory.");
                Console.WriteLine();
                Console.WriteLine("=== FAIL ===");
                return 1;
            }

            Console.WriteLine("File di configurazione trovati: " +
                              string.Join(", ", configFiles.Select(Path.GetFileName)));

            // The value is only printed here, and "Production" is shown when the variable is
            // unset.
            var env = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production";
            Console.WriteLine($"DOTNET_ENVIRONMENT: {env}");
            Console.WriteLine();

            var (configuration, opt) = AgentDiagnostics.LoadConfig();

            Console.WriteLine($"Agent:HubUrl       = {opt.HubUrl}");
            Console.WriteLine($"Agent:AgentToken   = {AgentDiagnostics.MaskedToken(opt.AgentToken)}");
            Console.WriteLine($"Agent:MachineName  = {opt.MachineName}");
            Console.WriteLine();

            // Pass or fail comes from result.Ok, not from this method combining the hub and
            // printer outcomes itself.
            var result = await AgentDiagnostics.RunVerifyAsync(configuration, opt, cts.Token);

            // Hub step
            if (!result.HubReachable)
            {
                Console.WriteLine($"[FAIL] Connessione al PrintHub fallita: {result.HubError}");
            }
            else
            {
                Console.WriteLine("Test connessione al PrintHub...");
                Console.WriteLine($"[OK] Connesso al PrintHub. ConnectionId={result.ConnectionId}");
            }

            Console.WriteLine();

            // Printer step
            if (result.Printers.Count == 0)
            {
                Console.WriteLine("Nessuna stampante configurata per il test (Agent:VerifyPrinters vuoto) - salto.");
            }
            else
            {
                Console.WriteLine("Test connessione TCP alle stampanti...");
                foreach (var probe in result.Printers)
                {
                    Console.WriteLine(probe.Reachable
                        ? $"[OK] {probe.Endpoint} raggiungibile."
                        : $"[FAIL] {probe.Endpoint} non raggiungibile: {probe.Error}");
                }
            }

            Console.WriteLine();
            Console.WriteLine(result.Ok ? "=== PASS ===" : "=== FAIL ===");
            return result.Ok ? 0 : 1;
        }
        finally
        {
            // There is no catch, so exceptions from loading or verifying reach the caller after
            // disposal.
            cts.Dispose();
        }
    }
}
