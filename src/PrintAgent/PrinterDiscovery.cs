using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Dorvovia.PrintAgent;

/// <summary>
/// Scopre le stampanti visibili a LIVELLO MACCHINA: code di stampa Windows
/// (Locale/USB/Rete) + sweep LAN subnet per stampanti Ethernet ESC/POS RAW
/// (porta 9100 aperta).
///
/// Restituisce un <see cref="DiscoveredPrinter"/> per entry.
/// </summary>
internal static class PrinterDiscovery
{
    private const int RawPort = 9100;

    // --- Win32 Printing (winspool.drv), level 2 = PRINTER_INFO_2W ---

    private const uint PRINTER_ENUM_LOCAL = 0x00000002;
    private const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;
    private const uint PRINTER_ATTRIBUTE_NETWORK = 0x00000008;

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrinters(
        uint flags, string? name, uint level,
        IntPtr printerEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public string? pServerName;
        public string? pPrinterName;
        public string? pShareName;
        public string? pPortName;
        public string? pDriverName;
        public string? pComment;
        public string? pLocation;
        public IntPtr pDevMode;
        public string? pSepFile;
        public string? pPrintProcessor;
        public string? pDatatype;
        public string? pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>Coda di stampa Windows installata su questa macchina (Locale/USB/Rete).</summary>
    public static List<DiscoveredPrinter> EnumerateSpoolerQueues()
    {
        if (!OperatingSystem.IsWindows()) return new List<DiscoveredPrinter>();

        var results = new List<DiscoveredPrinter>();
        foreach (var info in EnumPrinters2(PRINTER_ENUM_LOCAL).Concat(EnumPrinters2(PRINTER_ENUM_CONNECTIONS)))
        {
            var name = info.pPrinterName;
            if (string.IsNullOrWhiteSpace(name)) continue;

            var port = info.pPortName ?? string.Empty;
            var transport = ClassifyQueue(name, port, info.Attributes);

            results.Add(new DiscoveredPrinter(
                name,
                transport,
                null,
                name));
        }

        // De-dup difensivo: EnumPrinters nativo non raddoppia di norma, ma se una coda
        // compare in entrambe le enumerazioni non vogliamo doppioni in UI.
        return results
            .GroupBy(d => d.QueueName)
            .Select(g => g.First())
            .OrderBy(d => d.Location)
            .ThenBy(d => d.QueueName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Sweep LAN: per ogni adattatore IPv4 attivo del PC, scansiona le host della sua
    /// subnet (fino a /24 → ~254 host) e prova TCP connect su :9100 con timeout breve,
    /// in parallelo limitato. Una porta 9100 aperta == stampante Ethernet RAW (ESC/POS).
    ///
    /// Nessun nome coda Windows disponibile per queste: si salva ip+9100 e basta.
    /// </summary>
    public static async Task<List<DiscoveredPrinter>> SweepLanPrintersAsync(CancellationToken ct)
    {
        var targets = BuildTargets().Take(512).ToList();
        if (targets.Count == 0) return new List<DiscoveredPrinter>();

        var found = new List<DiscoveredPrinter>();
        using var gate = new SemaphoreSlim(32); // 32 probe TCP in parallelo: veloce, educato

        var tasks = targets.Select(async ip =>
        {
            try
            {
                await gate.WaitAsync(ct);
                using var client = new TcpClient();
                using var perIpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                perIpCts.CancelAfter(TimeSpan.FromMilliseconds(300));
                var host = ip.ToString();
                await client.ConnectAsync(host, RawPort, perIpCts.Token);
                lock (found)
                {
                    found.Add(new DiscoveredPrinter(
                        host,
                        "LAN 9100",
                        host,
                        $"{host}:{RawPort}"));
                }
            }
            catch
            {
                // host down / porta chiusa / timeout: silenzioso, è il caso normale nella scansione
            }
            finally
            {
                gate.Release();
            }
        });

        await Task.WhenAll(tasks);
        return found.OrderBy(d => d.IpAddress).ToList();
    }

    /// <summary>Scan completo a budget: prima code Windows (istantaneo), poi LAN a tempo.</summary>
    public static async Task<List<DiscoveredPrinter>> ScanAsync(int lanBudgetMs, CancellationToken ct)
    {
        var spooler = EnumerateSpoolerQueues();

        using var lanCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lanCts.CancelAfter(lanBudgetMs);

        List<DiscoveredPrinter> lan;
        try
        {
            lan = await SweepLanPrintersAsync(lanCts.Token);
        }
        catch (OperationCanceledException)
        {
            lan = new List<DiscoveredPrinter>(); // budget esaurito: torna quel che hai, niente errore
        }

        return spooler.Concat(lan).ToList();
    }

    private static IEnumerable<IPAddress> BuildTargets()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.OperationalStatus == OperationalStatus.Up)
            .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && i.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                var addr = unicast.Address;
                if (addr.AddressFamily != AddressFamily.InterNetwork) continue;

                var mask = unicast.IPv4Mask;
                if (mask is null) continue;

                var addrU = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(addr.GetAddressBytes(), 0));
                var maskU = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(mask.GetAddressBytes(), 0));
                var network = addrU & maskU;
                var broadcast = network | ~maskU;

                // Salta subnet più grandi di /24 (es. /16) per non sparare migliaia di probe.
                var prefixLen = CountBits(maskU);
                if (prefixLen < 24) continue;

                for (uint host = 1; host < 255; host++)
                {
                    var ipU = network | host;
                    if (ipU == addrU || ipU == broadcast) continue;

                    var bytes = BitConverter.GetBytes(ipU);
                    if (bytes.Length != 4) continue;
                    var ip = $"{bytes[3]}.{bytes[2]}.{bytes[1]}.{bytes[0]}";
                    if (!seen.Add(ip)) continue;
                    yield return IPAddress.Parse(ip);
                }
            }
        }
    }

    private static int CountBits(uint value)
    {
        var count = 0;
        while (value != 0)
        {
            count += (int)(value & 1);
            value >>= 1;
        }
        return count;
    }

    private static string ClassifyQueue(string name, string port, uint attributes)
    {
        // Nome UNC \\host\share → stampante di rete condivisa (spooler Windows).
        if (name.StartsWith(@"\\", StringComparison.Ordinal)
            || (attributes & PRINTER_ATTRIBUTE_NETWORK) != 0)
            return "Rete";

        // USB001, USB002... → USB diretto.
        if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
            return "USB";

        // IP_192.168.1.50 / 192.168.1.50:9100 → stampante di rete standard TCP.
        if (LooksLikeIp(port) || port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase))
            return "Rete";

        return "Locale"; // COM1, LPT1, PORTPROMPT:, FILE:... → porta di sistema/file
    }

    private static bool LooksLikeIp(string value)
    {
        var host = value.Split(':')[0].Trim();
        return IPAddress.TryParse(host, out _);
    }

    private static IEnumerable<PRINTER_INFO_2> EnumPrinters2(uint flags)
    {
        var structSize = Marshal.SizeOf<PRINTER_INFO_2>();
        if (!EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _)
            && Marshal.GetLastWin32Error() != 122 /* ERROR_INSUFFICIENT_BUFFER */)
        {
            // errore reale, non un semplice "0 stampanti"
            yield break;
        }

        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinters(flags, null, 2, buffer, needed, out needed, out var returned))
                yield break;

            for (uint i = 0; i < returned; i++)
            {
                var ptr = IntPtr.Add(buffer, (int)(i * structSize));
                yield return Marshal.PtrToStructure<PRINTER_INFO_2>(ptr);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
