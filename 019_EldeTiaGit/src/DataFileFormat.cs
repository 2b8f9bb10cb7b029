/*
 * The kinds of data file DataFormats tells apart by extension; Unknown covers any other extension.
 */
namespace EldeTia.Git;

public enum DataFileFormat
{
    Unknown,
    Sql,
    Json,
    Xml
}
