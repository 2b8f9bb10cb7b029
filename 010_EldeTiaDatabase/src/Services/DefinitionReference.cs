namespace EldeTia.Database.Services;

/// <summary>The shared definition a document points at: its category folder and its id.</summary>
public sealed record DefinitionReference(string Category, string DefinitionId);
