using System.Text.Json;
using EldeTia.Database.Model;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Helper;

/// <summary>
/// Reads the "-- METADATA {json}" header line from deploy scripts into ScriptMetadata.
/// </summary>
public static class ScriptMetadataHelper
{
    private static readonly Microsoft.Extensions.Logging.ILogger _log = LogManager.GetCurrentClassLogger();

    private static readonly JsonSerializerOptions _serializerOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads the script metadata of an artifact, from its header for a script
    /// file or from its container for a DataDocument.
    /// </summary>
    public static ScriptMetadata? GetArtifactMetadata( string filepath )
    {
        // A DataDocument carries its metadata in its container, so no header lines are scanned.
        if (DataDocumentArtifact.IsDataDocument( filepath ))
        {
            DataDocument? document = DataDocumentArtifact.Read( filepath );

            return document == null ? null : DataDocumentArtifact.ToScriptMetadata( document );
        }

        return GetScriptMetadata( filepath );
    }

    public static ScriptMetadata? GetScriptMetadata( string filepath )
    {
        try
        {
            // A missing file returns null without logging anything.
            if (File.Exists( filepath ))
            {
                using FileStream metaStream = new FileStream( filepath, FileMode.Open, FileAccess.Read );
                using StreamReader metaReader = new StreamReader( metaStream, System.Text.Encoding.Default );

                return GetScriptMetadata( metaReader );
            }
        }
        catch (Exception ex)
        {
            // Read and JSON errors are swallowed, so callers see null exactly as if there were no
            // metadata.
            _log.LogError( ex, "Failed to GetScriptMetadata Object for path '" + filepath + "'" );
        }

        return null;
    }

    public static ScriptMetadata? GetScriptMetadataFromContent( string? content )
    {
        if (string.IsNullOrWhiteSpace( content ))
        {
            return null;
        }

        try
        {
            using StringReader reader = new StringReader( content );

            return GetScriptMetadata( reader );
        }
        catch (Exception ex)
        {
            _log.LogError( ex, "Failed to parse script metadata from content" );
        }

        return null;
    }

    private static ScriptMetadata? GetScriptMetadata( TextReader reader )
    {
        string? metaLine;

        while ((metaLine = reader.ReadLine()) != null)
        {
            ReadOnlySpan<char> line = metaLine.AsSpan().Trim();

            // Require the marker to open the line so a body quoting it is not
            // taken for this artifact's own metadata.
            if (line.StartsWith( "-- METADATA", StringComparison.OrdinalIgnoreCase ))
            {
                // The payload runs from the first brace to the end of the line, so the JSON must
                // sit on the marker line.
                int sep = metaLine.IndexOf( '{' );

                if (sep < 0)
                {
                    // A marker without a payload does not end the search, and later header lines
                    // are still checked.
                    _log.LogDebug( "Ignoring metadata line without JSON payload '" + metaLine + "'" );

                    continue;
                }

                _log.LogDebug( "Found Metadata '" + metaLine + "'" );

                // Property names match ignoring case. Malformed JSON throws here and is caught by
                // the public callers.
                return JsonSerializer.Deserialize<ScriptMetadata>( metaLine.AsSpan( sep ), _serializerOptions );
            }

            // Metadata can only appear before any executable statement. Stop at
            // the first line that is neither blank nor a comment so that large
            // scripts are not fully read from disk.
            if (line.Length > 0 && !line.StartsWith( "--", StringComparison.Ordinal ))
            {
                return null;
            }
        }

        return null;
    }
}
