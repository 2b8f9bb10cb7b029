/*
 * Gathers the components that reference queries return, running each distinct SQL text once and
 * replaying its saved rows on later calls with the same text. Found builds up across every Collect
 * call in insertion order, with a set filtering repeats, while FindReference separately memoises
 * lookups in the supplied reference list.
 */
using System.Data;
using EldeTia.Repository.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Database.DataScripter;

public sealed class ReferenceCollector
{
    public List<SqlComponent> Found { get; } = [];

    private readonly HashSet<SqlComponent> _found = [];

    /// <summary>
    /// Query results keyed by exact SQL text with ordinal comparison, so texts differing only in
    /// case or whitespace each run separately.
    /// </summary>
    private readonly Dictionary<string, List<(string Category, string Name)>> _answered = new(
        StringComparer.Ordinal
    );

    private readonly IReadOnlyList<Reference> _templateReferences;
    private readonly Func<string, DataTable> _runQuery;

    private readonly Dictionary<string, Reference> _referencesById = new(StringComparer.Ordinal);


    public ReferenceCollector(IReadOnlyList<Reference> templateReferences, Func<string, DataTable> runQuery)
    {
        _templateReferences = templateReferences;
        _runQuery = runQuery;
    }

    /// <summary>
    /// Memoised lookup replacing <c>_templateReferences.Find(r => r.Id.Equals(referenceId))</c>.
    /// The result is cached by key for the lifetime of this collector.
    /// Null inputs are NOT cached.
    /// </summary>
    public Reference FindReference(string referenceId)
    {
        // Dictionary keys cannot be null, so a null id falls back to a linear scan on every call.
        if (referenceId is null)
            return _templateReferences.FirstOrDefault(r => r.Id.Equals(referenceId));
        if (!_referencesById.TryGetValue(referenceId, out Reference found))
        {
            found = _templateReferences.FirstOrDefault(r => r.Id.Equals(referenceId));
            _referencesById[referenceId] = found;  // also caches the null-miss so repeats are O(1)
        }
        return found;
    }

    public void Collect(string sql)
    {
        // A repeated query feeds its earlier rows through Add again, so repeats are still
        // filtered.
        if (_answered.TryGetValue(sql, out List<(string Category, string Name)> cached))
        {
            foreach ((string category, string name) in cached)
                Add(new SqlComponent(category, name, false));
            return;
        }

        DataTable references = _runQuery(sql);
        List<(string, string)> rows = [];
        foreach (DataRow row in references.Rows)
        {
            // The first two columns must hold strings: category, then name.
            string category = (string)row[0];
            string name = (string)row[1];
            rows.Add((category, name));
            Add(new SqlComponent(category, name, false));
        }
        // Stored only after every row is read, so a query that throws leaves nothing cached.
        _answered[sql] = rows;
    }

    private void Add(SqlComponent component)
    {
        // Dedup against earlier additions so each component is reported once.
        if (_found.Add(component))
            Found.Add(component);
    }
}
