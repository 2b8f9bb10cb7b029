/*
 * Wraps a SqlWriter and forwards every writing, variable, hash and output call to it, seeding it
 * with a copy of the given variables; ToString yields the same substituted text as
 * GetContentAsString.
 */
using System.Security.Cryptography;

namespace EldeTia.Database
{
    /// <summary>
    /// A <see cref="SqlWriter"/> whose text is wanted as a string rather than a file; it holds
    /// nothing to dispose of until a hash algorithm is set.
    /// </summary>
    public sealed class StringSqlWriter : ISqlWriter
    {
        private readonly SqlWriter _writer;

        public StringSqlWriter(IEnumerable<KeyValuePair<string, string>> variables = null)
        {
            // Copying into a dictionary lets a later pair with the same key replace an earlier
            // one: seeding ("$A","1") then ("$A","2") replaces $A with 2. A null key throws from
            // the dictionary indexer.
            var seeded = new Dictionary<string, string>();

            foreach (var (key, value) in variables ?? [])
                seeded[key] = value;

            _writer = new SqlWriter(seeded);
        }

        public bool ComponentNotFound
        {
            get => _writer.ComponentNotFound;
            set => _writer.ComponentNotFound = value;
        }

        public void WriteLine() => _writer.WriteLine();

        public void WriteLine(string line) => _writer.WriteLine(line);

        public void WriteRawLine(string line) => _writer.WriteRawLine(line);

        public void Indentation(bool increase) => _writer.Indentation(increase);

        public void AddVariable(string key, string value) => _writer.AddVariable(key, value);

        public void SetHashAlgorithm(HashAlgorithm hashAlgorithm, string hashVariable) => _writer.SetHashAlgorithm(hashAlgorithm, hashVariable);

        public Task WriteToFileAsync(string fileName, CancellationToken cancellationToken) => _writer.WriteToFileAsync(fileName, cancellationToken);

        public void WriteToFile(string fileName) => _writer.WriteToFile(fileName);

        public string GetContentAsString() => _writer.GetContentAsString();

        /// <summary>
        /// Each call runs the substitution again and, with a hash algorithm set, recomputes the
        /// hash.
        /// </summary>
        public override string ToString() => GetContentAsString();
    }
}
