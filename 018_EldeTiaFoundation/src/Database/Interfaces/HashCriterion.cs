namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// One column and the value it has in the row whose hash is looked for.
/// </summary>
public record HashCriterion(string Column, string? Value);
