using System.Reactive;
using ReactiveUI;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Client.Views;
using EldeTia.Common.Utils;
using EldeTia.Git;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Backing state for an overlay shown over the view; setters are protected so only derived view
/// models can raise or dismiss it.
/// </summary>
public abstract class GlassPaneViewModelBase : ViewModelBase, IGlassPaneSupport
{
    #region Fields

    private bool _showGlassPane;
    private string _glassPaneTitle = string.Empty;
    private string _glassPaneMessage = string.Empty;
    /// <summary>
    /// Default info symbol, matching the default of ShowGlassPaneWithMessage.
    /// </summary>
    private string _glassPaneIcon = "ℹ";
    private object? _glassPaneActionContent;
    private bool _hasAlert;

    #endregion

    #region GlassPane Properties

    public bool ShowGlassPane
    {
        get => _showGlassPane;
        protected set => this.RaiseAndSetIfChanged(ref _showGlassPane, value);
    }

    public string GlassPaneTitle
    {
        get => _glassPaneTitle;
        protected set => this.RaiseAndSetIfChanged(ref _glassPaneTitle, value);
    }

    public string GlassPaneMessage
    {
        get => _glassPaneMessage;
        protected set => this.RaiseAndSetIfChanged(ref _glassPaneMessage, value);
    }

    public string GlassPaneIcon
    {
        get => _glassPaneIcon;
        protected set => this.RaiseAndSetIfChanged(ref _glassPaneIcon, value);
    }

    public object? GlassPaneActionContent
    {
        get => _glassPaneActionContent;
        protected set => this.RaiseAndSetIfChanged(ref _glassPaneActionContent, value);
    }

    public bool HasAlert
    {
        get => _hasAlert;
        protected set => this.RaiseAndSetIfChanged(ref _hasAlert, value);
    }

    #endregion


    #region Glass Pane Methods

    /// <summary>
    /// Dismisses the glass pane without waiting for completion
    /// </summary>
    protected virtual void DismissGlassPane()
    {
        // Only hides the overlay; title, message, icon and action content keep their last values
        // until the next show.
        ShowGlassPane = false;
    }

    /// <summary>
    /// Common method to show a successful glass pane
    /// </summary>
    /// <param name="title">Title for the glass pane</param>
    /// <param name="message">Message for the glass pane</param>
    /// <param name="icon">Icon for the glass pane (emoji or symbol)</param>
    /// <param name="actionContent">Action button content (defaults to close button)</param>
    protected void ShowGlassPaneWithMessage(string title, string message, string icon = "ℹ", object? actionContent = null)
    {
        // Content is assigned before ShowGlassPane is set, so the overlay never appears with the
        // previous message.
        GlassPaneTitle = title;
        GlassPaneMessage = message;
        GlassPaneIcon = icon;
        // Null is passed through as is, so an earlier action does not carry over to a later
        // message.
        GlassPaneActionContent = actionContent;
        ShowGlassPane = true;
    }

    /// <summary>
    /// Independent of ShowGlassPane; pass false to clear the alert.
    /// </summary>
    protected void ShowAlert(bool hasAlert = true)
    {
        HasAlert = hasAlert;
    }

    #endregion

}
