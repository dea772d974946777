/*
 * Holds two optional attempts, the last attempt and the last failure.
 */
namespace FenneVio.Contracts;
public sealed record MaintenanceHistoryView(MaintenanceAttemptView? LastAttempt,MaintenanceAttemptView? LastFailure);
