// Stands in for ReactiveUI.Validation.Helpers.ReactiveValidationObject: a ReactiveObject whose rules feed
// INotifyDataErrorInfo, so bound controls show the rule messages.
using System.Collections;
using System.ComponentModel;
using ReactiveUI.Validation.Contexts;

namespace ReactiveUI.Validation.Helpers;

public abstract class ReactiveValidationObject : ReactiveObject, INotifyDataErrorInfo, IDisposable
{
    protected ReactiveValidationObject()
    {
        ValidationContext = new ValidationContext();
    }

    public ValidationContext ValidationContext { get; }

    public bool HasErrors => !ValidationContext.IsValid;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName) =>
        ValidationContext.Validations
            .Where(r => !r.IsValid && (string.IsNullOrEmpty(propertyName) || r.PropertyName == propertyName))
            .Select(r => r.Message)
            .ToList();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing) ValidationContext.Dispose();
    }

    internal void AddRule(ValidationHelper rule)
    {
        ValidationContext.Add(rule);
        rule.WhenAnyValue(r => r.IsValid).Subscribe(_ =>
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(rule.PropertyName));
            this.RaisePropertyChanged(nameof(HasErrors));
        });
    }
}
