using EldeTia.Database.Model;

namespace EldeTia.Database.Services.Interfaces
{
    /// <summary>
    /// Expands a <see cref="DataDocument"/> — an authored data definition loaded from disk — into seed
    /// <see cref="EldeTia.Database.Helper.SeedPair"/> infos the scripter emits as idempotent
    /// <c>SeedIfAbsent</c> fragments. The document, not the in-memory seed model, is the authored source
    /// of truth; live-database resolution (foreign keys, next-unused counters) is a separate later stage.
    /// </summary>
    public interface IDataDocumentExpander
    {
        /// <summary>
        /// Works from the authored document alone; the summary leaves live-database resolution such
        /// as foreign keys and counters to a later stage.
        /// </summary>
        ExpansionResult Expand(DataDocument document, ExpansionOptions options,
            CancellationToken cancellationToken = default);
    }
}
