/*
 * Two-value choice between a light and a dark theme.
 */
namespace EldeTia.Client.Contracts.Models;

public enum AppTheme
{
    Light,
    Dark
}
