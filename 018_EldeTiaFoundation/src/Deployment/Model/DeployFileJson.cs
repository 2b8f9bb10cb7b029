using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldeTia.Foundation.Deployment.Model;

/// <summary>
/// Reads and writes the <c>Publish-Deploy.json</c> deployment file.
/// </summary>
internal static class DeployFileJson
{
	/// <summary>The <c>version</c> this file is written at and the only one it reads.</summary>
	internal const int FormatVersion = 1;

	/// <summary>
	/// The format's clock — wall-clock, without an offset.
	/// </summary>
	private const string DateFormat = "yyyy-MM-ddTHH:mm:ss";

	/// <summary>
	/// One options instance serves both directions, so the unknown-member rule applies on read and
	/// null members are left out on write.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
		// Disallow, not Skip: a misspelt member is an error rather than being
		// dropped silently.
		, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
	};

	/// <summary>
	/// Serializes <paramref name="deployFile" /> to JSON.
	/// </summary>
	/// <remarks>
	/// <see cref="DeployFile.Mode" /> is always written; an unset mode is
	/// written as <c>Pinned</c>.
	/// </remarks>
	internal static string Serialize(DeployFile deployFile)
	{
		ArgumentNullException.ThrowIfNull(deployFile);

		// Version is always set from FormatVersion so Deserialize accepts what Serialize writes.
		var document = new DeployFileJsonDocument
		{
			Version = FormatVersion,
			VcsType = deployFile.VcsType,
			WorkingBranch = deployFile.WorkingBranch,
			Mode = string.IsNullOrWhiteSpace(deployFile.Mode) ? "Pinned" : deployFile.Mode,
			Items = new List<DeployFileJsonItem>()
		};

		// Read from the unset-or-written mode, so an unset mode takes the Pinned path and each
		// item writes a version.
		bool branch = IsBranch(deployFile.Mode);
		foreach (DeploymentItem item in deployFile.DeploymentItems)
		{
			document.Items.Add(new DeployFileJsonItem
			{
				Path = item.Path,
				// Omitted on a Branch file whatever the item holds.
				Version = branch ? null : item.Version ?? string.Empty,
				Baseline = item.Baseline,
				Triggered = item.Triggered ? true : null,
				// There is no date on a Branch file.
				CheckinDateTime = branch || item.CheckinDateTime == DateTime.MinValue
							? null
							: item.CheckinDateTime.ToString(DateFormat, CultureInfo.InvariantCulture),
				Variables = item.Variables,
				Template = item.Template
			});
		}

		return JsonSerializer.Serialize(document, Options);
	}

	/// <summary>
	/// Parses a JSON document into a <see cref="DeployFile" />.
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// The file is not a readable deployment file. The message names the
	/// problem.
	/// </exception>
	internal static DeployFile Deserialize(string json)
	{
		DeployFileJsonDocument? document;
		try
		{
			// A null result means the text was the JSON literal null.
			document = JsonSerializer.Deserialize<DeployFileJsonDocument>(json, Options);
		}
		catch (JsonException ex)
		{
			throw new InvalidOperationException(
				"The deployment file is not a valid JSON deployment file: " + ex.Message, ex);
		}

		if (document == null)
		{
			throw new InvalidOperationException("The deployment file is empty.");
		}

		// A missing version reads as 0 and is rejected here along with any other number.
		if (document.Version != FormatVersion)
		{
			throw new InvalidOperationException(
				$"The deployment file is format version {document.Version}; this version of EldeTia reads version {FormatVersion}.");
		}

		var deployFile = new DeployFile
		{
			VcsType = document.VcsType,
			WorkingBranch = document.WorkingBranch,
			// Pinned is the default and is read as no mode; any other string is
			// kept as written.
			Mode = string.Equals(document.Mode, "Pinned", StringComparison.OrdinalIgnoreCase)
							? null
							: document.Mode,
			DeploymentItems = new List<DeploymentItem>()
		};

		// The mode is tested as written, so a Branch file's mode is kept on the DeployFile and
		// re-serializes as Branch.
		bool branch = IsBranch(document.Mode);

		// An absent items array reads as an empty list, giving a file with no items rather than an
		// error.
		List<DeployFileJsonItem> items = document.Items ?? new List<DeployFileJsonItem>();
		for (int i = 0; i < items.Count; i++)
		{
			// Item numbers in messages count from 1.
			DeployFileJsonItem item = items[i] ?? throw new InvalidOperationException($"Item {i + 1} of the deployment file is empty.");

			if (string.IsNullOrWhiteSpace(item.Path))
			{
				throw new InvalidOperationException($"Item {i + 1} of the deployment file has no path.");
			}

			// A Pinned file must give every item a version; on a Branch file the
			// version is absent by design.
			if (!branch && item.Version == null)
			{
				throw new InvalidOperationException(
					$"'{item.Path}' in the deployment file has no version. A Pinned-mode file pins every item to a commit; only a Branch-mode file leaves the commit out.");
			}

			// A bad date is an error, not a skip. On a Branch file the date is
			// not read.
			DateTime checkin = DateTime.MinValue;
			// TryParseExact runs only when the earlier tests pass, so checkin stays MinValue for a
			// Branch file or a blank date; a parsed date has DateTimeKind.Unspecified.
			if (!branch
				&& !string.IsNullOrWhiteSpace(item.CheckinDateTime)
				&& !DateTime.TryParseExact(item.CheckinDateTime, DateFormat, CultureInfo.InvariantCulture,
									DateTimeStyles.None, out checkin))
			{
				throw new InvalidOperationException(
					$"'{item.Path}' in the deployment file has checkinDateTime '{item.CheckinDateTime}', which is not {DateFormat}.");
			}

			deployFile.DeploymentItems.Add(new DeploymentItem
			{
				Path = item.Path,
				// Carried only on a Pinned file.
				Version = branch ? null : item.Version,
				Baseline = item.Baseline,
				Triggered = item.Triggered ?? false,
				CheckinDateTime = checkin,
				Variables = item.Variables,
				Template = item.Template
			});
		}

		return deployFile;
	}

	/// <summary>
	/// Surrounding spaces and letter case are ignored; null reads as not Branch.
	/// </summary>
	private static bool IsBranch(string? mode)
	{
		return string.Equals(mode?.Trim(), "Branch", StringComparison.OrdinalIgnoreCase);
	}
}
