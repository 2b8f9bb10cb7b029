namespace EldeTia.Database.Services;

/// <summary>A shared definition's text and where it was read from.</summary>
public sealed record DefinitionText(string Text, string Location);
