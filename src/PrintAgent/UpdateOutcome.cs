namespace Dorvovia.PrintAgent;

/// <summary>Esito di un controllo/aggiornamento: nuova versione (se nota) oppure l'errore.</summary>
public sealed record UpdateOutcome(bool Success, string? NewVersion, string? Error);
