/*
 * Three font size steps, from small through normal to large.
 */
namespace EldeTia.Client.Contracts.Models;

public enum FontScale
{
    Small,
    Normal,
    Large
}
