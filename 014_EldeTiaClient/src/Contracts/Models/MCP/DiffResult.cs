using System;
using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models.MCP;
/// <summary>
/// Represents the result of comparing two designs or a design with a database.
/// </summary>
public record DiffResult
{
    public required string LeftLabel { get; init; }
    public required string RightLabel { get; init; }
    public required List<DiffLine> Lines { get; init; }
    public required DiffSummary Summary { get; init; }
}

/// <summary>
/// Represents a single line in the diff output.
/// </summary>
public record DiffLine
{
    /// <summary>
    /// A line number is null on the side where the line is absent, so an added line has only a
    /// right number.
    /// </summary>
    public int? LeftLineNumber { get; init; }
    public int? RightLineNumber { get; init; }
    public required string Content { get; init; }
    public DiffLineType Type { get; init; }
}

/// <summary>
/// Summary of changes in a diff.
/// </summary>
public record DiffSummary
{
    /// <summary>
    /// These counts are separate from Lines and are not computed from it here.
    /// </summary>
    public int LinesAdded { get; init; }
    public int LinesDeleted { get; init; }
    public int LinesModified { get; init; }
    public required string NaturalLanguageSummary { get; init; }
}
