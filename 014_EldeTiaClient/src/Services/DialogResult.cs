/*
 * Outcome a dialog can return, with None as the default zero value.
 */
namespace EldeTia.Client.Services;

public enum DialogResult
{
    None,
    OK,
    Cancel,
    Yes,
    No
}
