namespace EldeTia.Database.Services;

/// <summary>
/// What one comparison decided: where a component's rows stand against the database's.
/// </summary>
public sealed record ChangeCheckResult(
   ChangeCheckStatus Status,
   bool Partial,
   string Reason);

/// <summary>
/// One component to check, with the path of its document.
/// </summary>
public sealed record ChangeCheckSubject(
   Repository.Model.SqlComponent Component,
   string DocumentPath);

/// <summary>
/// One component's entry in a check run's per-object log.
/// </summary>
public sealed record ChangeCheckOutcome(
   ChangeCheckSubject Subject,
   ChangeCheckResult Result);
