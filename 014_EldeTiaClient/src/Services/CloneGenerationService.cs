using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using LogManager = EldeTia.Common.Logging.LogManager;

namespace EldeTia.Client.Services;

/// <summary>
/// Orchestrates the "clone components" workflow: scripts each source component to a
/// template-substituted form, rewrites source-identifier references to the new name
/// and writes the cloned <c>.sql</c> files. Storing, re-extracting and discarding the
/// generated clones are separate steps on this service.
/// </summary>
internal sealed class CloneGenerationService
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private readonly ITemplateService _templateService;
    private readonly IScriptService _scriptService;
    private readonly ILiteDbService _liteDbService;
    private readonly IComponentExtractionService _extractionService;
    private readonly IReadOnlyList<IHashDiscoveryService> _hashDiscoveryServices;

    public CloneGenerationService(
        ITemplateService templateService,
        IScriptService scriptService,
        ILiteDbService liteDbService,
        IComponentExtractionService extractionService,
        IEnumerable<IHashDiscoveryService> hashDiscoveryServices)
    {
        ArgumentNullException.ThrowIfNull(templateService);
        ArgumentNullException.ThrowIfNull(scriptService);
        ArgumentNullException.ThrowIfNull(liteDbService);
        ArgumentNullException.ThrowIfNull(extractionService);
        ArgumentNullException.ThrowIfNull(hashDiscoveryServices);

        _templateService = templateService;
        _scriptService = scriptService;
        _liteDbService = liteDbService;
        _extractionService = extractionService;
        // Snapshots the injected sequence once, so later lookups in PrepareForTargetAsync always
        // enumerate the same list even if the caller passed a lazy or re-enumerable source.
        _hashDiscoveryServices = [.. hashDiscoveryServices];
    }

    /// <summary>
    /// Generates the cloned SQL for a single spec plus the supplied <c>allSpecs</c>
    /// context (used for cross-spec rename coordination - hash literals and column
    /// renames).
    /// </summary>
    public async Task<GeneratedClone> GenerateAsync(
        CloneSpec spec,
        IReadOnlyList<CloneSpec> allSpecs,
        IDatabaseSession sourceSession,
        string componentsBasePath,
        Action<string, string>? logSink,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(allSpecs);
        ArgumentNullException.ThrowIfNull(sourceSession);

        // Fails fast before any connection is opened: without a template there is neither a
        // scripter nor the variable-to-column bindings that the literal and identity-reset passes
        // depend on.
        var template = CloneIdentityResolver.ResolveTemplate(_templateService, spec.Source)
                       ?? throw new InvalidOperationException(
                           $"No template found for '{spec.Source.Category}.{spec.Source.Name}' " +
                           $"(DefinitionId='{spec.Source.DefinitionId}', TemplateName='{spec.Source.TemplateName}')");

        var script = _scriptService.GetScript(sourceSession, template)
                     ?? throw new InvalidOperationException(
                         $"Script engine could not produce a scripter for template '{template.Name}'");

        // Script the source component to a string writer. StringSqlWriter applies the
        // spec's new variables.
        var writer = new StringSqlWriter(spec.NewVariables);

        // Scripting runs on a pool thread because opening the connection and generating the script
        // are synchronous calls; the token passed to Task.Run only stops the work if it is
        // cancelled before the delegate starts, so GenerateScript is also handed the token.
        await Task.Run(() =>
        {
            using var conn = sourceSession.GetConnection();
            // The session may return a connection that is already open, and calling Open on it
            // again would throw, so it is only opened when it is not open.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            // useExistsWhere=false: we want a fresh INSERT (or whatever the writer emits),
            // not an UPDATE+IF-NOT-EXISTS. We're producing a standalone clone.
            script.GenerateScript(writer, spec.Source, conn,
                deleteMode: false, deleteAll: false, ct);
        }, ct);

        // Everything below works on this single in-memory string; nothing is written to disk until
        // every rewrite and identity reset has been applied.
        var rawScript = writer.GetContentAsString();

        // Build the substitution list. Compute all renames in the batch BEFORE the
        // targeted rewrite.
        var substitutions = BuildSubstitutions(spec, allSpecs);

        // Source-aware extension: for every (variable -> column) binding in the
        // template, the source's value may appear in the script as a quoted literal
        // in an INSERT (parent_ref='product-food', etc.) without the placeholder
        // ever wrapping it. This catches the literal-in-INSERT case and replaces the
        // literal with the cloned component's new variable value.
        AddSubstitutionsFromScriptLiterals(rawScript, template, spec, allSpecs, substitutions);

        // Hash planning: discover old hash literals, registered renames already cover
        // column-driven hashes (where Name/N maps to a cloned identity). For literal
        // hashes whose target is also cloned, emit a deferred HashDiscoveryJob instead
        // of dropped into substitutions.
        var renameMaps = allSpecs.Select(s => new CloneHashPlanner.RenameMap(
            s.Source, s.NewCategory, s.NewName, s.NewVariables, s.ColumnRenames)).ToList();

        // Planning scans the unmodified script, so it sees the source's original hash literals
        // before the substitutions below can change any text inside them.
        var hashPlan = CloneHashPlanner.Plan(rawScript, renameMaps);

        // Apply substitutions to the script. The rewritten script is kept on the result
        // so the per-target hash discovery phase can apply the resolved hash literals.
        var rewriteResult = CloneScriptRewriter.RewriteWithCounts(rawScript, substitutions);
        var rewritten = rewriteResult.Text;

        // Identity reset: the cloned variable values are mapped onto their bound
        // columns and handed to CloneIdentityResetter together with the spec's field
        // overrides. See CloneIdentityResetter for the exact pattern set.
        var fieldOverridesByCategory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only non-empty new values become overrides; an empty or missing variable leaves that
        // column for CloneIdentityResetter to handle from the spec's FieldOverrides alone.
        foreach (var (variable, fieldName) in CompositeVariableParser.GetAllVariableColumnBindings(template))
        {
            if (spec.NewVariables.TryGetValue(variable, out var newVal) && !string.IsNullOrEmpty(newVal))
            {
                // Keys compare case-insensitively, so two bindings whose column names differ only
                // in case map to one entry, and the later binding's value wins.
                fieldOverridesByCategory[fieldName] = newVal;
            }
        }
        var resetOutcome = CloneIdentityResetter.Reset(
            rewritten, template, spec.FieldOverrides, fieldOverridesByCategory);
        rewritten = resetOutcome.Script;
        foreach (var diag in resetOutcome.Diagnostics)
        {
            logSink?.Invoke("INF", $"[{spec.NewCategory}/{spec.NewName}] {diag}");
        }

        // Build the new component record (mirrors the source's metadata).
        var newComponent = new SqlComponent(spec.NewCategory, spec.NewName)
        {
            DefinitionId = spec.Source.DefinitionId,
            TemplateName = spec.Source.TemplateName,
            Variables = new Dictionary<string, string>(spec.NewVariables, StringComparer.Ordinal)
        };

        // Write the file.
        var targetPath = System.IO.Path.Combine(componentsBasePath, newComponent.RelativeFileName);
        var targetDir = System.IO.Path.GetDirectoryName(targetPath);
        // GetDirectoryName returns null or empty for a bare file name or a root path, and
        // CreateDirectory would throw on that.
        if (!string.IsNullOrEmpty(targetDir))
        {
            System.IO.Directory.CreateDirectory(targetDir);
        }

        // The file is written before the rewrite diagnostics are emitted, so a throwing log sink
        // cannot stop the file from being written.
        await System.IO.File.WriteAllTextAsync(targetPath, rewritten, ct);

        // Diagnostics: surface per-substitution counts so the client UI can show
        // how aggressively the rewrite fired.
        EmitRewriteDiagnostics(spec, rewriteResult, hashPlan, logSink);

        // The rewritten text is returned together with the hash plan so PrepareForTargetAsync can
        // apply the target's hash values later without scripting the source again.
        return new GeneratedClone(spec, newComponent, targetPath, rewritten, hashPlan);
    }

    /// <summary>
    /// Stores the generated clone records in LiteDB.
    /// </summary>
    public void PersistComponents(IReadOnlyList<SqlComponent> components)
    {
        ArgumentNullException.ThrowIfNull(components);
        // An empty batch returns without touching LiteDB at all.
        if (components.Count == 0)
        {
            return;
        }

        _liteDbService.UpdateComponents(components.ToList());
    }

    /// <summary>
    /// Hash literals cannot be resolved at generate time because the cloned
    /// component's PK is computed by the target database's hash function. This
    /// pass asks the vendor-specific <see cref="IHashDiscoveryService"/> for
    /// the actual value on the target, then re-runs the substitution rewrite
    /// with the real mapping. Callers run this AFTER the user picks a target
    /// connection.
    /// </summary>
    public async Task<string> PrepareForTargetAsync(
        GeneratedClone generated,
        IDatabaseSession targetSession,
        Action<string, string>? logSink,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(generated);
        ArgumentNullException.ThrowIfNull(targetSession);

        // With no deferred hash jobs there is nothing to resolve, and the target session is never
        // queried.
        if (generated.HashPlan.Jobs.Count == 0)
        {
            return generated.RawRewrittenScript;
        }

        // The first registered service for the target's vendor is used; if several are registered
        // for one vendor, the rest are ignored.
        var service = _hashDiscoveryServices
            .FirstOrDefault(s => s.DatabaseVendor == targetSession.DatabaseVendor);

        if (service is null)
        {
            logSink?.Invoke("WRN", $"[{generated.Spec.NewCategory}/{generated.Spec.NewName}] no IHashDiscoveryService registered for vendor {targetSession.DatabaseVendor}; hash literals stay un-rewritten and the script may fail to join cloned children at deploy time.");
            return generated.RawRewrittenScript;
        }

        var requests = generated.HashPlan.Jobs
            .Select(j => new HashDiscoveryRequest(j.OldHash, j.Criteria
                .Select(c => new HashCriterion(c.Column, c.Value))
                .ToList()))
            .ToList();

        IReadOnlyDictionary<string, string> resolved;

        // Every failure here degrades to the unresolved script and a warning rather than
        // propagating, so one target lookup cannot abort the clone; this includes cancellation,
        // which is also logged and swallowed.
        try
        {
            resolved = await service.DiscoverHashesAsync(targetSession, requests, ct);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Hash discovery failed for {Cat}/{Name}", generated.Spec.NewCategory, generated.Spec.NewName);
            logSink?.Invoke("WRN", $"[{generated.Spec.NewCategory}/{generated.Spec.NewName}] hash discovery against target failed: {FormatException(ex)}");
            return generated.RawRewrittenScript;
        }

        // An empty result is treated the same as having no jobs: the script stays as generated.
        if (resolved.Count == 0)
        {
            return generated.RawRewrittenScript;
        }

        // Re-run substitutions on the rewritten script with the resolved hash mapping.
        var subs = new List<CloneScriptRewriter.Substitution>();

        foreach (var job in generated.HashPlan.Jobs)
        {
            // Jobs whose hash the target did not return, or whose hash did not change, get no
            // substitution, so those literals stay as generated.
            if (resolved.TryGetValue(job.OldHash, out var newHash)
                && !string.Equals(newHash, job.OldHash, StringComparison.Ordinal))
            {
                // RawMatch is false and FileMatch is true, unlike the identity renames in
                // BuildSubstitutions, so each hash is replaced with the same match flags used for
                // file stems.
                subs.Add(new CloneScriptRewriter.Substitution(job.OldHash, newHash, RawMatch: false, ColumnName: null));
            }
        }

        if (subs.Count == 0)
        {
            return generated.RawRewrittenScript;
        }

        var resultDeferred = CloneScriptRewriter.RewriteWithCounts(generated.RawRewrittenScript, subs);

        foreach (var c in resultDeferred.Counts.Where(c => c.TotalMatches > 0))
        {
            // Only the raw count is shown here, so a hash replaced only inside literals or
            // comments is reported as "0 matches".
            logSink?.Invoke("INF", $"[{generated.Spec.NewCategory}/{generated.Spec.NewName}] hash {c.Substitution.OldValue} -> {c.Substitution.NewValue} ({c.RawMatches} match{(c.RawMatches == 1 ? "" : "es")})");
        }

        return resultDeferred.Text;
    }

    /// <summary>
    /// Runs the workspace extraction path against the committed cloned components
    /// so the on-disk workspace files are rewritten from what the target now holds.
    ///
    /// Each entry in <paramref name="components"/> is read back from the target
    /// session through <see cref="IComponentExtractionService"/>. Per-component
    /// failures are logged but do not abort the batch - the files written during
    /// clone generation stay in the workspace even if the re-extract step fails.
    /// </summary>
    public async Task ReExtractAfterCommitAsync(
        IReadOnlyList<SqlComponent> components,
        IDatabaseSession targetSession,
        string componentsBasePath,
        Action<string, string>? logSink,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(targetSession);

        if (components.Count == 0)
        {
            return;
        }

        logSink?.Invoke("INF", $"Re-extracting {components.Count} cloned component{(components.Count == 1 ? "" : "s")} from target to refresh the workspace files");

        try
        {
            // The components are extracted one at a time and into the base path without
            // subfolders; per-component failures come back as results instead of exceptions.
            var results = await _extractionService.ExtractToWorkspaceAsync(
                components,
                targetSession,
                componentsBasePath,
                asDelete: false,
                maxDegreeOfParallelism: 1,
                cancellationToken: ct);

            var succeeded = 0;
            var failed = 0;

            foreach (var result in results)
            {
                if (result.Success)
                {
                    succeeded++;
                }
                else
                {
                    failed++;
                    logSink?.Invoke("WRN", $"Re-extract failed for {result.Category}/{result.ComponentName}: {result.ErrorMessage ?? "(no detail)"}");
                }
            }

            // Failures are reported one by one above; a success summary is printed only when at
            // least one component was extracted.
            if (succeeded > 0)
            {
                logSink?.Invoke("INF", $"Re-extracted {succeeded} component{(succeeded == 1 ? "" : "s")} successfully");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Re-extract after clone deploy failed");
            logSink?.Invoke("WRN", $"Re-extract threw: {FormatException(ex)} - the bootstrap script remains in the workspace");
        }
    }

    /// <summary>
    /// Deletes the just-generated files from disk and removes the
    /// corresponding LiteDB records. Called when the user cancels the picker
    /// or fails to commit.
    ///
    /// Returns the number of on-disk files actually deleted so callers can
    /// detect partial-failure conditions.
    /// </summary>
    public int DiscardGenerated(IReadOnlyList<GeneratedClone> generated, Action<string, string>? logSink)
    {
        ArgumentNullException.ThrowIfNull(generated);

        if (generated.Count == 0)
        {
            return 0;
        }

        var filesDeleted = 0;

        foreach (var clone in generated)
        {
            try
            {
                // A missing file is skipped and not counted, so the return value counts only files
                // this call actually removed.
                if (System.IO.File.Exists(clone.OnDiskPath))
                {
                    System.IO.File.Delete(clone.OnDiskPath);
                    filesDeleted++;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Failed to delete generated clone file {Path}", clone.OnDiskPath);
                logSink?.Invoke("ERR", $"Failed to delete {clone.OnDiskPath}: {ex.Message}");
            }
        }

        try
        {
            // LiteDB records are deleted even if some file deletes failed, so the database records
            // and the files on disk can end up out of step.
            _liteDbService.DeleteComponents(generated.Select(g => g.Component).ToList());
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to delete cloned LiteDB records");
            logSink?.Invoke("ERR", $"Failed to delete LiteDB records: {ex.Message}");
        }

        return filesDeleted;
    }

    /// <summary>Adds substitutions for quoted literals found in the script's INSERT statements.</summary>
    internal static void AddSubstitutionsFromScriptLiterals(
        string rawScript,
        EldeTia.Templates.IEldeTiaTemplate template,
        CloneSpec spec,
        IReadOnlyList<CloneSpec> allSpecs,
        List<CloneScriptRewriter.Substitution> subs)
    {
        var variableBindings = CompositeVariableParser.GetAllVariableColumnBindings(template).ToList();

        if (variableBindings.Count == 0)
        {
            return;
        }

        // Build a variableName -> new value map by walking every spec we know about.
        // The first non-empty value for a variable wins.
        var variableValueBySourceVar = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var s in allSpecs.Prepend(spec))
        {
            foreach (var kv in s.NewVariables)
            {
                if (!variableValueBySourceVar.ContainsKey(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                {
                    variableValueBySourceVar[kv.Key] = kv.Value;
                }
            }
        }

        // For each bound column, take the quoted literal the script's INSERT assigns
        // to it and emit a substitution that replaces it with the new variable value.
        // Skipped when the literal already equals the new value.
        var seenSource = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (variableName, fieldName) in variableBindings)
        {
            if (!variableValueBySourceVar.TryGetValue(variableName, out var newValue))
            {
                continue;
            }

            // Only register a substitution for columns that carry a quoted literal in
            // at least one matching INSERT.
            var insertLiteral = FindFirstInsertLiteral(rawScript, fieldName);

            if (insertLiteral is null)
            {
                continue;
            }

            var literal = insertLiteral.Trim();

            // Unquoted values such as numbers or function calls are skipped; only single-quoted
            // string literals are replaced.
            if (literal.Length < 2 || literal[0] != '\'' || literal[^1] != '\'')
            {
                continue;
            }

            // Turns the SQL-escaped form back into the actual text, so O''Brien is stored as
            // O'Brien to match what the rewriter receives as its old value.
            var inner = literal[1..^1].Replace("''", "'");

            if (string.IsNullOrEmpty(inner) || string.Equals(inner, newValue, StringComparison.Ordinal))
            {
                continue;
            }

            if (!seenSource.Add(inner))
            {
                continue;
            }

            subs.Add(new CloneScriptRewriter.Substitution(
                OldValue: inner,
                NewValue: newValue,
                RawMatch: false,
                ColumnName: null));
        }
    }

    /// <summary>
    /// Walks every INSERT in the script and returns the first value assigned to
    /// <paramref name="columnName"/> that is not a NULL literal. Returns null
    /// when the column has no INSERT row or every value for the column is a
    /// NULL literal.
    /// </summary>
    internal static string? FindFirstInsertLiteral(string script, string columnName)
    {
        foreach (Match m in CloneRegexes.Insert.Matches(script))
        {
            var colList = m.Groups["cols"].Value;
            var valList = m.Groups["vals"].Value;

            var cols = SplitTopLevel(colList).Select(s => UnquoteIdent(s.Trim())).ToList();
            var vals = SplitTopLevel(valList).ToList();

            // A mismatch between column and value counts means the split gave no reliable pairing,
            // so that INSERT is skipped instead of reading a value from the wrong position.
            if (cols.Count != vals.Count || cols.Count == 0)
            {
                continue;
            }

            var idx = cols.FindIndex(c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));

            if (idx < 0)
            {
                continue;
            }

            var trimmed = vals[idx].Trim();

            // An unquoted NULL is skipped so a later INSERT can still supply a real value; a
            // quoted 'NULL' string does not match this check.
            if (string.Equals(trimmed, "NULL", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return trimmed;
        }

        return null;
    }

    /// <summary>
    /// Splits a comma-separated SQL value list at top-level commas, ignoring
    /// commas inside SQL string literals or nested function parens.
    /// </summary>
    private static List<string> SplitTopLevel(string input)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        var depth = 0;
        var inString = false;

        for (var i = 0; i < input.Length; i++)
        {
            var ch = input[i];

            // A doubled quote inside a string is SQL's escaped quote: both characters are kept and
            // the string state is not toggled, so 'a,''b' stays one value.
            if (ch == '\'')
            {
                if (inString && i + 1 < input.Length && input[i + 1] == '\'')
                {
                    sb.Append("''");
                    i++;
                    continue;
                }

                inString = !inString;
                sb.Append(ch);
                continue;
            }

            if (!inString && ch == '(')
            {
                depth++;
                sb.Append(ch);
                continue;
            }

            if (!inString && ch == ')')
            {
                // Depth is not clamped, so an extra closing paren makes it negative, and from then
                // on no top-level comma splits the list.
                depth--;
                sb.Append(ch);
                continue;
            }

            if (!inString && depth == 0 && ch == ',')
            {
                result.Add(sb.ToString());
                sb.Clear();
                continue;
            }

            sb.Append(ch);
        }

        // A trailing empty value, as in "a,b,", is dropped, which makes the value count one short
        // and fails the count check in FindFirstInsertLiteral.
        if (sb.Length > 0)
        {
            result.Add(sb.ToString());
        }

        return result;
    }

    /// <summary>Strips a single layer of identifier quoting (SQL Server bracket, Postgres double quote, MySQL backtick).</summary>
    private static string UnquoteIdent(string s)
    {
        var trimmed = s.Trim();

        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            return trimmed[1..^1];
        }

        if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']')
        {
            return trimmed[1..^1];
        }

        if (trimmed.Length >= 2 && trimmed[0] == '`' && trimmed[^1] == '`')
        {
            return trimmed[1..^1];
        }

        return trimmed;
    }

    /// <summary>
    /// Walks every spec pair (source + new) and registers source-aware rename
    /// substitutions. Identifier shapes that flow through:
    ///   - source.Name -> spec.NewName (when the spec has no column renames)
    ///   - source.Category -> spec.NewCategory
    ///   - column renames (old column value -> new column value)
    ///   - source.FileName -> spec.NewFileName
    ///   - source variable values -> the new variable values
    /// </summary>
    internal static List<CloneScriptRewriter.Substitution> BuildSubstitutions(
        CloneSpec spec,
        IReadOnlyList<CloneSpec> allSpecs)
    {
        var subs = new List<CloneScriptRewriter.Substitution>();

        // Per-pair identity rewrites for every spec in the batch, so cross-references
        // between clones resolve to the right new identifier.
        foreach (var s in allSpecs)
        {
            // The bare name rename is left out when the spec has column renames, which take over
            // renaming the name for that clone.
            if (!string.Equals(s.Source.Name, s.NewName, StringComparison.Ordinal)
                && s.ColumnRenames.Count == 0)
            {
                subs.Add(new CloneScriptRewriter.Substitution(
                    OldValue: s.Source.Name, NewValue: s.NewName, RawMatch: true));
            }

            if (!string.Equals(s.Source.Category, s.NewCategory, StringComparison.Ordinal))
            {
                subs.Add(new CloneScriptRewriter.Substitution(
                    OldValue: s.Source.Category, NewValue: s.NewCategory, RawMatch: true));
            }
        }

        // Column-level renames next: the user-authored ColumnRenames entries are
        // unique per (Column, OldValue) and should win over per-variable derivation.
        foreach (var (col, oldValue, newValue) in spec.ColumnRenames)
        {
            // Empty values are skipped; replacing an empty old value would match everywhere.
            if (string.IsNullOrEmpty(oldValue) || string.IsNullOrEmpty(newValue))
            {
                continue;
            }

            if (string.Equals(oldValue, newValue, StringComparison.Ordinal))
            {
                continue;
            }

            subs.Add(new CloneScriptRewriter.Substitution(
                OldValue: oldValue,
                NewValue: newValue,
                RawMatch: true,
                ColumnName: col));
        }

        // If the source FileName value differs from the spec.NewFileName, replace the
        // source's file stem.
        if (!string.Equals(spec.Source.FileName, spec.NewFileName, StringComparison.Ordinal)
            && !string.IsNullOrEmpty(spec.Source.FileName))
        {
            subs.Add(new CloneScriptRewriter.Substitution(
                OldValue: spec.Source.FileName, NewValue: spec.NewFileName, RawMatch: false));
        }

        // Variable-aware rename: where a spec's new variable value differs from the
        // source's value for the same variable, replace the source value. Each source
        // value is registered once.
        var seenValueRenames = new HashSet<string>(StringComparer.Ordinal);

        foreach (var s in allSpecs)
        {
            foreach (var kv in s.NewVariables)
            {
                if (!s.Source.Variables.TryGetValue(kv.Key, out var sourceValue))
                {
                    continue;
                }

                if (string.Equals(sourceValue, kv.Value, StringComparison.Ordinal))
                {
                    continue;
                }

                // Only the first spec that changes a given source value registers it, so later
                // specs mapping the same old value to something else have no effect.
                if (!seenValueRenames.Add(sourceValue))
                {
                    continue;
                }

                subs.Add(new CloneScriptRewriter.Substitution(
                    OldValue: sourceValue,
                    NewValue: kv.Value,
                    RawMatch: false));
            }
        }

        return subs;
    }

    private static void EmitRewriteDiagnostics(
        CloneSpec spec,
        CloneScriptRewriter.RewriteResult result,
        CloneHashPlanner.HashPlan plan,
        Action<string, string>? logSink)
    {
        if (logSink is null)
        {
            return;
        }

        var prefix = $"{spec.NewCategory}/{spec.NewName}";

        foreach (var entry in result.Counts)
        {
            var s = entry.Substitution;

            // A raw-match substitution with no hits is worth a warning because raw matches carry
            // the identity renames; non-raw substitutions that miss are silently skipped.
            if (s.RawMatch && entry.TotalMatches == 0)
            {
                logSink(
                    "WRN",
                    $"[{prefix}] substitution '{Truncate(s.OldValue, 40)}' -> '{Truncate(s.NewValue, 40)}' registered but found 0 occurrences.");
                continue;
            }

            if (entry.TotalMatches == 0)
            {
                continue;
            }

            var where = new List<string>();

            if (entry.QuotedMatches > 0)
            {
                where.Add($"{entry.QuotedMatches} literal");
            }

            if (entry.RawMatches > 0)
            {
                where.Add($"{entry.RawMatches} raw");
            }

            if (entry.CommentMatches > 0)
            {
                where.Add($"{entry.CommentMatches} comment");
            }

            logSink("INF", $"[{prefix}] rewrote '{Truncate(s.OldValue, 40)}' -> '{Truncate(s.NewValue, 40)}' ({string.Join(", ", where)})");
        }

        var hashJobs = plan.Jobs.Count;
        var hashUntouched = plan.Unchanged.Count;

        // The summary line is only shown when the plan found at least one hash literal.
        if (hashJobs + hashUntouched > 0)
        {
            logSink(
                "INF",
                $"[{prefix}] hash analysis: {hashJobs} remapped to cloned components, {hashUntouched} left untouched (deferred until a target connection is chosen).");
        }
    }

    /// <summary>
    /// Keeps max characters in total including the ellipsis: a 50-character value with max 40
    /// becomes its first 37 characters plus "...". A max below 3 would make the range invalid, but
    /// every caller passes 40.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..(max - 3)] + "...";

    /// <summary>
    /// Walks the exception's InnerException chain (up to six levels) and joins
    /// every message on its own line, so the log carries the root-cause text
    /// instead of stopping at the outer wrap.
    /// </summary>
    private static string FormatException(Exception ex)
    {
        var lines = new List<string>();
        Exception? current = ex;
        var depth = 0;

        // The six-level cap bounds output for long exception chains.
        while (current is not null && depth < 6)
        {
            // An empty message is replaced by the exception type name, so no level produces a
            // blank line.
            var msg = string.IsNullOrWhiteSpace(current.Message) ? current.GetType().Name : current.Message;
            lines.Add(depth == 0 ? msg : "  -> " + msg);
            current = current.InnerException;
            depth++;
        }

        return string.Join(Environment.NewLine, lines);
    }

}
