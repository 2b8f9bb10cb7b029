// Stands in for ReactiveUI.Validation.Helpers.ValidationHelper: one rule on one property.
namespace ReactiveUI.Validation.Helpers;

public class ValidationHelper : ReactiveObject, IDisposable
{
    private readonly IDisposable _subscription;
    private bool _isValid = true;

    internal ValidationHelper(string? propertyName, IObservable<bool> validity, string message)
    {
        PropertyName = propertyName;
        Message = message;
        _subscription = validity.Subscribe(v =>
        {
            this.RaiseAndSetIfChanged(ref _isValid, v, nameof(IsValid));
            Changed?.Invoke();
        });
    }

    public string? PropertyName { get; }
    public string Message { get; }
    public bool IsValid => _isValid;

    internal event Action? Changed;

    public void Dispose() => _subscription.Dispose();
}
