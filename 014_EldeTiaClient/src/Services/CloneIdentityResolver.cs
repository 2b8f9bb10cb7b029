using System.Collections.Generic;
using System.Linq;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.Client.Services;

/// <summary>
/// Resolves a template's identity for clone propagation and decides cloneability based on the
/// template's <c>Cloneable</c> flag and on pattern-driven detection.
///
/// Category and Name may carry placeholders (e.g. <c>{modelname}</c>) that are resolved against
/// the new component's variable values.
/// </summary>
internal static class CloneIdentityResolver
{
    /// <summary>
    /// Reasons a template cannot be cloned. A <see cref="DataTemplate"/> with
    /// <c>Cloneable = false</c> means the author explicitly opted out, while a non-DataTemplate
    /// implementation is type-incompatible with the clone flow entirely.
    /// </summary>
    public enum CloneEligibility
    {
        Cloneable,
        NotADataTemplate,
        MarkedNotCloneable
    }

    public static (string Category, string Name) Resolve(
        IEldeTiaTemplate? template,
        IReadOnlyDictionary<string, string> variables,
        string fallbackCategory,
        string fallbackName)
    {
        var rawCategory = template?.Category ?? fallbackCategory;
        var rawName = template?.Name ?? fallbackName;

        var category = rawCategory;
        var name = rawName;
        // Keys are replaced in dictionary order by plain ordinal substring replacement. A value
        // that itself contains another key may be replaced again by a later pair.
        foreach (var pair in variables)
        {
            if (string.IsNullOrEmpty(pair.Key)) continue;
            category = category.Replace(pair.Key, pair.Value ?? string.Empty);
            name = name.Replace(pair.Key, pair.Value ?? string.Empty);
        }

        // Placeholders that resolve to nothing fall back here, e.g. "{modelname}" with value ""
        // gives "", so fallbackCategory is used.
        if (string.IsNullOrWhiteSpace(category)) category = fallbackCategory;
        if (string.IsNullOrWhiteSpace(name)) name = fallbackName;

        return (category, name);
    }

    public static CloneEligibility GetEligibility(IEldeTiaTemplate? template)
    {
        // A null template also lands here, so it reports NotADataTemplate rather than throwing.
        if (template is not DataTemplate dataTemplate)
        {
            return CloneEligibility.NotADataTemplate;
        }

        return dataTemplate.Cloneable
            ? CloneEligibility.Cloneable
            : CloneEligibility.MarkedNotCloneable;
    }

    public static bool IsCloneable(IEldeTiaTemplate? template)
        => GetEligibility(template) == CloneEligibility.Cloneable;

    /// <summary>
    /// True when the template has <c>DynamicQueries</c> and its name or category contains one of
    /// the supplied variable keys. Pattern-driven templates produce variable-driven data, so they
    /// should not be tracked as cloneable refinement sources.
    /// </summary>
    public static bool IsPatternDriven(IEldeTiaTemplate? template, IEnumerable<string> variableKeys)
    {
        if (template == null) return false;
        // Templates without dynamic queries are never pattern-driven, whatever their name holds.
        if (template.DynamicQueries.Count == 0) return false;

        // The "|" joins name and category, so a key can't match across the boundary, e.g. a name
        // ending "{mod" and a category starting "el}".
        var haystack = (template.Name ?? string.Empty) + "|" + (template.Category ?? string.Empty);
        foreach (var key in variableKeys)
        {
            if (string.IsNullOrEmpty(key)) continue;
            if (haystack.Contains(key))
            {
                return true;
            }
        }
        return false;
    }

    public static IEldeTiaTemplate? ResolveTemplate(
        ITemplateService? templateService,
        SqlComponent? component)
    {
        if (templateService == null || component == null) return null;

        // The list is materialised once, so each fallback pass scans the same snapshot.
        var all = templateService.GetTemplates().ToList();

        if (!string.IsNullOrEmpty(component.DefinitionId))
        {
            // DefinitionId is matched first and ordinally; when it finds a template the component
            // is returned unchanged, with no write-back.
            var byId = all.FirstOrDefault(t =>
                !string.IsNullOrEmpty(t.ComponentId)
                && t.ComponentId.Equals(component.DefinitionId, System.StringComparison.Ordinal));
            if (byId != null) return byId;
        }

        if (!string.IsNullOrEmpty(component.TemplateName))
        {
            // Name plus category beats name alone, so two templates sharing a name in different
            // categories resolve to the one whose category (compared ignoring case) also matches.
            var byNameCat = all.FirstOrDefault(t =>
                !string.IsNullOrEmpty(t.Name)
                && t.Name.Equals(component.TemplateName, System.StringComparison.Ordinal)
                && !string.IsNullOrEmpty(t.Category)
                && !string.IsNullOrEmpty(component.Category)
                && t.Category.Equals(component.Category, System.StringComparison.OrdinalIgnoreCase));
            if (byNameCat != null)
            {
                // Later lookups for this component then take the DefinitionId path first. The
                // write is skipped when the template has no ComponentId.
                if (!string.IsNullOrEmpty(byNameCat.ComponentId))
                    component.DefinitionId = byNameCat.ComponentId;
                return byNameCat;
            }

            var byName = all.FirstOrDefault(t =>
                !string.IsNullOrEmpty(t.Name)
                && t.Name.Equals(component.TemplateName, System.StringComparison.Ordinal));
            if (byName != null)
            {
                if (!string.IsNullOrEmpty(byName.ComponentId))
                    component.DefinitionId = byName.ComponentId;
                return byName;
            }
        }

        if (!string.IsNullOrEmpty(component.Category))
        {
            // A category-only match is the loosest fallback and takes the first template in that
            // category, whatever its name.
            var byCat = all.FirstOrDefault(t =>
                !string.IsNullOrEmpty(t.Category)
                && t.Category.Equals(component.Category, System.StringComparison.OrdinalIgnoreCase));
            if (byCat != null)
            {
                if (!string.IsNullOrEmpty(byCat.ComponentId))
                    component.DefinitionId = byCat.ComponentId;
                return byCat;
            }
        }

        return null;
    }
}
