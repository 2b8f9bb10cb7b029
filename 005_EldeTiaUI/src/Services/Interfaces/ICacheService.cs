/*
 * Supplies AvalonEdit highlighting definitions for SQL, XML, diff and console text, with one
 * getter for each kind.
 */
using ICSharpCode.AvalonEdit.Highlighting;

namespace EldeTia.UI.Services.Interfaces
{
    /// <summary>
    /// Service for highlighting definitions.
    /// </summary>
    public interface ICacheService
    {
        IHighlightingDefinition GetSqlHighlightingDefinition();

        IHighlightingDefinition GetXmlHighlightingDefinition();

        IHighlightingDefinition GetDiffHighlightingDefinition();

        IHighlightingDefinition GetConsoleHighlightingDefinition();
    }
}
