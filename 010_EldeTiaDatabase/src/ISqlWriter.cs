/*
 * Contract for assembling SQL text line by line with indentation and named variables, accepting a
 * hash algorithm and variable name, then writing the text to a file or returning it.
 */
using System.Security.Cryptography;

namespace EldeTia.Database
{
    public interface ISqlWriter
    {
        void WriteLine();

        void WriteLine(string line);

        void WriteRawLine(string line);

        void Indentation(bool increase);

        bool ComponentNotFound { get; set; }

        void AddVariable(string key, string value);

        void SetHashAlgorithm(HashAlgorithm hashAlgorithm, string hashVariable);

        Task WriteToFileAsync(string fileName, CancellationToken cancellationToken);

        void WriteToFile(string fileName);

        string GetContentAsString();
    }
}
