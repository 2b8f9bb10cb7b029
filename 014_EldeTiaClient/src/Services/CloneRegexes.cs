using System.Text.RegularExpressions;

namespace EldeTia.Client.Services;

/// <summary>
/// Shared regexes for parsing INSERT statements.
/// </summary>
internal static class CloneRegexes
{
    /// <summary>
    /// Matches an INSERT-INTO statement with an optional <c>[schema].</c> or <c>"schema".</c>
    /// prefix, a bracketed / quoted / <c>@</c>-prefixed table name, a column list, and a VALUES
    /// clause terminated by a semicolon. The <c>(?&lt;schema&gt;...)</c> group is optional, so
    /// callers should null-check it: a schema-less <c>INSERT INTO [table] ...</c> still succeeds
    /// with <c>schema == empty</c>.
    /// </summary>
    public static readonly Regex Insert = new(
        @"INSERT\s+INTO\s+(?:(?:""(?<schema>[^""]+)""|\[(?<schema>[^\]]+)\])\s*\.\s*)?(?:""(?<table>[^""]+)""|\[(?<table>[^\]]+)\]|@(?<table>\w+))\s*\((?<cols>[^)]+)\)\s*VALUES\s*\((?<vals>(?:'(?:[^']|'')*'|[^()'])*?)\)\s*;",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
