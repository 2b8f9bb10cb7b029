using EldeTia.Templates.Database;

namespace EldeTia.Database.Model;

/// <summary>A lookup table's schema as a capture found it.</summary>
public sealed record CapturedSchemaTable(string Schema, DatabaseTable Table);
