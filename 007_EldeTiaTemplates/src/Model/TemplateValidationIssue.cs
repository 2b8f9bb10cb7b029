using System.Xml.Serialization;

namespace EldeTia.Templates.Model;

/// <summary>
/// Represents a validation issue found in a template XML file.
/// </summary>
/// <param name="Severity">The severity level (e.g., "Warning", "Error").</param>
/// <param name="Line">The line number where the issue occurs, if available.</param>
/// <param name="Column">The column number where the issue occurs, if available.</param>
/// <param name="Message">The description of the issue.</param>
public sealed record TemplateValidationIssue(string Severity, int? Line, int? Column, string Message);
