using System.Text.RegularExpressions;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

internal static class
ComponentVariableHydrator
{
    private static readonly ILogger _log = EldeTia.Common.Logging.LogManager.GetCurrentClassLogger();

    private static readonly Regex _namePatternRegex = new(
        @"^\$\{([\w.]+)\}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Populates <paramref name="component"/>.Variables from the live database by
    /// executing the matching component template's DynamicQueries and picking
    /// the row identified by the inbound component.
    /// </summary>
    /// <remarks>
    /// Resolution order:
    /// <list type="number">
    /// <item>Template-query hydration via <see cref="IComponentQueryService.GetComponentsFromDatabaseAsync"/>.
    ///       The matching row's variables populate <see cref="SqlComponent.Variables"/>.</item>
    /// <item>Template name pattern — a template whose name is a pure
    ///       <c>${X}</c> placeholder is populated from the inbound name.</item>
    /// <item>LiteDB cache, only when the connection summary on disk matches the active session.</item>
    /// </list>
    /// </remarks>
    public static async Task EnsureHydratedAsync(
        SqlComponent component,
        IEldeTiaTemplate? template,
        IDatabaseSession? session,
        ILiteDbService liteDb,
        IComponentQueryService? queryService = null,
        CancellationToken cancellationToken = default)
    {
        // Variables are considered fresh only when they were tagged with this session's
        // connection. Otherwise the component is hydrated again, so a component carried over from
        // another connection gets reloaded.
        if (HasFreshVariablesForSession(component, session))
        {
            return;
        }

        // Live template queries take priority over the cache. Without a category, no template set
        // can be chosen, so this step is skipped entirely.
        if (queryService is not null && session is not null
            && !string.IsNullOrEmpty(component.Category))
        {
            try
            {
                var dbComponents = await queryService
                    .GetComponentsFromDatabaseAsync(component.Category, session, cancellationToken)
                    .ConfigureAwait(false);

                var matched = FindMatchingRow(component, dbComponents);
                // A matched row with no variables counts as a miss, so the name-pattern fallback
                // and then the cache still get a chance.
                if (matched is not null && matched.Variables.Count > 0)
                {
                    ReplaceVariables(component, matched.Variables, session.ConnectionSummary);
                    // DefinitionId and TemplateName are filled in only when they are empty.
                    // Identifiers the caller already set are never overwritten.
                    if (string.IsNullOrEmpty(component.DefinitionId) && !string.IsNullOrEmpty(matched.DefinitionId))
                    {
                        component.DefinitionId = matched.DefinitionId;
                    }
                    if (string.IsNullOrEmpty(component.TemplateName) && !string.IsNullOrEmpty(matched.TemplateName))
                    {
                        component.TemplateName = matched.TemplateName;
                    }
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.LogWarning(
                    ex,
                    "Template-query hydration failed for {Category}/{Name}",
                    component.Category,
                    component.FileName);
            }
        }

        // Pure ${X} name fallback — only when the template's name is wholly
        // a ${X} placeholder, so the inbound name is the disambiguating value.
        if (template is not null && session is not null)
        {
            var patternKey = ExtractTemplateNamePatternKey(template);
            if (!string.IsNullOrEmpty(patternKey))
            {
                var synthesized = CompositeColumnResolver.HydrateVariablesFromName(
                    template,
                    component,
                    session,
                    patternKey);

                if (synthesized is { Count: > 0 })
                {
                    ReplaceVariables(component, synthesized, session.ConnectionSummary);
                    return;
                }
            }
        }

        // The cache is used only when the connection summary it was last written under equals the
        // active one. An empty stored summary never matches, so an untagged cache is never
        // trusted.
        if (session is not null && IsCacheCurrentForSession(liteDb, session))
        {
            var cached = liteDb.GetComponent(component.Category, component.FileName);
            if (cached is not null && cached.Variables.Count > 0)
            {
                ReplaceVariables(component, cached.Variables, session.ConnectionSummary);
                if (string.IsNullOrEmpty(component.DefinitionId) && !string.IsNullOrEmpty(cached.DefinitionId))
                {
                    component.DefinitionId = cached.DefinitionId;
                }
                return;
            }
        }

        // This path leaves Variables as they were, including any stale values, and
        // VariablesSourceConnection is not updated.
        _log.LogWarning(
            "Could not hydrate Variables for {Category}/{Name}: live DB resolution returned nothing and no env-matching LiteDB entry. Extract will be rejected by the extraction service to avoid emitting a blank-data script.",
            component.Category,
            component.FileName);
    }

    /// <summary>
    /// Picks the row from a template-query result set that matches the inbound
    /// component. Match priority: <see cref="SqlComponent.Id"/> first, then
    /// <see cref="SqlComponent.Name"/> (e.g. when the inbound is a bare value
    /// like "B-1245"). Returns null when neither matches.
    /// </summary>
    private static SqlComponent? FindMatchingRow(
        SqlComponent inbound,
        IReadOnlyList<SqlComponent> rows)
    {
        if (rows.Count == 0)
        {
            return null;
        }

        var inboundId = inbound.Id;
        // The Id comparison comes first because it identifies the row exactly. The Name comparison
        // is the fallback for a caller that only knows the displayed value, and it returns the
        // first of any duplicates.
        var match = rows.FirstOrDefault(r => string.Equals(r.Id, inboundId, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match;
        }

        return rows.FirstOrDefault(r => string.Equals(r.Name, inbound.Name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasFreshVariablesForSession(
        SqlComponent component,
        IDatabaseSession? session)
    {
        if (component.Variables.Count == 0)
        {
            return false;
        }

        // No session available — variables cannot be verified against a
        // connection, so they are not treated as fresh.
        if (session is null)
        {
            return false;
        }

        // Session present: variables are only fresh when they were tagged with
        // the matching connection summary. Otherwise we re-query so a user
        // switching profiles never sees a stale row.
        return string.Equals(
            component.VariablesSourceConnection,
            session.ConnectionSummary,
            StringComparison.OrdinalIgnoreCase);
    }

    internal static void ReplaceVariables(
        SqlComponent component,
        IReadOnlyDictionary<string, string> source,
        string sourceConnection)
    {
        // Clearing before copying means no key from an earlier connection survives. Tagging the
        // connection last lets HasFreshVariablesForSession accept these values on the next call.
        component.Variables.Clear();
        foreach (var kvp in source)
        {
            component.Variables[kvp.Key] = kvp.Value;
        }

        component.VariablesSourceConnection = sourceConnection;
    }

    private static bool IsCacheCurrentForSession(ILiteDbService liteDb, IDatabaseSession session)
    {
        var summary = liteDb.GetLastConnectionSummary();
        return !string.IsNullOrEmpty(summary)
               && string.Equals(summary, session.ConnectionSummary, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detects a pure <c>${X}</c> pattern in the template's name, so the
    /// inbound name itself is the disambiguating value.
    /// </summary>
    private static string? ExtractTemplateNamePatternKey(IEldeTiaTemplate template)
    {
        var pattern = template.Name;
        if (string.IsNullOrEmpty(pattern))
        {
            return null;
        }

        // Bare `${X}` means the whole inbound name becomes the filter value.
        // Mixed shapes (e.g. `${One} ${Two}`, `prefix-${X}`) leave the
        // caller to resolve variables manually.
        var match = _namePatternRegex.Match(pattern);
        if (!match.Success)
        {
            return null;
        }

        // The key is rebuilt in its placeholder form. For example, the name "${Order.Id}" returns
        // "${Order.Id}", which matches how column keys are written in template names.
        return "${" + match.Groups[1].Value + "}";
    }

}
