namespace Dorvovia.PrintAgent;

/// <summary>Stampante rilevata: coda Windows, posizione, indirizzo IP ed etichetta.</summary>
internal sealed record DiscoveredPrinter(string QueueName, string Location, string? IpAddress, string Label);
