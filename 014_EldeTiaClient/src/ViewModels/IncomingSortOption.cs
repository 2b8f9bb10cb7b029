/*
 * Sort orders for incoming items by date or author; each Description attribute holds the display
 * text.
 */
using System.ComponentModel;

namespace EldeTia.Client.ViewModels;

public enum IncomingSortOption
{
    [Description("Date (Newest)")]
    DateDesc,

    [Description("Date (Oldest)")]
    DateAsc,

    [Description("Author (A-Z)")]
    AuthorAsc,

    [Description("Author (Z-A)")]
    AuthorDesc
}
