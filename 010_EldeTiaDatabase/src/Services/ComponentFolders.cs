namespace EldeTia.Database.Services;

/// <summary>
/// The two component folders: the shared workspace and the person's own.
/// </summary>
/// <remarks>
/// A record gives the two strings names at the definition, so no call site has to remember
/// which position means what.
/// </remarks>
public sealed record ComponentFolders(string Workspace, string Personal);
