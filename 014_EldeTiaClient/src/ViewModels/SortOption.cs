/*
 * Sort orders by file path or status, each ascending or descending, with Description display text.
 */
using System.ComponentModel;

namespace EldeTia.Client.ViewModels;

public enum SortOption
{
    [Description("File Path (A-Z)")]
    FilePathAsc,

    [Description("File Path (Z-A)")]
    FilePathDesc,

    [Description("Status (A-Z)")]
    StatusAsc,

    [Description("Status (Z-A)")]
    StatusDesc
}
