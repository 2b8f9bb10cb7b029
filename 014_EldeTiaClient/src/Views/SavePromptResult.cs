/*
 * Answer to a save prompt: save, don't save, or cancel.
 */
namespace EldeTia.Client.Views;

public enum SavePromptResult
{
    Save,
    DontSave,
    Cancel
}
