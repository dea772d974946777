/*
 * Holds one finished maintenance operation: time, operation, outcome, code and stage.
 */
namespace FenneVio.Contracts;
public sealed record MaintenanceAttemptView(DateTimeOffset CompletedUtc,string Operation,string Outcome,string Code,string Stage);
