namespace Dorvovia.PrintAgent;

/// <summary>Sezione "Agent" della configurazione (appsettings.json, variabili d'ambiente Agent__*).</summary>
public class AgentOptions
{
    private string? _machineName;

    public string HubUrl { get; set; } = string.Empty;
    public string AgentToken { get; set; } = string.Empty;

    /// <summary>Nome con cui l'agent si presenta al PrintHub: il nome del PC se non impostato.</summary>
    public string MachineName
    {
        get => string.IsNullOrWhiteSpace(_machineName) ? Environment.MachineName : _machineName;
        set => _machineName = value;
    }

    public int LanScanBudgetMs { get; set; } = 15000;
    public int TcpTimeoutMs { get; set; } = 3000;
    public int HttpTimeoutMs { get; set; } = 15000;
    public bool AutoUpdateEnabled { get; set; } = true;
    public bool SelfUpdate { get; set; }
    public int AutoUpdateCheckHours { get; set; } = 24;
    public string? AutoUpdateChannel { get; set; }
    public string? AutoUpdateBaseUrl { get; set; }
}
