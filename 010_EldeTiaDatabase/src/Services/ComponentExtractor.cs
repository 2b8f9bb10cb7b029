using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using EldeTia.Common.Logging;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Services;

/// <summary>
/// Result of extracting a single database component.
/// </summary>
public sealed record ComponentExtract(
    bool Success,
    string? Message,
    bool IsWarning,
    bool ComponentNotFound,
    string? ContentHash = null,
    long ContentLength = 0,
    string? ArtifactPath = null
);

/// <summary>
/// Extracts individual database components (stored procedures, views, etc.).
/// </summary>
public static class ComponentExtractor
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Extracts a database component template.
    /// </summary>
    /// <param name="script">Database scripter instance.</param>
    /// <param name="template">Template being processed.</param>
    /// <param name="component">Component metadata.</param>
    /// <param name="session">Database session for executing queries.</param>
    /// <param name="outputFilePath">Full path to the output file.</param>
    /// <param name="asDelete">True to generate a <c>DROP</c> script; false for <c>CREATE</c>/<c>ALTER</c> scripts.</param>
    /// <param name="existingContentHash">
    /// Hash of the content that was captured for this component in a prior run, or null if there is
    /// none. When the newly captured content hashes the same and the file on disk still holds it, the
    /// write is skipped so its last-modified timestamp is untouched.
    /// </param>
    /// <param name="writeScriptBesideDocument">
    /// True to keep the SQL script beside an <c>OutputFormat=json</c> document; false to write only
    /// the document and remove any script left from a prior run.
    /// </param>
    /// <param name="cancellationToken">Token to cancel the extract.</param>
    /// <returns>Extraction result indicating success or failure.</returns>
    public static async Task<ComponentExtract> ExtractAsync(
        IScript script,
        IEldeTiaTemplate template,
        SqlComponent component,
        IDatabaseSession session,
        string outputFilePath,
        bool asDelete,
        string? existingContentHash,
        bool writeScriptBesideDocument,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(script, nameof(script));
        ArgumentNullException.ThrowIfNull(template, nameof(template));
        ArgumentNullException.ThrowIfNull(component, nameof(component));
        ArgumentNullException.ThrowIfNull(session, nameof(session));

        // Ensure the directory structure exists before writing the file.
        var directory = Path.GetDirectoryName(outputFilePath);
        if (directory is not null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A component configuration with OutputFormat not specified should default to text.  if that is the case we wont have a json document unless explicitly requested
        var wantDataDocument = template.OutputFormat == OutputFormat.Json;

        // Captured while the connection is open; null unless a document is wanted.
        DataDocument? document = null;

        using var writer = new SqlWriter(component.Variables);

        using (System.Data.Common.DbConnection connection = session.GetConnection())
        {
            connection.Open();

            script.GenerateScript(writer, component, connection, asDelete, asDelete, cancellationToken);

            // The document is captured on the open connection, also for a delete.
            if (wantDataDocument)
            {
                document = DataDocumentCapture.Capture(
                    script,
                    template,
                    component,
                    connection,
                    session.DatabaseVendor,
                    asDelete ? DataDocumentOperation.Delete : DataDocumentOperation.Sync,
                    cancellationToken,
                    true
                );
            }
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return new ComponentExtract(false, "Cancelled", false, false);
        }

        // NOT_FOUND check must occur before the Success=true return
        if (!asDelete && writer.ComponentNotFound)
        {
            var message = $"Component '{component.Category}.{component.Name}' not found in database";
            Log.LogWarning(message);
            return new ComponentExtract(false, message, true, true, null);
        }

        // Hash the captured content and compare it to what this component yielded on the previous run.
        var contentHash = writer.ComputeContentHash();
        var contentLength = writer.ContentLength;

        // Only rewrite the file when its content actually changed (or it doesn't exist yet). Writing
        // identical content still bumps LastWriteTime. The hash comparison is the "has the extracted
        // content changed" test; the on-disk check guards that the file actually holds that content
        // before we commit to skipping the write.
        var diskMatchesNewContent = false;
        if (existingContentHash is not null && contentHash == existingContentHash && File.Exists(outputFilePath))
        {
            try
            {
                diskMatchesNewContent = string.Equals(
                    await ComputeFileHashAsync(outputFilePath, cancellationToken),
                    contentHash,
                    StringComparison.Ordinal);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.LogDebug(ex, "Could not hash existing file at {Path}; will write to be safe", outputFilePath);
            }
        }

        // Classic component: the SQL script IS the component, so write it and finish.
        if (!wantDataDocument)
        {
            if (!diskMatchesNewContent)
            {
                await writer.WriteToFileAsync(outputFilePath, cancellationToken);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return new ComponentExtract(false, "Cancelled", false, false);
            }

            return new ComponentExtract(true, null, false, false, contentHash, contentLength, outputFilePath);
        }

        // Document component: the data document is the artefact that is stored and hashed.
        if (document is null)
        {
            // The scripter for this vendor could not capture a document. Fail this component and keep going.
            var unsupported = $"Template '{template.FileName}' sets OutputFormat=json, but the {session.DatabaseVendor} scripter cannot capture data documents.";
            Log.LogError(unsupported);
            return new ComponentExtract(false, unsupported, false, false);
        }

        // The document sits beside the script, with a .json extension.
        var documentPath = Path.ChangeExtension(outputFilePath, ".json");
        string documentHash;
        long documentLength;

        try
        {
            var captured = DataDocumentStore.Write(documentPath, document, template as DataTemplate, DefinitionLocation.RootFor(documentPath, component.Category));

            // Hashed on the text that was written, so the recorded hash matches what a later read
            // will compare against.
            var documentBytes = System.Text.Encoding.UTF8.GetBytes(captured.Text);
            documentHash = Convert.ToHexString(SHA256.HashData(documentBytes));
            documentLength = documentBytes.Length;
        }
        catch (DataDefinitionException ex)
        {
            Log.LogError(ex, "Failed to write the shared definition for {Category}/{Name}", component.Category, component.Name);
            return new ComponentExtract(false, ex.Message, false, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.LogError(ex, "Failed to write data document for {Category}/{Name}", component.Category, component.Name);

            return new ComponentExtract(false, $"Failed to write data document '{documentPath}': {ex.Message}", false, false);
        }

        if (writeScriptBesideDocument)
        {
            // Keep the compiled script as a sibling of the document.
            if (!diskMatchesNewContent)
            {
                await writer.WriteToFileAsync(outputFilePath, cancellationToken);
            }
        }
        else if (File.Exists(outputFilePath))
        {
            // Remove the sibling .sql if a prior run extracted this component as a classic
            // script; once it is a document, that script is superseded and would otherwise
            // linger as a stale artefact beside the .json.
            try
            {
                File.Delete(outputFilePath);
                Log.LogInformation("Removed {Path}: an OutputFormat=json component is stored as its data document", outputFilePath);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.LogError(ex, "Failed to remove superseded script at {Path}", outputFilePath);
            }
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return new ComponentExtract(false, "Cancelled", false, false);
        }

        // A checksum warning from the capture is passed on as a successful result with a warning.
        var documentWarning = document.ChecksumWarning;
        return documentWarning is not null
            ? new ComponentExtract(Success: true, Message: documentWarning, IsWarning: true, ComponentNotFound: false, ContentHash: documentHash, ContentLength: documentLength, ArtifactPath: documentPath)
            : new ComponentExtract(Success: true, Message: null, IsWarning: false, ComponentNotFound: false, ContentHash: documentHash, ContentLength: documentLength, ArtifactPath: documentPath);
    }

    // --------------------- Private Methods -----------------
    /// <summary>
    /// SHA-256 hash (uppercase hex) of a file's bytes, read as written. Used for the unchanged/
    /// changed test on extract.
    /// </summary>
    static async Task<string> ComputeFileHashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(bytes);
    }

}
