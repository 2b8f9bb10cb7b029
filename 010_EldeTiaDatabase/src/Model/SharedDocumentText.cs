namespace EldeTia.Database.Model;

/// <summary>The two texts of a document sharing its definition, with the definition's id and hash.</summary>
public sealed record SharedDocumentText(string Document, string Definition, string DefinitionId, string Hash);
