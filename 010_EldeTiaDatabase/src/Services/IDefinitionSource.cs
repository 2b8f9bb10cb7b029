using System.Collections.Generic;

namespace EldeTia.Database.Services
{
    /// <summary>
    /// Locates the definition a referenced id names: a category implies the EldeTia file type
    /// (Object for Tables, Data otherwise) persisted where the CLI's
    /// <c>FileSystemProvider</c>-built library services resolve it.
    /// </summary>
    public interface IDefinitionSource
    {
        /// <summary>
        /// Searches the project file system and then, within repository scope, the repository file system.
        /// Consensus-area searches are neither cached nor recorded; files mid-write (read either side of a
        /// change timestamp) report unreadable rather than defined-without-effect, so a concurrent edit
        /// neither trusts nor records a torn read.
        /// </summary>
        /// <param name="category">The definition category, e.g. <c>Views.EntityDefinition</c>.</param>
        /// <param name="definitionId">The definition's id.</param>
        /// <param name="searched">Receives one entry per file examined (non-null).</param>
        DefinitionText Find(string category, string definitionId, ICollection<string> searched);
    }
}
