/*
 * Two layout spacing modes: comfortable or compact.
 */
namespace EldeTia.Client.Contracts.Models;

public enum UiDensity
{
    Comfortable,
    Compact
}
