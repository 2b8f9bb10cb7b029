namespace EldeTia.Database.Services;

/// <summary>One input file to inflate: where it was read from and its text.</summary>
public sealed record ArtifactContent(string Path, string Text);
