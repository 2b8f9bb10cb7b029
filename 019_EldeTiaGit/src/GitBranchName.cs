using System;

namespace EldeTia.Git;


/// <summary>
/// Answers whether a branch or bookmark name is one a Git repository would refuse to record.
/// </summary>
/// <remarks>
/// A pinned <see cref="GitReference"/> is a name handed on to <c>git checkout</c>, and
/// checkout runs every name through the reference-format rules — so a name such as
/// <c>Feature /FDW-5350/</c> is refused
/// outright, "<c>cannot setup tracking information ... is not a valid branch name</c>", and
/// the sync that asked for it stops before anything has been written.
///
/// Git does not publish the rules as a function, so this mirrors the set it documents and the
/// set <c>check_refname_format</c> enforces — and it refuses a little more than Git strictly
/// does: the check is for naming a branch on <i>this</i> machine, where any invalid name is a
/// name EldeTia is asked to write, so failing early is exactly the helpfulness the caller
/// wants. Hence the small spellings it forbids that Git still tolerates.
/// </remarks>
public static class GitBranchName
{

    /// <summary>
    /// Says, in plain words, why <paramref name="name"/> is something a Git repository will
    /// refuse — or, when there is no reason to suppose it is, <see langword="null"/>.
    /// </summary>
    public static string Problem(string name)
    {
        // Null counts as empty, so every later name[0] and last-character read has at least one
        // character to index.
        if (string.IsNullOrEmpty(name))
        {
            return "it is empty";
        }

        if (name[0] == '-')
        {
            return "it starts with '-'";
        }

        if (name == "@")
        {
            return "it is '@'";
        }

        if (name == "HEAD")
        {
            return "'HEAD' names the checked-out commit";
        }

        // A tab is both whitespace and control, so it is reported as whitespace; the first bad
        // character sets the message.
        foreach (char c in name)
        {
            if (char.IsWhiteSpace(c))
            {
                return "it holds whitespace";
            }

            if (char.IsControl(c))
            {
                return "it holds a control character";
            }

            if (c is '*' or ':' or '?' or '[' or '\\' or '^' or '~')
            {
                return $"it holds '{c}'";
            }
        }

        if (name.Contains("..", StringComparison.Ordinal))
        {
            return "it holds '..'";
        }

        if (name.Contains("@{", StringComparison.Ordinal))
        {
            return "it holds '@{'";
        }

        if (name[name.Length - 1] == '.')
        {
            return "it ends with '.'";
        }

        // With both ends checked here, an empty part in the split below can only come from two
        // slashes in a row.
        if (name[0] == '/' || name[name.Length - 1] == '/')
        {
            return "it starts or ends with '/'";
        }

        foreach (string part in name.Split('/'))
        {
            if (part.Length == 0)
            {
                return "it holds '//'";
            }

            // This also refuses a lone '.' part, as in "a/./b".
            if (part[0] == '.')
            {
                return "a part of it starts with '.'";
            }

            // Checked per part, so "x.lock/y" is refused as well as "x.lock".
            if (part.EndsWith(".lock", StringComparison.Ordinal))
            {
                return "a part of it ends with '.lock'";
            }
        }

        // Null means none of these rules matched, not that the repository will accept the name.
        return null;
    }

}
