/*
 * Fetches a per-channel JSON manifest over HTTP. When the manifest names a version newer than this
 * assembly, it downloads the Setup executable to a temp folder and requires its SHA-256 to match
 * the manifest. It then writes the agent token to a file beside the Setup and launches the Setup
 * silently. CheckAndUpdateAsync drives the sequence: config gates, manifest fetch with a stable
 * fallback, version comparison through NormalizeVersion, then DownloadFileAsync and
 * ComputeSha256Async. Fetch, download and launch errors are caught and reported through the
 * returned UpdateOutcome.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dorvovia.PrintAgent;

/// <summary>
/// Auto-update silenzioso del PrintAgent: legge il manifest pubblico
/// <c>/downloads/printagent-&lt;channel&gt;.json</c>, confronta la versione col build corrente,
/// scarica il Setup, ne verifica lo SHA-256 (obbligatorio nel manifest) e lo avvia in-place.
/// </summary>
public sealed class AgentUpdater
{
    /// <summary>
    /// A single client shared by every instance and call; its 30-second timeout applies to both
    /// manifest and Setup requests.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Static, so it is shared across instances; it is set only when a newer version is found.
    /// </summary>
    private static DateTime _lastCheckUtc = DateTime.MinValue;
    private readonly AgentOptions _opt;
    private readonly ILogger<AgentUpdater> _logger;

    public AgentUpdater(IOptions<AgentOptions> opt, ILogger<AgentUpdater> logger)
    { _opt = opt.Value; _logger = logger; }

    /// <summary>
    /// Read from this assembly's version; when it is null, CheckAndUpdateAsync stops before
    /// fetching anything.
    /// </summary>
    public Version? CurrentVersion => typeof(AgentUpdater).Assembly.GetName().Version;

    /// <summary>
    /// Channel is the channel that was requested, not a value read from the JSON; Sha256 is null
    /// when the manifest lacks that property.
    /// </summary>
    private sealed record UpdateManifest(string Version, string SetupUrl, string? Sha256, string? Channel);

    /// <summary>
    /// Verifica il manifest e, se c'è una versione più nuova, scarica e avvia il Setup.
    /// </summary>
    public async Task<UpdateOutcome> CheckAndUpdateAsync(bool manual, Action<double>? onDownloadProgress = null,
                                                         CancellationToken ct = default)
    {
        // All three gates must pass: updates enabled, running on Windows, and an explicit
        // SelfUpdate confirmation.
        if (!_opt.AutoUpdateEnabled)
            return new UpdateOutcome(false, null, "AutoUpdate disabilitato (Agent:AutoUpdateEnabled=false).");
        if (!OperatingSystem.IsWindows())
            return new UpdateOutcome(false, null, "Auto-update solo su Windows.");
        if (!_opt.SelfUpdate)
            return new UpdateOutcome(false, null, "SelfUpdate non confermato in config (Agent:SelfUpdate=true).");

        var current = CurrentVersion;
        if (current is null) return new UpdateOutcome(false, null, "Versione corrente non leggibile.");

        // The configured channel is tried first, with stable as the fallback. For example, "beta"
        // fetches printagent-beta.json and, if that throws, printagent-stable.json. Distinct
        // ignores case, so a configured "Stable" gives a single attempt.
        var channels = string.IsNullOrWhiteSpace(_opt.AutoUpdateChannel)
            ? new[] { "stable" } : new[] { _opt.AutoUpdateChannel, "stable" };
        UpdateManifest? manifest = null;
        Exception? lastError = null;
        foreach (var channel in channels.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            { manifest = await FetchManifestAsync(channel, ct); break; }
            catch (Exception ex) { lastError = ex; _logger.LogWarning(ex, "Manifest update non leggibile (canale {Channel})", channel); }
        }
        // Reached only when every channel threw; the message comes from the last failure.
        if (manifest is null)
            return new UpdateOutcome(false, null, $"Manifest non raggiungibile: {lastError?.Message}");

        if (!Version.TryParse(NormalizeVersion(manifest.Version), out var latest))
            return new UpdateOutcome(false, null, $"Versione manifest non valida: {manifest.Version}");
        if (latest <= current)
            return new UpdateOutcome(false, _opt.AutoUpdateChannel is null ? null : manifest.Version, null);

        _lastCheckUtc = DateTime.UtcNow;
        _logger.LogInformation("Nuova versione PrintAgent {Latest} (corrente {Current}): scarico il Setup.", latest, current);

        // The temp folder is fixed; the file name carries the version, and FileMode.Create
        // overwrites any leftover from an earlier attempt.
        var tmpDir = Path.Combine(Path.GetTempPath(), "dorvovia-printagent-update");
        Directory.CreateDirectory(tmpDir);
        var setupPath = Path.Combine(tmpDir, $"DorvoviaPrintAgent-Setup-{latest}.exe");
        var tokenFile = Path.Combine(tmpDir, "agent-token.txt");

        try
        {
            await DownloadFileAsync(manifest.SetupUrl, setupPath, onDownloadProgress, ct);

            // The hash is mandatory: a mismatch or a missing sha256 deletes the download and
            // aborts before anything is launched. The expected value is trimmed and compared
            // ignoring case against the lowercase hex from ComputeSha256Async.
            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                var actual = await ComputeSha256Async(setupPath, ct);
                if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(setupPath);
                    return new UpdateOutcome(false, manifest.Version,
                        $"Hash Setup non corrispondente (atteso {manifest.Sha256}, trovato {actual}). Update annullato.");
                }
            }
            else
            {
                _logger.LogWarning("Manifest senza sha256: update annullato (canale {Channel}).", manifest.Channel ?? "?");
                TryDelete(setupPath);
                return new UpdateOutcome(false, manifest.Version, "Hash Setup assente nel manifest (sha256). Update annullato.");
            }

            // The Setup receives the token through a file path in its arguments, so the file must
            // exist before the process starts. Any later exception deletes it in the catch.
            await File.WriteAllTextAsync(tokenFile, _opt.AgentToken, ct);

            var args = $"/SILENT /TokenFile=\"{tokenFile}\" /HubUrl=\"{_opt.HubUrl}\"";
            _logger.LogWarning("Avvio Setup silenzioso in-place (v{Latest}) su se stesso: il servizio si riavvia.", latest);
            // UseShellExecute is needed for the runas verb, which asks Windows to start the Setup
            // elevated. Success is returned as soon as the process is launched, without waiting
            // for it to finish.
            Process.Start(new ProcessStartInfo { FileName = setupPath, Arguments = args, UseShellExecute = true, Verb = "runas" });
            return new UpdateOutcome(true, manifest.Version, null);
        }
        catch (Exception ex) { TryDelete(setupPath); TryDelete(tokenFile); _logger.LogError(ex, "Auto-update fallito"); return new UpdateOutcome(false, manifest.Version, $"Update fallito: {ex.Message}"); }
    }

    /// <summary>
    /// If version or setupUrl is missing, GetProperty throws, and the caller treats that like an
    /// unreachable channel. A JSON null for either becomes an empty string.
    /// </summary>
    private async Task<UpdateManifest> FetchManifestAsync(string channel, CancellationToken ct)
    {
        var baseUrl = (_opt.AutoUpdateBaseUrl ?? "https://updates.example/downloads").TrimEnd('/');
        using var resp = await _http.GetAsync($"{baseUrl}/printagent-{channel}.json", ct);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        return new UpdateManifest(
            r.GetProperty("version").GetString() ?? string.Empty,
            r.GetProperty("setupUrl").GetString() ?? string.Empty,
            r.TryGetProperty("sha256", out var sha) ? sha.GetString() : null,
            channel);
    }

    private static string NormalizeVersion(string v)
    {
        v = (v ?? string.Empty).Trim().TrimStart('v', 'V');
        var parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool allNumeric = parts.All(p => int.TryParse(p, out _));
        if (parts.Length is >= 2 and <= 4 && allNumeric)
        {
            while (parts.Length < 3) parts = parts.Append("0").ToArray();
            return string.Join('.', parts.Take(3));
        }
        return v;
    }

    private async Task DownloadFileAsync(string url, string destPath, Action<double>? progress, CancellationToken ct)
    {
        // A relative setupUrl is resolved against the same base URL the manifest came from.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            var baseUrl = (_opt.AutoUpdateBaseUrl ?? "https://updates.example/downloads").TrimEnd('/');
            url = $"{baseUrl}/{url.TrimStart('/')}";
        }
        // Reading headers first and copying in 80 KB chunks keeps the whole file out of memory.
        // Progress is a fraction of Content-Length, so 40960 of 81920 bytes reports 0.5. No
        // progress is reported when the server sends no length.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[81920]; long read = 0; int n;
        while ((n = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            if (total.HasValue && total.Value > 0) progress?.Invoke((double)read / total.Value);
        }
    }

    /// <summary>
    /// Reopens the finished download with shared read and returns its SHA-256 as lowercase hex.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await sha.ComputeHashAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Best-effort cleanup that swallows any deletion error, so it cannot replace the outcome being
    /// returned.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
