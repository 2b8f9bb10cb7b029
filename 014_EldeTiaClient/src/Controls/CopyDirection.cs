/*
 * Direction of a copy between two sides: to the right or to the left.
 */
namespace EldeTia.Client.Controls;

public enum CopyDirection
{
    ToRight,
    ToLeft
}
