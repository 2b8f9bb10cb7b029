using EldeTia.Common.Models.Interfaces;

namespace EldeTia.Database.Helper;

/// <summary>
/// Applies a script's stored @TargetDatabase expression to script items.
/// </summary>
/// <remarks>
/// The expression is read off the artifact's own header, or off the script
/// text where the item has no file, and set on the script item once.
/// </remarks>
public static class ScriptTargetDatabaseHelper
{
    /// <summary>
    /// Reads each script item's header metadata and, where it declares a
    /// target-database expression, records it on the item. Items that already
    /// carry an expression are left untouched.
    /// </summary>
    public static void ApplyTargetDatabaseExpressions( IEnumerable<IScriptItem> scriptItems )
    {
        foreach (IScriptItem item in scriptItems)
        {
            // An existing expression wins. Items that already have one are never re-read on a
            // later call.
            if (!string.IsNullOrWhiteSpace( item.TargetDatabaseExpression ))
            {
                continue;
            }

            // A file path is preferred over the script text when both are set. A whitespace-only
            // path counts as absent.
            Model.ScriptMetadata? meta = !string.IsNullOrWhiteSpace( item.FilePath )
                ? ScriptMetadataHelper.GetArtifactMetadata( item.FilePath! )
                : ScriptMetadataHelper.GetScriptMetadataFromContent( item.Script );

            // When the metadata has no expression, the item is left blank and will be read again
            // on the next call.
            if (meta != null && !string.IsNullOrWhiteSpace( meta.TargetDatabaseExpression ))
            {
                item.TargetDatabaseExpression = meta.TargetDatabaseExpression;
            }
        }
    }
}
