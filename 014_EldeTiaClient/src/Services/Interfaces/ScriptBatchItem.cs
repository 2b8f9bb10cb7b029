/*
 * Immutable record pairing script content with a context string, compared by value.
 */
using EldeTia.Client.Contracts.Models.MCP;

namespace EldeTia.Client.Services.Interfaces;

public sealed record ScriptBatchItem(string Content, string Context);
