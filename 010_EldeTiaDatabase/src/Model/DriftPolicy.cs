namespace EldeTia.Database.Model
{
    /// <summary>
    /// Decides a changeset apply whose first affected row refuses the preimage test:
    /// discovered drift in data rows outside the definition surface.
    /// </summary>
    public enum DriftPolicy
    {
        /// <summary>Log to <c>Skipped</c> and apply the definition's rows anyway.</summary>
        BestEffort,

        /// <summary>Fault the build, exactly as a rejected in-scope test faults.</summary>
        Strict
    }
}
