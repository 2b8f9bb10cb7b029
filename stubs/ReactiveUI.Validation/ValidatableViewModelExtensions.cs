// Stands in for ReactiveUI.Validation.Extensions.ValidatableViewModelExtensions: ValidationRule and IsValid.
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Extensions;

public static class ValidatableViewModelExtensions
{
    public static ValidationHelper ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
        Expression<Func<TViewModel, TProperty>> property, Func<TProperty, bool> isValid, string message)
        where TViewModel : ReactiveValidationObject =>
        Add(viewModel, property, viewModel.WhenAnyValue(property).Select(isValid), message);

    public static ValidationHelper ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
        Expression<Func<TViewModel, TProperty>> property, IObservable<bool> isValid, string message)
        where TViewModel : ReactiveValidationObject =>
        Add(viewModel, property, isValid, message);

    public static IObservable<bool> IsValid<TViewModel>(this TViewModel viewModel)
        where TViewModel : ReactiveValidationObject =>
        viewModel.ValidationContext.Valid;

    private static ValidationHelper Add<TViewModel, TProperty>(TViewModel viewModel,
        Expression<Func<TViewModel, TProperty>> property, IObservable<bool> isValid, string message)
        where TViewModel : ReactiveValidationObject
    {
        var name = (property.Body as MemberExpression)?.Member.Name;
        var rule = new ValidationHelper(name, isValid, message);
        viewModel.AddRule(rule);
        return rule;
    }
}
