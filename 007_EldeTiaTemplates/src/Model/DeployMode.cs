/*
 * Two deploy modes a template can use: Snapshot or Changeset.
 */
namespace EldeTia.Templates.Model
{
    public enum DeployMode
    {
        Snapshot,
        Changeset,
    }
}
