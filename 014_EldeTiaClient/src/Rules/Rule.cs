/*
 * Abstract base for rules: fixes a non-null property name and error object at construction and
 * leaves Apply to subclasses, where false means the rule failed and RulesCollection reports Error.
 */
using System;

namespace EldeTia.Client.Rules;

public abstract class Rule<T> : IRule<T>
{
    private readonly string _propertyName;
    private readonly object _error;

    public abstract bool Apply(T obj);

    protected Rule(string propertyName, object error)
    {
        _propertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
        _error = error ?? throw new ArgumentNullException(nameof(error));
    }

    public string PropertyName
    {
        get { return _propertyName; }
    }

    public object Error
    {
        get { return _error; }
    }
}
