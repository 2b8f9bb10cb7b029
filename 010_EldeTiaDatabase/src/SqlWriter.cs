using System.Security.Cryptography;
using System.Text;

namespace EldeTia.Database
{
    /// <summary>
    /// Accumulates SQL text line by line with indentation; on output each variable key is replaced
    /// by its value and, where a hash algorithm is set, its variable by the hash of the text.
    /// </summary>
    public sealed class SqlWriter : ISqlWriter, IDisposable, IAsyncDisposable
    {
        private const string IndentUnit = "    ";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly StringBuilder _content = new();
        private readonly Dictionary<string, string> _variables = new();
        private int _indentation;
        private HashAlgorithm _hashAlgorithm;
        private string _hashVariable;

        public SqlWriter()
        {
        }

        public SqlWriter(IDictionary<string, string> variables)
        {
            if (variables == null)
                return;

            foreach (var (key, value) in variables)
                _variables[key] = value;
        }

        public bool ComponentNotFound { get; set; }

        /// <summary>Length in UTF-8 bytes of the text as it is written out.</summary>
        public long ContentLength => Utf8.GetByteCount(GetContentAsString());

        public void WriteLine() => _content.AppendLine();

        public void WriteLine(string line)
        {
            for (var i = 0; i < _indentation; i++)
                _content.Append(IndentUnit);

            _content.AppendLine(line);
        }

        /// <summary>Writes the line as it stands, without indentation.</summary>
        public void WriteRawLine(string line) => _content.AppendLine(line);

        public void Indentation(bool increase)
        {
            _indentation = increase ? _indentation + 1 : Math.Max(0, _indentation - 1);
        }

        public void AddVariable(string key, string value) => _variables[key] = value;

        public void SetHashAlgorithm(HashAlgorithm hashAlgorithm, string hashVariable)
        {
            _hashAlgorithm = hashAlgorithm;
            _hashVariable = hashVariable;
        }

        /// <summary>
        /// The text with its variables replaced; the hash variable takes the hash of the text it
        /// stands in, computed before it is replaced.
        /// </summary>
        public string GetContentAsString()
        {
            var text = new StringBuilder(_content.ToString());

            foreach (var (key, value) in _variables)
            {
                if (!string.IsNullOrEmpty(key))
                    text.Replace(key, value ?? string.Empty);
            }

            if (_hashAlgorithm == null || string.IsNullOrEmpty(_hashVariable))
                return text.ToString();

            var hash = Convert.ToHexString(_hashAlgorithm.ComputeHash(Utf8.GetBytes(text.ToString())));

            return text.Replace(_hashVariable, hash).ToString();
        }

        /// <summary>SHA-256 of the written text, as lower-case hex.</summary>
        public string ComputeContentHash() =>
            Convert.ToHexStringLower(SHA256.HashData(Utf8.GetBytes(GetContentAsString())));

        public void WriteToFile(string fileName) => File.WriteAllText(fileName, GetContentAsString(), Utf8);

        public Task WriteToFileAsync(string fileName, CancellationToken cancellationToken) =>
            File.WriteAllTextAsync(fileName, GetContentAsString(), Utf8, cancellationToken);

        public void Dispose() => _hashAlgorithm?.Dispose();

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
