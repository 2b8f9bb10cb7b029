using JetBrains.Annotations;

namespace EldeTia.Database.Services;

/// <summary>
/// What reading an input file gave back: the content ready to save or look at, with the warnings
/// and errors that came with it.
/// </summary>
[UsedImplicitly]
public sealed class ArtifactInflationResult
{
   /// <summary>Whether <see cref="Content"/> is usable.</summary>
   [UsedImplicitly]
   public bool Success { get; private init; }

   /// <summary>The name the content should be saved under; its extension says what it is.</summary>
   [UsedImplicitly]
   public string FileName { get; private init; } = string.Empty;

   /// <summary>The usable text: the inflated script, or the input text itself.</summary>
   [UsedImplicitly]
   public string Content { get; private init; } = string.Empty;

   /// <summary><c>true</c> when <see cref="Content"/> was inflated from a data document.</summary>
   [UsedImplicitly]
   public bool WasInflated { get; private init; }

   /// <summary>Things worth knowing that did not stop the read.</summary>
   [UsedImplicitly]
   public IReadOnlyList<string> Warnings { get; private init; } = [];

   /// <summary>What stopped the read; empty when <see cref="Success"/> is <c>true</c>.</summary>
   [UsedImplicitly]
   public IReadOnlyList<string> Errors { get; private init; } = [];

   /// <summary>An input that is not a data document (a script, or a file of some other kind).</summary>
   public static ArtifactInflationResult Copied(string fileName, string content) =>
      new() { Success = true, FileName = fileName, Content = content, WasInflated = false };

   /// <summary>A data document turned back into the script that created it.</summary>
   public static ArtifactInflationResult Inflated(
      string fileName, string sql, IReadOnlyList<string> warnings) =>
      new() { Success = true, FileName = fileName, Content = sql, WasInflated = true, Warnings = warnings };

   /// <summary>The read did not produce anything to use.</summary>
   public static ArtifactInflationResult Failed(string error) =>
      new() { Success = false, Errors = [error] };

   /// <summary>The read did not produce anything to use, together with any warnings.</summary>
   public static ArtifactInflationResult Failed(
      IReadOnlyList<string> errors, IReadOnlyList<string> warnings) =>
      new() { Success = false, Errors = errors, Warnings = warnings };
}
