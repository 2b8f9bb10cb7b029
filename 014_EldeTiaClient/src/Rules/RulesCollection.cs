using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EldeTia.Client.Rules;

/// <summary>
/// Represents a collection of rules.
/// </summary>
/// <typeparam name="T"><see cref="Type"/>.</typeparam>
public sealed class RulesCollection<T> : Collection<IRule<T>>
{
    /// <summary>
    /// Creates a new rule using the provided lambda expression.
    /// </summary>
    /// <param name="propertyName"><see cref="String"/>.</param>
    /// <param name="error"><see cref="Object"/>.</param>
    /// <param name="rule"><see cref="Func{T, TResult}"/>.</param>
    public void Add(string propertyName, object error, Func<T, bool> rule)
    {
        // Wraps the lambda in a DelegateRule, so a null name, error or lambda throws here.
        Add(new DelegateRule<T>(propertyName, error, rule));
    }

    /// <summary>
    /// Applies all rules contained within the collection to the given object, and gets any errors.
    /// </summary>
    /// <param name="obj"><see cref="T"/>.</param>
    /// <param name="propertyName"><see cref="String"/>.</param>
    /// <returns><see cref="IEnumerable{T}"/>.</returns>
    public IEnumerable<object> Apply(T obj, string propertyName)
    {
        // A fresh list per call; an empty result means every applicable rule passed.
        var results = new List<object>();

        foreach (var rule in this)
        {
            // A null or empty property name runs every rule; otherwise only rules for that
            // property, matched with case-sensitive ordinal comparison.
            if (string.IsNullOrEmpty(propertyName) || rule.PropertyName.Equals(propertyName))
            {
                var result = rule.Apply(obj);
                if (!result)
                {
                    // Errors keep the order the rules were added, and a repeated error object
                    // appears once per failing rule.
                    results.Add(rule.Error);
                }
            }
        }

        return results;
    }
}
