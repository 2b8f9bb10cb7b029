namespace EldeTia.Database.Builder
{
    /// <summary>Builds table definitions from a SQL Server database.</summary>
    public interface IMicrosoftTableBuilder : ITableBuilder
    {
    }
}
