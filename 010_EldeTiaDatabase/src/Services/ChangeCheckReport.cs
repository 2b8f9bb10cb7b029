using System.Collections.Generic;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Services;

/// <summary>Which workspace folders a change-check run scans.</summary>
public sealed record ComponentFolders(string Workspace, string Personal);

/// <summary>
/// A component template paired with the outcome of checking it.
/// </summary>
public sealed record CheckedComponent(DataTemplate Template, ChangeCheckOutcome Outcome);

/// <summary>
/// A whole-workspace change-check run: the report, the checked components, and
/// any requested name that matched nothing.
/// </summary>
public sealed record WorkspaceChangeCheckResult(
    ChangeCheckReport Report,
    IReadOnlyList<CheckedComponent> Checked,
    IReadOnlyList<string> UnmatchedNames);
