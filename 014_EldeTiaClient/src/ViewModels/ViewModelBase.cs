/*
 * Base view model that supplies a cancellable busy indicator, an inline message banner, lifecycle
 * flags and a close sequence. BeginBusyOperation and EndBusyOperation share one
 * CancellationTokenSource and count nesting in _busyDepth, so IsBusy clears only when the
 * outermost operation ends. ShowMessage fills severity, title and body before raising HasMessage,
 * and each severity change re-raises the four IsSeverity flags. Close optionally runs
 * CloseInteraction, awaits every Closed handler in turn, then disposes in all outcomes.
 */
using System.Reactive;
using System.Threading;
using EldeTia.Client.Events;
using EldeTia.Client.ViewModels.Interfaces;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using Microsoft.Extensions.Logging;
using EldeTia.Common.Logging;

namespace EldeTia.Client.ViewModels;

public class ViewModelBase : ReactiveValidationObject,
    IActivatableViewModel,
    IViewModel
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();


    private bool _isBusy;
    private string _busyMessage = "Loading...";
    private CancellationTokenSource? _busyCts;
    /// <summary>
    /// Number of BeginBusyOperation calls not yet matched by EndBusyOperation; the IsBusy setter
    /// resets it to zero when set to false.
    /// </summary>
    private int _busyDepth;

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // Callers that clear IsBusy directly instead of calling EndBusyOperation end every
            // open busy operation with it.
            if (!value)
                _busyDepth = 0;
            this.RaiseAndSetIfChanged(ref _isBusy, value);
        }
    }

    public string BusyMessage
    {
        get => _busyMessage;
        set => this.RaiseAndSetIfChanged(ref _busyMessage, value);
    }

    /// <summary>
    /// Begins a busy operation and returns a cancellation token.
    /// Automatically cancels any previous busy operation.
    /// </summary>
    protected CancellationToken BeginBusyOperation(string message)
    {
        // Each begin cancels and disposes the previous source, so only the newest token stays
        // live. Example: begin A gives depth 1, then begin B gives depth 2 and cancels A's token,
        // though A is still counted.
        _busyCts?.Cancel();
        _busyCts?.Dispose();
        _busyCts = new CancellationTokenSource();
        _busyDepth++;
        BusyMessage = message;
        IsBusy = true;
        return _busyCts.Token;
    }

    /// <summary>
    /// Ends the busy operation and cleans up resources.
    /// </summary>
    protected void EndBusyOperation()
    {
        // Depth 2 becomes 1 and returns with the indicator still shown; depth 1 becomes 0 and
        // falls through to the reset. An unmatched end at depth 0 skips the decrement and resets
        // anyway.
        if (_busyDepth > 0 && --_busyDepth > 0)
            return;
        IsBusy = false;
        BusyMessage = "Loading...";
        _busyCts?.Dispose();
        _busyCts = null;
    }

    /// <summary>
    /// Cancels the current busy operation.
    /// </summary>
    public void CancelBusyOperation()
    {
        // Only signals the token; IsBusy stays true until the code observing the token calls
        // EndBusyOperation.
        _busyCts?.Cancel();
    }

    /// <summary>
    /// Command that cancels the current busy operation.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CancelBusyCommand { get; }

    private bool _hasMessage;
    private string _messageTitle = string.Empty;
    private string _messageBody = string.Empty;
    private MessageSeverity _messageSeverity = MessageSeverity.Information;

    public bool HasMessage
    {
        get => _hasMessage;
        set => this.RaiseAndSetIfChanged(ref _hasMessage, value);
    }

    public string MessageTitle
    {
        get => _messageTitle;
        set => this.RaiseAndSetIfChanged(ref _messageTitle, value);
    }

    public string MessageBody
    {
        get => _messageBody;
        set => this.RaiseAndSetIfChanged(ref _messageBody, value);
    }

    public MessageSeverity MessageSeverity
    {
        get => _messageSeverity;
        set
        {
            // RaiseAndSetIfChanged notifies only on a real change, but the four derived flags
            // below are raised on every set.
            this.RaiseAndSetIfChanged(ref _messageSeverity, value);
            this.RaisePropertyChanged(nameof(IsSeverityInformation));
            this.RaisePropertyChanged(nameof(IsSeveritySuccess));
            this.RaisePropertyChanged(nameof(IsSeverityWarning));
            this.RaisePropertyChanged(nameof(IsSeverityError));
        }
    }

    public bool IsSeverityInformation => MessageSeverity == MessageSeverity.Information;
    public bool IsSeveritySuccess => MessageSeverity == MessageSeverity.Success;
    public bool IsSeverityWarning => MessageSeverity == MessageSeverity.Warning;
    public bool IsSeverityError => MessageSeverity == MessageSeverity.Error;

    public ReactiveCommand<Unit, Unit> DismissMessageCommand { get; }

    /// <summary>
    /// HasMessage is set last, so severity, title and body are already in place when the banner
    /// becomes visible.
    /// </summary>
    protected void ShowMessage(MessageSeverity severity, string title, string body)
    {
        MessageSeverity = severity;
        MessageTitle = title;
        MessageBody = body;
        HasMessage = true;
    }

    protected void ShowError(string title, string body)
    {
        ShowMessage(MessageSeverity.Error, title, body);
    }

    protected void ShowInfo(string title, string body)
    {
        ShowMessage(MessageSeverity.Information, title, body);
    }

    /// <summary>
    /// Title and severity are left as they were; the next ShowMessage overwrites them.
    /// </summary>
    protected void DismissMessage()
    {
        HasMessage = false;
        MessageBody = string.Empty;
    }

    public Interaction<ViewModelBase, bool> CloseInteraction { get; } = new();

    public Interaction<ViewModelBase, Window?> ParentWindowInteraction { get; } = new();

    public ViewModelActivator Activator { get; } = new();

    /// <summary>
    /// The commands are built here because their properties are get-only and must be assigned
    /// during construction.
    /// </summary>
    public ViewModelBase()
    {
        CancelBusyCommand = ReactiveCommand.Create(CancelBusyOperation);
        DismissMessageCommand = ReactiveCommand.Create(DismissMessage);
    }

    private bool _isInitialized;
    private bool _isDirty;
    private string _title = string.Empty;

    public bool IsInitialized
    {
        get => _isInitialized;
        protected set => this.RaiseAndSetIfChanged(ref _isInitialized, value);
    }

    public virtual string Title
    {
        get => _title;
        protected set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    /// <summary>
    /// Indicates whether this view model has unsaved changes.
    /// </summary>
    public bool IsDirty
    {
        get => _isDirty;
        set => this.RaiseAndSetIfChanged(ref _isDirty, value);
    }

    /// <summary>
    /// Default reports a successful save without doing any work.
    /// </summary>
    public virtual Task<bool> SaveAsync() => Task.FromResult(true);

    /// <summary>
    /// Default only marks the view model as initialized.
    /// </summary>
    public virtual Task Initialize()
    {
        IsInitialized = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes the view model.
    /// </summary>
    /// <param name="interaction">If true, triggers the CloseInteraction before raising the Closed event.
    /// If false, directly raises the Closed event.</param>
    public virtual async Task Close(bool interaction = true)
    {
        try
        {
            if (CloseInteraction == null)
            {
                _logger.LogError("CloseInteraction is null, cannot close");
                return;
            }

            if (interaction)
            {
                try
                {
                    // The returned bool is ignored; closing continues whatever the handler
                    // answers.
                    await CloseInteraction.Handle(this);
                }
                catch (UnhandledInteractionException<ViewModelBase, bool> ex)
                {
                    // With no handler registered, Handle throws this exception; it is logged at
                    // debug level and the Closed handlers still run.
                    _logger.LogDebug(ex, "No CloseInteraction handler registered - ViewModel is likely embedded (e.g., in a tab)");
                }
            }

            // Walking the invocation list awaits each async handler in sequence, whereas invoking
            // the delegate directly would await only the last handler's task. Every handler
            // receives its own new event args.
            if (Closed is not null)
                foreach (AsyncEventHandler<ViewModelClosedEventArgs> handler in Closed.GetInvocationList())
                    await handler(this, new ViewModelClosedEventArgs(this, true));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in Close");
        }
        finally
        {
            // Runs after the early return on a null interaction and after any caught exception, so
            // Close always ends in Dispose(true).
            Dispose(true);
        }
    }

    public event AsyncEventHandler<ViewModelClosedEventArgs>? Closed;
}
