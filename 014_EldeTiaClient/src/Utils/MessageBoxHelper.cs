/*
 * Wraps MsBox.Avalonia factories. Error, warning and information boxes all go through GetStandard
 * with a single OK button and differ only in icon. Question and confirmation boxes go through
 * GetYesNo, a custom box with Yes as the default button and No as the cancel button. These methods
 * return the box for the caller to show. ShowYesNoDialogAsync is the exception: it shows a
 * standard Yes/No box modally over the owner window.
 */
using Avalonia.Controls;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace EldeTia.Client.Utils;

/// <summary>
/// Builds the message boxes of the client: one-button boxes for information, warnings and errors,
/// and Yes/No boxes whose result is the name of the button pressed.
/// </summary>
public static class MessageBoxHelper
{
    public static IMsBox<ButtonResult> GetErrorMessageBox(string title, string message) =>
        GetStandard(title, message, Icon.Error);

    public static IMsBox<ButtonResult> GetWarningMessageBox(string title, string message) =>
        GetStandard(title, message, Icon.Warning);

    public static IMsBox<ButtonResult> GetInformationMessageBox(string title, string message) =>
        GetStandard(title, message, Icon.Info);

    /// <summary>
    /// Identical to GetInformationMessageBox and kept as a second name for it.
    /// </summary>
    public static IMsBox<ButtonResult> GetInfoMessageBox(string title, string message) =>
        GetInformationMessageBox(title, message);

    /// <summary>
    /// Yes/No question; the result is "Yes", or "No" also when the box is closed.
    /// </summary>
    public static IMsBox<string> GetQuestionMessageBox(string title, string message) =>
        GetYesNo(title, message, Icon.Question);

    /// <summary>
    /// Differs from the question box only by its warning icon; the results are the same "Yes" and
    /// "No" strings.
    /// </summary>
    public static IMsBox<string> GetConfirmationMessageBox(string title, string message) =>
        GetYesNo(title, message, Icon.Warning);

    /// <summary>
    /// Takes the message before the title, unlike the other methods, and returns a ButtonResult
    /// rather than a button name.
    /// </summary>
    public static Task<ButtonResult> ShowYesNoDialogAsync(string message, string title, Window owner) =>
        MessageBoxManager.GetMessageBoxStandard(new MessageBoxStandardParams
        {
            ContentTitle = title,
            ContentMessage = message,
            ButtonDefinitions = ButtonEnum.YesNo,
            Icon = Icon.Question
        }).ShowWindowDialogAsync(owner);

    private static IMsBox<ButtonResult> GetStandard(string title, string message, Icon icon) =>
        MessageBoxManager.GetMessageBoxStandard(new MessageBoxStandardParams
        {
            ContentTitle = title,
            ContentMessage = message,
            ButtonDefinitions = ButtonEnum.Ok,
            Icon = icon
        });

    /// <summary>
    /// The Name strings are the results callers compare against, so renaming a button changes what
    /// GetQuestionMessageBox and GetConfirmationMessageBox return.
    /// </summary>
    private static IMsBox<string> GetYesNo(string title, string message, Icon icon) =>
        MessageBoxManager.GetMessageBoxCustom(new MessageBoxCustomParams
        {
            ContentTitle = title,
            ContentMessage = message,
            Icon = icon,
            ButtonDefinitions = new[]
            {
                new ButtonDefinition { Name = "Yes", IsDefault = true },
                new ButtonDefinition { Name = "No", IsCancel = true }
            }
        });
}
