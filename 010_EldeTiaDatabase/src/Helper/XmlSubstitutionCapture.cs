using System;
using System.Collections.Generic;
using System.Linq;

using EldeTia.Database.Model;

using EldeTia.Templates.Model;


namespace EldeTia.Database.Helper;

/// <summary>
/// Arranges the per-column token substitution hashes the script writer builds for
/// later replacement, in the shape the data document stores.
///
/// Each column holding a token key gets a hash keyed by the criteria string that
/// selected the row, and each hash holds the criteria as column/value pairs.
/// </summary>
public static class XmlSubstitutionCapture
{
    /// <summary>
    /// In-memory substitutions to stored: each hash key becomes a list of
    /// column/value pairs, in the order the criteria were added.
    ///
    /// Returns <c>null</c> when nothing was selected, the same contract as
    /// <see cref="ChangesetJournalHelper.FlattenSubstitutions"/>.
    /// </summary>
    public static Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>> Flatten(Dictionary<string, Dictionary<string, XmlSubstitutionResult>> columnSubstitutions)
    {
        ArgumentNullException.ThrowIfNull(columnSubstitutions);

        var stored = new Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>();

        foreach (var (table, columns) in columnSubstitutions)
        {
            var storedColumns = new Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>();

            foreach (var (column, result) in columns)
            {
                var hashes = new Dictionary<string, List<DataDocumentSubstitutionKey>>();

                foreach (var hashKey in result.GetHashKeyList())
                {
                    var keys = new List<DataDocumentSubstitutionKey>();

                    // A hash key with no criteria stores an empty list rather than being skipped.
                    foreach (var criteria in (List<KeyValuePair<string, object>> )result.GetCriterias(hashKey) ?? [])
                    {
                        // Values are stored as text, so a number read back through Restore comes
                        // back as a string, not its original type.
                        keys.Add(new DataDocumentSubstitutionKey { Column = criteria.Key, Value = criteria.Value is null ? null : Convert.ToString(criteria.Value) });
                    }

                    hashes[hashKey] = keys;
                }
            
                storedColumns[column] = hashes;
            }

            // A table whose recordset had no token columns never builds its hashes, so
            // the reader holds a result per column and none of them selected anything.
            if (storedColumns.Values.Any(hashes => hashes.Count > 0))
            {
                stored[table] = storedColumns;
            }
        }

        // Null rather than an empty map when no table selected anything, so the document omits the
        // property.
        return stored.Count > 0 ? stored : null;
    }
    
    /// <summary>
    /// The stored form back to the form the script writer's readers use.
    /// Reverse of <see cref="Flatten"/>.
    /// </summary>
    public static Dictionary<string, Dictionary<string, XmlSubstitutionResult>> Restore(
        Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>> stored)
    {
        ArgumentNullException.ThrowIfNull(stored);

        var substitutions = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();

        foreach (var (table, columns) in stored)
        {
            var restoredColumns = new Dictionary<string, XmlSubstitutionResult>();

            foreach (var (column, hashes) in columns)
            {
                var result = new XmlSubstitutionResult();

                foreach (var (hashKey, criterias) in hashes)
                {
                    foreach (var criteria in criterias)
                    {
                        // Pairs are added in stored order, which keeps the criteria order Flatten
                        // recorded.
                        result.AddCriteria(hashKey, criteria.Column, criteria.Value);
                    }
                }

                restoredColumns[column] = result;
            }

            // Unlike Flatten, tables and columns with no hashes are kept as they are.
            substitutions[table] = restoredColumns;
        }

        return substitutions;
    }
}
