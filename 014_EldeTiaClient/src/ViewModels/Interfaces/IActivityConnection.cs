/*
 * An IConnection that can also create IActivitySession instances.
 */
using EldeTia.Common.Interfaces;

namespace EldeTia.Client.ViewModels.Interfaces;

public interface IActivityConnection : IConnection
{
    IActivitySession CreateActivitySession();
}
