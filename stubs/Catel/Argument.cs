// Stands in for Catel.Argument (Catel.Core package): the null check 023's ComponentCmdLine calls.
using System.Linq.Expressions;

namespace Catel;

public static class Argument
{
    /// <summary>Throws ArgumentNullException, named after the captured variable, when its value is null.</summary>
    public static void IsNotNull<T>(Expression<Func<T>> expression)
    {
        if (expression.Compile()() == null)
        {
            var name = expression.Body is MemberExpression member ? member.Member.Name : expression.Body.ToString();
            throw new ArgumentNullException(name);
        }
    }
}
