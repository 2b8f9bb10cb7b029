/*
 * Names three kinds of work-item link with fixed values 0 to 2 and display text in Description
 * attributes.
 */
using System.ComponentModel;

namespace EldeTia.Foundation
{
    public enum WorkItemAssociation
    {
        [Description("Versioned Item")]
        VERSION_ITEM = 0,

        [Description("Associated Item")]
        ASSOCIATED_ITEM = 1,

        [Description("Attachment")]
        ATTACHMENT = 2
    }
}
