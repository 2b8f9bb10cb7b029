/*
 * Eight text comparisons, from exact equality and prefix, suffix or substring matches to emptiness
 * checks.
 */
namespace EldeTia.Client.Controls;

public enum TextFilterOperator
{
    IsEqualTo,
    IsNotEqualTo,
    StartsWith,
    EndsWith,
    Contains,
    DoesNotContain,
    IsEmpty,
    IsNotEmpty
}
