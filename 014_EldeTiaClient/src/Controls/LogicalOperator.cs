/*
 * Combinator joining two conditions: And or Or.
 */
namespace EldeTia.Client.Controls;

public enum LogicalOperator
{
    And,
    Or
}
