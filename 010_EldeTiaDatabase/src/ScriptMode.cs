/*
 * Mode that script and package generation take: reversal, inverse reversal or snapshot.
 */
namespace EldeTia.Database
{
    public enum ScriptMode
    {
        Reversal,
        InverseReversal,
        Snapshot
    }
}
