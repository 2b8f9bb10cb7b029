namespace EldeTia.Database.Builder
{
    /// <summary>Builds table definitions from an Oracle database.</summary>
    public interface IOracleTableBuilder : ITableBuilder
    {
    }
}
