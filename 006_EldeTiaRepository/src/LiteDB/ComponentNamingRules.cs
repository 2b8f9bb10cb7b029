using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using EldeTia.Common.Workspace;
using EldeTia.Repository.Model;

namespace EldeTia.Repository.LiteDB
{
	/// <summary>
	/// A component's naming rules, as the file name of a component is made out — the in-force
	/// application of a workspace's rules to a name — and the fingerprint of those rules, for
	/// taking a snapshot to be the catalogue they describe.
	/// </summary>
	/// <remarks>
	/// The one place a name is made from a component, and so the one place the naming rules
	/// govern a name — a relaxation of those rules alters the name this returns for a file they
	/// made; a restart does not, for the name is made as it is asked for.
	/// </remarks>
	public sealed class ComponentNamingRules
	{
		/// <summary>
		/// Make a component's naming rules from the file name of a component, and the
		/// fingerprint of those rules.
		/// </summary>
		/// <remarks>
		/// The fingerprint is a claim for some different application of the rules, and in
		/// particular the one joint by which a snapshot is taken to be made with those rules — it
		/// is no comparison to make, and holds no truth about the rules in force.
		/// </remarks>
		public ComponentNamingRules(Func<string, string> fileNameOf, Func<string> fingerprint)
		{
			FileNameOf = fileNameOf;
			Fingerprint = fingerprint;
		}

		/// <summary>
		/// The naming rules in force, as the file name of a component is made out with them.
		/// </summary>
		public static ComponentNamingRules InForce { get; } = new ComponentNamingRules(
			SqlComponent.FileNameOf,
			FingerprintInForce);

		/// <summary>
		/// The file name of a component, as made out with these naming rules.
		/// </summary>
		public Func<string, string> FileNameOf { get; }

		/// <summary>
		/// The fingerprint of these naming rules for a snapshot — see the constructor for making
		/// a fingerprint that claims some different application of the rules.
		/// </summary>
		public Func<string> Fingerprint { get; }

		/// <summary>
		/// The fingerprint of the naming rules in force, for taking a snapshot to be made with
		/// those rules — what keeps a name a snapshot is the catalogue of the rules that name
		/// was made with.
		/// </summary>
		/// <remarks>
		/// Build identity names whichever process wrote a snapshot — a restart does, so a verdict
		/// from before it still fences a write. The workspace configuration is neither an
		/// enumerable of the rules nor one of their arguments, so the rules it makes them from
		/// serialise themselves into the joint. Two applications that make the same name produce
		/// the same fingerprint; two that do not produce different ones.
		/// </remarks>
		private static string FingerprintInForce()
		{
			StringBuilder fingerprint = new StringBuilder();

			// Build identity comes first, so a snapshot from another build never matches, whatever
			// its rules.
			Append(Code, ref fingerprint);

			// The configuration is read at each call, so a change to it alters the fingerprint
			// without a restart.
			WorkspaceConfiguration? configuration = EldeTia.Common.Utils.FileNameFormatter.Instance.WorkspaceConfiguration;

			// This marker tells a missing configuration apart from a configuration whose
			// formatting rules are null. Both end in a single null field below.
			Append(configuration is null ? null : "configured", ref fingerprint);

			FormattingRules? formatting = configuration?.FormattingRules;

			if (formatting is null)
			{
				Append(null, ref fingerprint);
				return fingerprint.ToString();
			}

			Append(formatting.CaseFormatting.ToString(), ref fingerprint);
			Append(formatting.EnforceSingleSpace ? "single space" : "spaces kept", ref fingerprint);

			List<SearchReplaceItem>? search = formatting.SearchReplaceItems;

			if (search is null)
			{
				Append(null, ref fingerprint);
				return fingerprint.ToString();
			}

			// The count goes before the items so the list's extent is fixed. One item "x" then two
			// fields can never match two items whose texts shift across fields.
			Append(search.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), ref fingerprint);

			foreach (SearchReplaceItem item in search)
			{
				// A null item still takes a field, so the items after it keep their positions.
				if (item is null)
				{
					Append(null, ref fingerprint);
					continue;
				}

				// Disabled items are still fingerprinted, so toggling one changes the fingerprint
				// even when its texts are unchanged.
				Append(item.IsEnabled ? "enabled" : "disabled", ref fingerprint);
				Append(item.SearchText, ref fingerprint);
				Append(item.ReplaceText, ref fingerprint);
			}

			return fingerprint.ToString();
		}

		/// <summary>
		/// The source the rules are made from — the two assemblies whose module versions name
		/// the logic, and the runtime that runs it, all that a written name comes from. None of
		/// the environment is worked in: a process that differs there but not in the assemblies
		/// or the runtime computes the same name, so it is not fenced off as a different
		/// application.
		/// </summary>
		private static readonly string Code = string.Join(
			separator: (char)32,
			typeof(EldeTia.Common.Utils.FileNameFormatter).Assembly.ManifestModule.ModuleVersionId.ToString("N"),
			typeof(SqlComponent).Assembly.ManifestModule.ModuleVersionId.ToString("N"),
			RuntimeInformation.FrameworkDescription);

		/// <summary>
		/// Append one field of the fingerprint — a null is a field of its own, and every field
		/// carries its own length, so no value can be another's.
		/// </summary>
		private static void Append(string? value, ref StringBuilder fingerprint)
		{
			// A null is a field of its own, and each one carries its length, so no two can be
			// another's between them.
			if (value is null)
			{
				// A null is written as "-;", which no length-prefixed field can match, since those
				// always start with a digit. So an empty string ("0:;") and a null stay distinct.
				fingerprint.Append("-;");
				return;
			}

			// The length prefix keeps a value containing ':' or ';' from reading as two fields.
			// For example, "ab" becomes "2:ab;" and "a;b" becomes "3:a;b;".
			fingerprint.Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
				.Append(':')
				.Append(value)
				.Append(';');
		}
	}
}
