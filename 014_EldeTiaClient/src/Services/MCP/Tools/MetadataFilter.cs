/*
 * Immutable filter condition made of a column, an operator and an optional value; its property
 * descriptions list the allowed operators and note that Value is ignored for null checks.
 */
using System.ComponentModel;

namespace EldeTia.Client.Services.MCP.Tools;

public sealed record MetadataFilter(
    [property: Description("Column name to filter on.")] string Column,
    [property: Description("Operator: one of '=', '<>', 'LIKE', 'NOT LIKE', 'IS NULL', 'IS NOT NULL'.")] string Operator,
    [property: Description("Value to compare against. Ignored for 'IS NULL' / 'IS NOT NULL'. For LIKE use SQL wildcards, e.g. 'UDF_%'.")] string? Value = null);
