/*
 * Decides whether the running build satisfies a template's MinEldeTiaVersion header. ProblemWith
 * reads the header through TemplateHeader and rejects a minimum that IsWellFormed refuses. It then
 * asks IsMetBy, which compares the two versions after Normalise pads both to Major.Minor.Patch,
 * and Describe builds the message used when the check fails.
 */
using System.Linq;
using System.Reflection;

namespace EldeTia.Templates.Services;

public static class EldeTiaVersionRequirement
{
    /// <summary>
    /// Empty when the assembly has no informational version; IsMetBy finds that not well formed and
    /// lets every template through.
    /// </summary>
    public static string RunningVersion { get; } = typeof(EldeTiaVersionRequirement).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;

    public static bool IsWellFormed(string value)
    {
        bool numeric = value != null && value.All(c => char.IsAsciiDigit(c) || c == '.');
        if (numeric)
        {
            int dots = value.Count(c => c == '.');
            numeric = dots == 1 || dots == 2;
        }
        return numeric && Version.TryParse(value, out _);
    }

    public static bool IsMetBy(string minimum, string running)
    {
        string version = running.Split('+')[0];

        // A version ending in "-local" is not a published release but the build under development, so it satisfies any requirement.
        if (version.EndsWith("-local", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any other pre-release suffix is measured against its core.
        version = version.Split('-')[0];

        // When either side cannot be parsed, the requirement cannot be judged and is not enforced.
        if (!IsWellFormed(version) || !IsWellFormed(minimum))
        {
            return true;
        }

        // For example, running "2.1.0-beta+abc" becomes 2.1.0 and minimum "2.1" becomes 2.1.0, and
        // equal counts as met.
        return Normalise(Version.Parse(version)) >= Normalise(Version.Parse(minimum));
    }

    public static string Describe(string templateFileName, string minimum, string running)
    {
        string version = running.Split('+')[0];

        return $"Template '{templateFileName}' needs EldeTia {minimum} or later, and this is version {version}. " +
               "It cannot be used until EldeTia is upgraded.";
    }

    /// <summary>
    /// Minimums that are not well formed, null among them, are dropped, and null is returned when
    /// none remain. Of equal versions such as "2.1" and "2.1.0", the one listed first wins because
    /// the sort is stable.
    /// </summary>
    public static string Highest(IEnumerable<string> minimums) => minimums
        .Where(IsWellFormed)
        .OfType<string>()
        .OrderByDescending(m => Normalise(Version.Parse(m)))
        .FirstOrDefault();

    public static string ProblemWith(string filePath, string running)
    {
        string minimum = TemplateHeader.Read(filePath)?.MinEldeTiaVersion;
        if (minimum == null)
        {
            return null;
        }

        string file = Path.GetFileName(filePath);

        if (!IsWellFormed(minimum))
        {
            return $"Template '{file}' has MinEldeTiaVersion '{minimum}', which is not a version: give Major.Minor or Major.Minor.Patch.";
        }

        return IsMetBy(minimum, running) ? null : Describe(file, minimum, running);
    }

    public static string ProblemWithDataTemplate(string filePath, string running)
    {
        TemplateHeader header = TemplateHeader.Read(filePath);
        // Any other root, or an unreadable file, gives null.
        if (header is not { IsDataComponent: true })
        {
            return null;
        }

        return ProblemWith(filePath, running);
    }

    // Major.Minor.Patch, with an absent Patch read as zero, so that a two-part and a three-part version of the same release compare equal.
    private static Version Normalise(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0));
}
