/*
 * Per-item result record; Success is derived, true only when Errors is empty.
 */
using System.Collections.Generic;
using EldeTia.Client.Contracts.Models.MCP;

namespace EldeTia.Client.Services.Interfaces;

public sealed record ScriptBatchItemResult(string Context, IReadOnlyList<string> Errors)
{
    public bool Success => Errors.Count is 0;
}
