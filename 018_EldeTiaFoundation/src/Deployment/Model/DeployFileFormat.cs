/*
 * The two deployment file formats that DeployFileLoader reads and writes.
 */
namespace EldeTia.Foundation.Deployment.Model;

public enum DeployFileFormat
{
    Xml,
    Json
}
