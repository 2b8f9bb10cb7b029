namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Checks the table schemas of the workspace against the database on each connection.
/// </summary>
public interface ITableSchemaValidationService
{
}
