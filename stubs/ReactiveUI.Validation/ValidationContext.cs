// Stands in for ReactiveUI.Validation.Contexts.ValidationContext: holds the rules of one view model.
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Contexts;

public class ValidationContext : ReactiveObject, IDisposable
{
    private readonly List<ValidationHelper> _rules = new();
    private readonly BehaviorSubject<bool> _valid = new(true);
    private bool _isValid = true;

    public bool IsValid
    {
        get => _isValid;
        private set => this.RaiseAndSetIfChanged(ref _isValid, value);
    }

    public IObservable<bool> Valid => _valid.DistinctUntilChanged();

    public IEnumerable<ValidationHelper> Validations => _rules;

    internal void Add(ValidationHelper rule)
    {
        _rules.Add(rule);
        rule.Changed += Update;
        Update();
    }

    internal void Update()
    {
        IsValid = _rules.TrueForAll(r => r.IsValid);
        _valid.OnNext(IsValid);
    }

    public void Dispose()
    {
        foreach (var rule in _rules) rule.Dispose();
        _valid.Dispose();
    }
}
