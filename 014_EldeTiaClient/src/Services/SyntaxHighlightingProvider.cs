/*
 * Lazily creates three shared highlighting definitions and recolours their named colours in place.
 * SQL is loaded from an application asset, while diff and XML are taken from AvaloniaEdit's global
 * highlighting manager. Each getter builds its definition at most once under one lock, applies the
 * dark or light palette chosen by IsDarkTheme, and then tries to attach a single theme-change
 * handler. That handler reapplies the matching palette to every definition created so far. Callers
 * always receive the same instance, so a recolouring is seen by every user of that definition
 * object.
 */
using System;
using System.IO;
using System.Xml;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Styling;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;
using Color = Avalonia.Media.Color;

namespace EldeTia.Client.Services;

/// <summary>
/// Provides AvaloniaEdit highlighting definitions (SQL, Diff, XML) used by
/// the SQL query editor, DataGridRowDetail, and review windows.
///
/// The AvaloniaEdit XML definitions assign FontWeight Bold / Italic to many
/// named colours via &lt;Font&gt; attributes. This provider mutates the loaded
/// definition's HighlightingColor entries after load to clear those weights,
/// then reapplies the colours whenever the active Avalonia theme variant changes.
/// </summary>
public static class SyntaxHighlightingProvider
{
    private const string SqlXshdResourceUri = "avares://EldeTia.Client/Assets/Highlighting/SqlSyntax.xshd";

    /// <summary>
    /// _gate serialises the check-and-create step in the three getters, so concurrent first calls
    /// build only one definition each.
    /// </summary>
    private static readonly object _gate = new();
    private static IHighlightingDefinition? _sql;
    private static IHighlightingDefinition? _diff;
    private static IHighlightingDefinition? _xml;
    /// <summary>
    /// Set only after the handler has actually been attached, so at most one subscription exists
    /// however many definitions are created.
    /// </summary>
    private static bool _themeWatcherWired;

    public static IHighlightingDefinition GetSqlDefinition()
    {
        lock (_gate)
        {
            // Only the first call loads and colours the definition; later calls return the cached
            // object unchanged.
            if (_sql is null)
            {
                _sql = LoadSqlXshd();
                ApplySqlPalette(_sql, IsDarkTheme());
                // If Application.Current is still null here, no handler is attached. The attempt
                // is repeated only when another of the three definitions is created for the first
                // time.
                EnsureThemeWatcher();
            }
            return _sql;
        }
    }

    public static IHighlightingDefinition GetDiffDefinition()
    {
        lock (_gate)
        {
            if (_diff is null)
            {
                // AvaloniaEdit ships a built-in "Patch" (unified diff) definition
                _diff = HighlightingManager.Instance.GetDefinition("Patch")
                    ?? throw new InvalidOperationException("AvaloniaEdit 'Patch' highlighting definition is unavailable.");
                ApplyDiffPalette(_diff, IsDarkTheme());
                EnsureThemeWatcher();
            }
            return _diff;
        }
    }

    public static IHighlightingDefinition GetXmlDefinition()
    {
        lock (_gate)
        {
            if (_xml is null)
            {
                // As with the diff definition, a missing "XML" definition throws and leaves _xml
                // null for a later retry.
                _xml = HighlightingManager.Instance.GetDefinition("XML")
                    ?? throw new InvalidOperationException("AvaloniaEdit 'XML' highlighting definition is unavailable.");
                ApplyXmlPalette(_xml, IsDarkTheme());
                EnsureThemeWatcher();
            }
            return _xml;
        }
    }

    /// <summary>
    /// Loads the <c>.xshd</c> SQL syntax from the application's assets, using the
    /// global highlighting manager to resolve references. The colour palette is
    /// applied separately.
    /// </summary>
    private static IHighlightingDefinition LoadSqlXshd()
    {
        // If the asset is missing or the XSHD is invalid, the exception propagates out of
        // GetSqlDefinition and _sql stays null.
        using var stream = AssetLoader.Open(new Uri(SqlXshdResourceUri));
        using var reader = XmlReader.Create(stream);
        return HighlightingLoader.Load(reader, HighlightingManager.Instance);
    }

    private static void EnsureThemeWatcher()
    {
        // The flag stays false when there is no application yet, so a later call can still
        // subscribe.
        if (_themeWatcherWired) return;
        var app = Avalonia.Application.Current;
        if (app is null) return;
        // The handler is never removed. Definitions that are still null are skipped, and any
        // created later receive their palette from their own getter.
        app.ActualThemeVariantChanged += (_, _) =>
        {
            var dark = IsDarkTheme();
            if (_sql != null) ApplySqlPalette(_sql, dark);
            if (_diff != null) ApplyDiffPalette(_diff, dark);
            if (_xml != null) ApplyXmlPalette(_xml, dark);
        };
        _themeWatcherWired = true;
    }

    private static bool IsDarkTheme()
    {
        var variant = Avalonia.Application.Current?.ActualThemeVariant;
        // With no application or no theme variant, the dark palette is used.
        if (variant is null) return true;
        // Only a variant whose key text is exactly "Dark" counts as dark. Light, custom variants
        // and a null key all get the light palette.
        return string.Equals(variant.Key?.ToString(), "Dark", StringComparison.Ordinal);
    }

    // ---------------------------------------------------------
    // SQL palette (based on VS Code Dark+ / Light+ theme colors)
    // ---------------------------------------------------------

    private static void ApplySqlPalette(IHighlightingDefinition def, bool dark)
    {
        // Every entry goes through Set, so a colour name that the loaded XSHD does not declare is
        // skipped rather than causing an error.
        if (dark)
        {
            // VS Code Dark+ theme equivalents
            Set(def, "Comment",                Color.Parse("#6A9955"));
            Set(def, "String",                  Color.Parse("#CE9178"));
            Set(def, "Number",                  Color.Parse("#B5CEA8"));
            Set(def, "Keyword",                 Color.Parse("#569CD6"));
            Set(def, "DataType",                Color.Parse("#4EC9B0"));
            Set(def, "Function",                Color.Parse("#DCDCAA"));
            Set(def, "Variable",                Color.Parse("#9CDCFE"));
            Set(def, "Operator",                Color.Parse("#D4D4D4"));
        }
        else
        {
            // VS Code Light+ theme equivalents
            Set(def, "Comment",                Color.Parse("#008000"));
            Set(def, "String",                  Color.Parse("#A31515"));
            Set(def, "Number",                  Color.Parse("#098658"));
            Set(def, "Keyword",                 Color.Parse("#0000FF"));
            Set(def, "DataType",                Color.Parse("#267F99"));
            Set(def, "Function",                Color.Parse("#795E26"));
            Set(def, "Variable",                Color.Parse("#001080"));
            Set(def, "Operator",                Color.Parse("#000000"));
        }
    }

    // ---------------------------------------------------------
    // Diff palette (based on VS Code Dark+ / Light+ theme colors)
    // ---------------------------------------------------------

    private static void ApplyDiffPalette(IHighlightingDefinition def, bool dark)
    {
        // These names have to match the named colours in AvaloniaEdit's built-in Patch definition;
        // any name that does not match changes nothing.
        if (dark)
        {
            // VS Code Dark+ theme equivalents
            Set(def, "AddedText",              Color.Parse("#6A9955"));
            Set(def, "RemovedText",             Color.Parse("#F48771"));
            Set(def, "UnchangedText",           Color.Parse("#D4D4D4"));
            Set(def, "Position",                Color.Parse("#569CD6"));
            Set(def, "Header",                  Color.Parse("#DCDCAA"));
            Set(def, "FileName",                Color.Parse("#4EC9B0"));
        }
        else
        {
            // VS Code Light+ theme equivalents
            Set(def, "AddedText",              Color.Parse("#098658"));
            Set(def, "RemovedText",             Color.Parse("#CD3131"));
            Set(def, "UnchangedText",           Color.Parse("#000000"));
            Set(def, "Position",                Color.Parse("#0000FF"));
            Set(def, "Header",                  Color.Parse("#795E26"));
            Set(def, "FileName",                Color.Parse("#267F99"));
        }
    }

    // ---------------------------------------------------------
    // XML palette (based on VS Code Dark+ / Light+ theme colors)
    // ---------------------------------------------------------

    private static void ApplyXmlPalette(IHighlightingDefinition def, bool dark)
    {
        // Several XML names share one dark colour, while the light branch gives XmlTag a value of
        // its own; names missing from the built-in definition are skipped.
        if (dark)
        {
            // VS Code Dark+ theme equivalents
            Set(def, "Comment",                Color.Parse("#6A9955"));
            Set(def, "CData",                  Color.Parse("#DCDCAA"));
            Set(def, "DocType",                Color.Parse("#569CD6"));
            Set(def, "XmlDeclaration",         Color.Parse("#569CD6"));
            Set(def, "XmlTag",                 Color.Parse("#569CD6"));
            Set(def, "AttributeName",          Color.Parse("#9CDCFE"));
            Set(def, "AttributeValue",         Color.Parse("#CE9178"));
            Set(def, "Entity",                 Color.Parse("#DCDCAA"));
            Set(def, "BrokenEntity",           Color.Parse("#F48771"));
        }
        else
        {
            // VS Code Light+ theme equivalents
            Set(def, "Comment",                Color.Parse("#008000"));
            Set(def, "CData",                  Color.Parse("#795E26"));
            Set(def, "DocType",                Color.Parse("#0000FF"));
            Set(def, "XmlDeclaration",         Color.Parse("#0000FF"));
            Set(def, "XmlTag",                 Color.Parse("#800000"));
            Set(def, "AttributeName",          Color.Parse("#E50000"));
            Set(def, "AttributeValue",         Color.Parse("#0451A5"));
            Set(def, "Entity",                 Color.Parse("#795E26"));
            Set(def, "BrokenEntity",           Color.Parse("#CD3131"));
        }
    }

    /// <summary>
    /// Set changes the existing HighlightingColor object itself, giving it a solid brush from the
    /// colour. Because weight and style are reset on every call, a theme switch never brings back
    /// the styling from the definition file.
    /// </summary>
    private static void Set(IHighlightingDefinition def, string name, Avalonia.Media.Color foreground)
    {
        var color = def.GetNamedColor(name);
        // An unknown name is a silent no-op.
        if (color is null) return;
        color.Foreground = new SimpleHighlightingBrush(foreground);
        color.FontWeight = Avalonia.Media.FontWeight.Normal;
        color.FontStyle  = Avalonia.Media.FontStyle.Normal;
    }
}
