/*
 * Writes four lines through SqlWriter with a variable map, indentation and a SHA-256 placeholder.
 * The expected text is then rebuilt by hand: variables replaced, indented lines prefixed by four
 * spaces except the raw one, and the placeholder replaced by the hex hash of the text before that
 * replacement.
 */
using System.Security.Cryptography;
using System.Text;

namespace EldeTia.Database.Tests;

public sealed class SqlWriterTests
{
    [Fact]
    public void WrittenScriptTakesItsVariablesIndentationAndTheHashOfItsText()
    {
        using var writer = new SqlWriter(new Dictionary<string, string> { ["${ENV}"] = "prod" });
        writer.SetHashAlgorithm(SHA256.Create(), "${ELDETIA_HASHCODE}");

        writer.WriteLine("BEGIN");
        writer.Indentation(true);
        writer.WriteLine("PRINT '${ENV}'");
        writer.WriteRawLine("GO");
        writer.Indentation(false);
        writer.WriteLine("PRINT 'INFO: Script Hash : ${ELDETIA_HASHCODE}'");

        var nl = Environment.NewLine;
        // Doubled braces keep the placeholder literal inside the interpolated string.
        var unhashed = $"BEGIN{nl}    PRINT 'prod'{nl}GO{nl}PRINT 'INFO: Script Hash : ${{ELDETIA_HASHCODE}}'{nl}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(unhashed)));

        Assert.Equal(unhashed.Replace("${ELDETIA_HASHCODE}", hash), writer.GetContentAsString());
        Assert.Equal(Encoding.UTF8.GetByteCount(writer.GetContentAsString()), writer.ContentLength);
    }
}
