/*
 * Contract exposing activity settings, a vendor list, a settable current session, and an awaitable
 * dialog that yields a bool.
 */
using System.Threading.Tasks;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Interfaces;

namespace EldeTia.Client.Services.Interfaces;

public interface IActivityService
{
    ActivitySettings Settings { get; }
    List<ActivityVendor> Vendors { get; }
    IActivitySession? ActivitySession { get; set; }
    Task<bool> ShowActivitySessionDialog();
}
