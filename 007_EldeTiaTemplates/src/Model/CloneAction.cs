/*
 * Lists the ways a cloned value is handled: Keep, NewGuid, Null or Edit.
 */
namespace EldeTia.Templates.Model
{
    public enum CloneAction
    {
        Keep,
        NewGuid,
        Null,
        Edit,
    }
}
