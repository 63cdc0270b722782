/*
 * Outcome of one print job: success flag, fiscal document number or error text.
 */
namespace Dorvovia.PrintAgent;

public record JobOutcome(bool Success, string? FiscalDocNumber, string? ErrorMessage);
