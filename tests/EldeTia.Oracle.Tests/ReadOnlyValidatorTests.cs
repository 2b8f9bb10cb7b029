/*
 * Checks that Validate returns null for read-only SQL and a reason otherwise, ignoring prohibited
 * words inside comments, quoted literals and q-quoted literals.
 */
using EldeTia.Oracle.Security;

namespace EldeTia.Oracle.Tests;

public sealed class ReadOnlyValidatorTests
{
    [Fact]
    public void SelectPassesWithProhibitedWordsOnlyInLiteralsAndComments()
    {
        var sql = "-- DELETE this later\nWITH t AS (SELECT 'UPDATE x' AS note, q'[DROP]' AS d FROM DUAL)\nSELECT note, d FROM t;";

        Assert.Null(OracleSqlReadOnlyValidator.Validate(sql));
    }

    [Theory]
    [InlineData("UPDATE ITEMS SET PRICE = 0", "'UPDATE'")]
    [InlineData("SELECT 1 FROM DUAL; DELETE FROM ITEMS", "Multiple")]
    [InlineData("SELECT ID INTO v_id FROM ITEMS", "SELECT INTO")]
    [InlineData("SELECT \"DBMS_LOB\".GETLENGTH(C) FROM ITEMS", "DBMS_")]
    public void WritesAndUnsafeCallsAreRefused(string sql, string reason)
    {
        // Each reason is matched as a case-insensitive fragment of the returned text.
        Assert.Contains(reason, OracleSqlReadOnlyValidator.Validate(sql), StringComparison.OrdinalIgnoreCase);
    }
}
