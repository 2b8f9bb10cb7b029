using System.Collections.Generic;

namespace EldeTia.Templates.Model
{
    /// <summary>
    /// The outcome of validating a persisted template without loading it as a runnable component.
    /// </summary>
    /// <param name="IsValid">True when the template passed validation.</param>
    /// <param name="Issues">Every issue found. Empty for a pristine template.</param>
    public sealed record TemplateValidationResult(bool IsValid, IReadOnlyList<TemplateValidationIssue> Issues);
}
