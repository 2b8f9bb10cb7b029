/*
 * Rule whose Apply result comes from a caller-supplied predicate; a null predicate throws, after
 * the base constructor has checked name and error.
 */
using System;

namespace EldeTia.Client.Rules;

public sealed class DelegateRule<T> : Rule<T>
{
    private readonly Func<T, bool> _rule;

    public DelegateRule(string propertyName, object error, Func<T, bool> rule) : base(propertyName, error)
    {
        _rule = rule ?? throw new ArgumentNullException(nameof(rule));
    }

    public override bool Apply(T obj)
    {
        return _rule(obj);
    }
}
