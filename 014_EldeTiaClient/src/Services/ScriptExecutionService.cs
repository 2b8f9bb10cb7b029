using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Service for executing SQL scripts against a database session.
/// Wraps IDatabaseSession.ExecuteScripts into a simple async API.
/// </summary>
public sealed class ScriptExecutionService : IScriptExecutionService
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Executes a single SQL script against the provided session.
    /// </summary>
    public Task<ScriptExecutionResult> ExecuteScriptAsync(
        string scriptContent,
        IDatabaseSession session,
        CommitMode commitMode,
        CancellationToken cancellationToken,
        string context = "Script Execution")
    {
        return Task.Run(() =>
        {
            var logCollector = new LogCollector();

            try
            {
                var scriptItem = new ScriptItem
                {
                    Script = scriptContent,
                    Context = context,
                    FilePath = string.Empty
                };

                var result = session.ExecuteScripts(
                    [scriptItem],
                    commitMode,
                    ExecutionType.Normal,
                    cancellationToken,
                    () => { },
                    logCollector);

                string? dataSummary = null;
                if (result.TableOrderedList.Count > 0)
                {
                    var parts = new List<string>();
                    foreach (var table in result.TableOrderedList)
                    {
                        parts.Add($"{table.TableName}: Inserted {table.Inserted}, Updated {table.Updated}, Deleted {table.Deleted}");
                    }
                    dataSummary = string.Join("; ", parts);
                }

                // Collect any errors from the script item itself
                if (scriptItem.Errors.Count > 0)
                {
                    foreach (string error in scriptItem.Errors)
                    {
                        logCollector.Entries.Add(new ExecutionLogEntry
                        {
                            Timestamp = DateTime.Now,
                            Level = "ERR",
                            Message = error
                        });
                    }
                }

                return new ScriptExecutionResult
                {
                    Success = !result.HasErrors && scriptItem.Errors.Count == 0,
                    Logs = logCollector.Entries,
                    DataSummary = dataSummary,
                    ErrorMessage = result.HasErrors ? "Script execution completed with errors" : null
                };
            }
            catch (OperationCanceledException)
            {
                logCollector.Entries.Add(new ExecutionLogEntry
                {
                    Timestamp = DateTime.Now,
                    Level = "WRN",
                    Message = "Script execution was cancelled"
                });

                return new ScriptExecutionResult
                {
                    Success = false,
                    Logs = logCollector.Entries,
                    ErrorMessage = "Cancelled"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Script execution failed");

                logCollector.Entries.Add(new ExecutionLogEntry
                {
                    Timestamp = DateTime.Now,
                    Level = "ERR",
                    Message = $"Execution failed: {ex.Message}"
                });

                return new ScriptExecutionResult
                {
                    Success = false,
                    Logs = logCollector.Entries,
                    ErrorMessage = ex.Message
                };
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Executes multiple SQL scripts in a single deployment envelope so DML totals and commits stay together.
    /// </summary>
    public Task<ScriptBatchResult> ExecuteBatchAsync(
        IReadOnlyList<ScriptBatchItem> scripts,
        IDatabaseSession session,
        CommitMode commitMode,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var logCollector = new LogCollector();
            List<IScriptItem> scriptItems = scripts
                .Select(s => new ScriptItem
                {
                    Script = s.Content,
                    Context = s.Context,
                    FilePath = string.Empty
                })
                .Cast<IScriptItem>()
                .ToList();

            try
            {
                var deploymentSummary = session.ExecuteScripts(
                    scriptItems,
                    commitMode,
                    ExecutionType.Normal,
                    cancellationToken,
                    () => { },
                    logCollector);

                string? dataSummary = null;
                if (deploymentSummary.TableOrderedList.Count > 0)
                {
                    var parts = new List<string>();
                    foreach (var table in deploymentSummary.TableOrderedList)
                    {
                        parts.Add($"{table.TableName}: Inserted {table.Inserted}, Updated {table.Updated}, Deleted {table.Deleted}");
                    }

                    dataSummary = string.Join("; ", parts);
                }

                foreach (IScriptItem item in scriptItems)
                {
                    foreach (string error in item.Errors)
                    {
                        logCollector.Entries.Add(new ExecutionLogEntry
                        {
                            Timestamp = DateTime.Now,
                            Level = "ERR",
                            Message = error
                        });
                    }
                }

                var itemResults = scriptItems
                    .Select(i => new ScriptBatchItemResult(i.Context, i.Errors.ToList()))
                    .ToList();

                bool anyItemError = itemResults.Any(i => !i.Success);

                return new ScriptBatchResult
                {
                    Success = !deploymentSummary.HasErrors && !anyItemError,
                    Logs = logCollector.Entries,
                    Items = itemResults,
                    DataSummary = dataSummary,
                    ErrorMessage = (deploymentSummary.HasErrors || anyItemError) ? "Script batch completed with errors" : null
                };
            }
            catch (OperationCanceledException)
            {
                logCollector.Entries.Add(new ExecutionLogEntry
                {
                    Timestamp = DateTime.Now,
                    Level = "WRN",
                    Message = "Script batch was cancelled"
                });

                return new ScriptBatchResult
                {
                    Success = false,
                    Logs = logCollector.Entries,
                    Items = scriptItems.Select(i => new ScriptBatchItemResult(i.Context, i.Errors.ToList())).ToList(),
                    ErrorMessage = "Cancelled"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Script batch failed");

                logCollector.Entries.Add(new ExecutionLogEntry
                {
                    Timestamp = DateTime.Now,
                    Level = "ERR",
                    Message = $"Batch execution failed: {ex.Message}"
                });

                return new ScriptBatchResult
                {
                    Success = false,
                    Logs = logCollector.Entries,
                    Items = scriptItems.Select(i => new ScriptBatchItemResult(i.Context, i.Errors.ToList())).ToList(),
                    ErrorMessage = ex.Message
                };
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Collects execution log entries from the database session callback.
    /// </summary>
    private sealed class LogCollector : ILogger
    {
        public List<ExecutionLogEntry> Entries { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            return true;
        }

        public void Log<TState>(
            Microsoft.Extensions.Logging.LogLevel logLevel,
            Microsoft.Extensions.Logging.EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            string message = formatter(state, exception);
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            string level = logLevel switch
            {
                Microsoft.Extensions.Logging.LogLevel.Error or Microsoft.Extensions.Logging.LogLevel.Critical => "ERR",
                Microsoft.Extensions.Logging.LogLevel.Warning => "WRN",
                _ when message.Contains("Inserted") && message.Contains("Updated") && message.Contains("Deleted") => "DAT",
                _ => "INF"
            };

            Entries.Add(new ExecutionLogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Message = message
            });
        }
    }
}
