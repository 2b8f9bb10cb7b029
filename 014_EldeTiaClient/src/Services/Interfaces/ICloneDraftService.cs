using EldeTia.Client.Contracts.Models;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Disk storage for the per-component clone-and-refactor draft. One draft per
/// component, auto-saved while the user works, restored when they choose to
/// resume. Saves go through a debounce timer (the call sites already know how
/// to debounce); this service is the raw read/write/delete surface plus TTL
/// housekeeping.
/// </summary>
public interface ICloneDraftService
{
    /// <summary>Returns null when no draft exists for the component.</summary>
    CloneDraft? TryLoad(SqlComponent source);

    /// <summary>
    /// Overwrite the on-disk draft. Implementations may throttle internally
    /// (the view-model already debounces) — treat this as fire-and-forget.
    /// </summary>
    void Save(CloneDraft draft);

    /// <summary>Delete the draft. Safe to call when no draft exists.</summary>
    void Delete(SqlComponent source);

    /// <summary>Light TTL sweep on app start — no-op when nothing's expired.</summary>
    void RunHousekeeping(int retentionDays);
}
