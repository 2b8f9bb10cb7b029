/*
 * Lists window kinds; SsoLogin is the only one defined.
 */
namespace EldeTia.Rally
{
    public enum WindowTypeOption
    {
        SsoLogin
    }
}
