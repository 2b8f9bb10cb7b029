using System.Text.Json;
using EldeTia.Tools.Exceptions;
using EldeTia.Templates.Services;

namespace EldeTia.Tools.Services;

/// <summary>
/// <c>data merge</c> &mdash; three way, by rows. Takes a template, and the ours,
/// theirs and base versions of a data document; merges the tables and writes
/// the result to ours, as git expects of a merge driver.
/// </summary>
public sealed class MergeService(ITemplateProvider templateProvider, IOptions<ToolsOptions> options) : IMergeService
{
	private readonly ITemplateProvider _templateProvider = templateProvider ?? throw new ArgumentNullException(nameof(templateProvider));
	private readonly ToolsOptions _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
	private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Returns 0 only when every row merged cleanly; 1 for conflicts, a missing template, or a read
	/// or write failure, so git leaves the file marked unmerged.
	/// </summary>
	public Task<int> Execute(CancellationToken cancellationToken = default)
	{
		var ours = Require(_options.MergeOurs, "-mo (ours, git's %A)");
		var theirs = Require(_options.MergeTheirs, "-mt (theirs, git's %B)");
		var basePath = _options.MergeBase;
		var merged = string.IsNullOrWhiteSpace(_options.MergePath) ? Path.GetFileName(ours) : _options.MergePath;

		// Paths are resolved from the real document path when given, since git's ours file is
		// often a temporary file outside the repository.
		var documentPath = Path.GetFullPath(_options.MergePath ?? ours);
		var baseDirectory = Path.GetDirectoryName(documentPath) ?? Directory.GetCurrentDirectory();

		ToolsWorkspace.Apply(baseDirectory, _options, _logger);

		// Definition resolution: a base above this file first, then git, as the
		// other commands read it; a three way merge works on the three versions,
		// not on what is there now.
		var definitions = new EldeTia.Database.Services.FirstDefinitionSource(
			EldeTia.Database.Services.FolderDefinitionSource.AboveDocument(documentPath),
			new GitDefinitionSource(baseDirectory));

		try
		{
			var ourDocument = Read(ours, definitions);
			var theirDocument = Read(theirs, definitions);

			// A missing or empty base is no base at all: two additions cannot conflict,
			// a genuine difference is a conflict either way.
			var baseDocument = !string.IsNullOrWhiteSpace(basePath) && new FileInfo(basePath).Length > 0
				? Read(basePath, definitions)
				: WithoutTables(ourDocument);

			// The template comes from ours alone; theirs and base are assumed to name the same
			// one.
			var template = _templateProvider.GetTemplateComponent(ourDocument.Template)
				as EldeTia.Templates.Model.DataTemplate;

			if (template is null)
			{
				// Declining to merge by drivers is the safe answer; an unmerged file
				// is still something a person can resolve.
				_logger.LogError("Could not merge {File}: template '{Template}' was not found",
					merged, ourDocument.Template);
				return Task.FromResult(1);
			}

			// Conflicting rows keep ours in the merged document, so the file is written even when
			// conflicts are reported.
			var (documentMerged, conflicts) = EldeTia.Database.Helper.DataDocumentMerger.Merge(template, baseDocument, ourDocument, theirDocument);

			// A shared document gets the shared form - without it, the resolved file
			// carries the connection details and fails to open for anyone on a
			// different plant.
			if (template.SharesDefinition)
			{
				File.WriteAllText(ours, EldeTia.Database.Services.DataDocumentSerializer.SerializeShared(documentMerged).Document);
			}
			else
			{
				EldeTia.Database.Services.DataDocumentStore.Write(ours, documentMerged,
					template, EldeTia.Database.Helper.DefinitionLocation.RootFor(documentPath, documentMerged.Category));
			}

			if (conflicts.Count == 0)
			{
				_logger.LogInformation("Merged {File} by row", merged);
				return Task.FromResult(0);
			}

			foreach (var conflict in conflicts)
			{
				_logger.LogError("{File}: both sides changed table {Table} row {Key} differently; ours was kept. Base {Base}, ours {Ours}, theirs {Theirs}",
					merged, conflict.Table, conflict.Key, Text(conflict.Base), Text(conflict.Ours), Text(conflict.Theirs));
			}

			return Task.FromResult(1);
		}
		catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException)
		{
			_logger.LogError("Could not merge {File} by row: {Message}", merged, exception.Message);
			return Task.FromResult(1);
		}
	}

	/// <summary>
	/// Ours and theirs must both exist; the base is optional and checked separately.
	/// </summary>
	private static string Require(string? value, string option)
	{
		if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
		{
			throw new ConfigurationException($"The merge command needs {option}, naming an existing file.");
		}
		return value;
	}

	private static EldeTia.Database.Model.DataDocument Read(string path, EldeTia.Database.Services.IDefinitionSource definitions)
	{
		return EldeTia.Database.Services.DataDocumentSerializer.Deserialize(File.ReadAllText(path), definitions, path);
	}

	private static string Text(System.Text.Json.Nodes.JsonObject? row)
	{
		return row?.ToJsonString() ?? "(none)";
	}

	/// <summary>
	/// Keeps every header field of ours so the empty base differs from the sides only in its rows.
	/// </summary>
	private static EldeTia.Database.Model.DataDocument WithoutTables(EldeTia.Database.Model.DataDocument document)
	{
		return new EldeTia.Database.Model.DataDocument
		{
			FormatVersion = document.FormatVersion,
			Operation = document.Operation,
			Changeset = document.Changeset,
			Template = document.Template,
			TemplateVersion = document.TemplateVersion,
			StructuralFingerprint = document.StructuralFingerprint,
			TemplateScript = document.TemplateScript,
			Category = document.Category,
			Name = document.Name,
			FileName = document.FileName,
			SourceVendor = document.SourceVendor,
			LicensedTo = document.LicensedTo,
			TargetDatabaseExpression = document.TargetDatabaseExpression,
			DatabaseContextName = document.DatabaseContextName,
			Variables = new Dictionary<string, string>(document.Variables),
			LookupSchemas = document.LookupSchemas,
		};
	}
}
