/*
 * Runs one print job by sending its payload to a printer over one of three transports, chosen by
 * the job's Format: raw bytes over a TCP socket, an XML POST over HTTP, or a raw write to a
 * Windows spooler queue. ExecuteAsync dispatches the job and turns any exception into a failed
 * JobOutcome carrying the exception's message. Timeouts come from AgentOptions and are applied per
 * call through linked cancellation tokens. A static HttpClient is shared across all instances.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Dorvovia.PrintAgent;

/// <summary>
/// Format picks the transport; Body is base64 for "escpos-base64" and "spooler-base64", raw XML
/// text for "epos-xml"; ConfigJson is read only by the spooler path.
/// </summary>
public record PrintJobMessage(
    string JobId,
    string Kind,
    string Provider,
    string IpAddress,
    int Port,
    string ConfigJson,
    string Format,
    string Body);

public class PrintExecutor
{
    private readonly AgentOptions _opt;
    private readonly ILogger<PrintExecutor> _logger;
    /// <summary>
    /// Its fixed 30 s Timeout still applies alongside the per-call HttpTimeoutMs token, so the
    /// effective limit is whichever is shorter.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public PrintExecutor(IOptions<AgentOptions> opt, ILogger<PrintExecutor> logger)
    {
        _opt = opt.Value;
        _logger = logger;
    }

    public async Task<JobOutcome> ExecuteAsync(PrintJobMessage job, CancellationToken ct)
    {
        try
        {
            // Unknown formats return a failed outcome without throwing.
            return job.Format switch
            {
                "escpos-base64" => await ExecuteEscPosAsync(job, ct),
                "epos-xml"      => await ExecuteEposXmlAsync(job, ct),
                "spooler-base64" => ExecuteSpooler(job),
                _ => new JobOutcome(false, null, "Unsupported format: " + job.Format)
            };
        }
        catch (Exception ex)
        {
            // This also catches cancellation of ct, so a caller's cancel is reported as a failed
            // outcome rather than propagated.
            _logger.LogError(ex, "Job {JobId} failed", job.JobId);
            return new JobOutcome(false, null, ex.Message);
        }
    }

    private async Task<JobOutcome> ExecuteEscPosAsync(PrintJobMessage job, CancellationToken ct)
    {
        // Invalid base64 throws a FormatException here, which ExecuteAsync reports as the job's
        // error.
        var bytes = Convert.FromBase64String(job.Body);
        using var client = new TcpClient();
        client.SendTimeout = _opt.TcpTimeoutMs;
        client.ReceiveTimeout = _opt.TcpTimeoutMs;

        // SendTimeout/ReceiveTimeout valgono solo per le chiamate sincrone: il timeout delle async è questo.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One budget covers connect, write and flush together, not each step separately.
        cts.CancelAfter(_opt.TcpTimeoutMs);

        await client.ConnectAsync(job.IpAddress, job.Port, cts.Token);
        await using var stream = client.GetStream();
        await stream.WriteAsync(bytes, cts.Token);
        await stream.FlushAsync(cts.Token);

        _logger.LogInformation("ESC/POS sent {Bytes}B to {Ip}:{Port}", bytes.Length, job.IpAddress, job.Port);
        return new JobOutcome(true, null, null);
    }

    private async Task<JobOutcome> ExecuteEposXmlAsync(PrintJobMessage job, CancellationToken ct)
    {
        var url = $"http://{job.IpAddress}:{job.Port}/cgi-bin/fpmate.cgi";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(job.Body, Encoding.UTF8, "text/xml")
        };
        req.Headers.Add("SOAPAction", "");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_opt.HttpTimeoutMs);

        var resp = await _http.SendAsync(req, cts.Token);
        var text = await resp.Content.ReadAsStringAsync(cts.Token);
        // A 2xx reply whose body contains success="false" in any casing is still a failure; the
        // error carries the status code and the full body.
        if (!resp.IsSuccessStatusCode || text.Contains("success=\"false\"", StringComparison.OrdinalIgnoreCase))
            return new JobOutcome(false, null, $"HTTP {(int)resp.StatusCode}: {text}");

        var receipt = ExtractTag(text, "fiscalReceiptNumber");
        return new JobOutcome(true, receipt, null);
    }

    private static string? ExtractTag(string xml, string tag)
    {
        // Matches only a bare opening tag with no attributes, then skips the tag name plus 2 chars
        // for '<' and '>'. Example: "<fiscalReceiptNumber>42</…" gives idx 0+19+2=21, the next '<'
        // ends the value, and the result is "42". A missing tag or text with no following '<'
        // gives null.
        var idx = xml.IndexOf("<" + tag + ">", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        idx += tag.Length + 2;
        var end = xml.IndexOf('<', idx);
        return end < 0 ? null : xml.Substring(idx, end - idx);
    }

    /// <summary>
    /// Raw pass-through to a Windows spooler queue. <see cref="PrintJobMessage.Body"/> is
    /// base64 of the exact bytes to send; <see cref="PrintJobMessage.ConfigJson"/> carries {queueName}.
    /// Nothing is reinterpreted, translated or re-encoded in between.
    /// </summary>
    private JobOutcome ExecuteSpooler(PrintJobMessage job)
    {
        if (!OperatingSystem.IsWindows())
            return new JobOutcome(false, null, "Windows spooler richiede Windows (agent non-Windows).");

        var queue = ExtractQueueName(job.ConfigJson);
        if (string.IsNullOrWhiteSpace(queue))
            return new JobOutcome(false, null, "ConfigJson.queueName mancante per WindowsSpooler (es. {\"queueName\":\"MUNBYN ITPP072\"}).");

        var bytes = Convert.FromBase64String(job.Body);
        // If RawSpooler reports failure without error text, a generic message naming the queue is
        // used instead.
        if (!RawSpooler.SendBytesToPrinter(queue, bytes, job.JobId, out var spoolerError))
            return new JobOutcome(false, null, spoolerError ?? $"Spooler WritePrinter fallito su \"{queue}\".");

        _logger.LogInformation("Spooler RAW {Bytes}B inviati a coda \"{Queue}\" (job {JobId})", bytes.Length, queue, job.JobId);
        return new JobOutcome(true, null, null);
    }

    private static string? ExtractQueueName(string configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(configJson);
            // TryGetProperty is case-sensitive, so only these two spellings are accepted, and only
            // as strings. A root that is not an object throws and falls into the catch below.
            if (doc.RootElement.TryGetProperty("queueName", out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
            if (doc.RootElement.TryGetProperty("QueueName", out var v2) && v2.ValueKind == JsonValueKind.String)
                return v2.GetString();
        }
        catch
        {
            // JSON malformato → null → errore "ConfigJson.queueName mancante" sopra (messaggio esplicito).
        }
        return null;
    }
}
