/*
 * Checks that MicrosoftSqlReadOnlyValidator.Validate returns null for a plain SELECT, and
 * otherwise a message naming the refused statement or reference.
 */
using EldeTia.SqlServer.Security;

namespace EldeTia.SqlServer.Tests;

public sealed class ReadOnlyValidatorTests
{
    /// <summary>
    /// UPDATE inside a string literal is not taken as a statement.
    /// </summary>
    [Fact]
    public void SelectPasses() =>
        Assert.Null(MicrosoftSqlReadOnlyValidator.Validate("SELECT [Id], [Name] FROM [dbo].[Items] WHERE [Name] = 'UPDATE'"));

    /// <summary>
    /// The statement after the semicolon is checked as well, so a leading SELECT does not let it
    /// through.
    /// </summary>
    [Fact]
    public void UpdateIsRefused() =>
        Assert.Equal("Prohibited statement: 'UPDATE'. Only read-only SELECT queries are allowed.",
            MicrosoftSqlReadOnlyValidator.Validate("SELECT 1; UPDATE [dbo].[Items] SET [Name] = 'x'"));

    /// <summary>
    /// SELECT with INTO writes a table and is refused even though it starts with SELECT.
    /// </summary>
    [Fact]
    public void SelectIntoIsRefused() =>
        Assert.StartsWith("Prohibited statement: 'SELECT INTO'",
            MicrosoftSqlReadOnlyValidator.Validate("SELECT * INTO [dbo].[Copy] FROM [dbo].[Items]"));

    [Fact]
    public void OpenDataSourceIsRefused() =>
        Assert.Equal("Prohibited reference: 'OPENDATASOURCE'. Only read-only SELECT queries are allowed.",
            MicrosoftSqlReadOnlyValidator.Validate("SELECT [Id] FROM OPENDATASOURCE('MSOLEDBSQL', 'Data Source=Archive;Integrated Security=SSPI').[Sales].[dbo].[Items]"));
}
