
namespace EldeTia.Database.Services;

/// <summary>
/// Thrown when a component listing cannot be trusted because one or more discoveries failed.
/// The message names the listing and every failed template.
/// </summary>
public sealed class ComponentListingException : InvalidOperationException
{
    /// <param name="category">Which listing was being compiled, in words.</param>
    /// <param name="failures">The discoveries that did not run cleanly.</param>
    public ComponentListingException(string category, IReadOnlyList<LiveQueryFailure> failures)
        : base(Describe(category, failures))
    {
        Category = category;
        // This is the caller's list itself, not a snapshot.
        Failures = failures;
    }

    /// <summary>Which listing was being compiled, in words.</summary>
    public string Category { get; }

    /// <summary>The discoveries that did not run cleanly.</summary>
    public IReadOnlyList<LiveQueryFailure> Failures { get; }

    /// <summary>
    /// Names the listing and every failure, so that a reader of the message has at least one
    /// template name to chase.
    /// </summary>
    public static string Describe(string category, IReadOnlyList<LiveQueryFailure> failures)
    {
        // Only failures is checked; the category is interpolated as is.
        ArgumentNullException.ThrowIfNull(failures);

        // TrimEnd keeps trailing newlines out of the joined text. For example, failures of
        // templates A and B give "template 'A': x; template 'B': y". An empty list leaves the
        // parentheses empty.
        var detail = string.Join("; ", failures.Select(f =>
            $"template '{f.Template.Name}': {f.Message.TrimEnd()}"));
        return $"The database could not list the components of category '{category}', " +
               $"so its listing is incomplete ({detail})";
    }
}
