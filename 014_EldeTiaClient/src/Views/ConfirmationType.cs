/*
 * Kind of confirmation asked for: a question, a warning or a delete.
 */
namespace EldeTia.Client.Views;

public enum ConfirmationType
{
    Question,
    Warning,
    Delete
}
