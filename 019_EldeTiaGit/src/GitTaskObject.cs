/*
 * Holds a task identifier, a description and an optional creation time, all settable after
 * construction.
 */
using System;

namespace EldeTia.Git;

public class GitTaskObject
{
    public GitTaskObject(string taskId, string description, DateTime? createDateTime = null)
    {
        TaskId = taskId;
        Description = description;
        // Stays null when omitted, since no current time is filled in.
        CreateDateTime = createDateTime;
    }

    public string TaskId { get; set; }
    public string Description { get; set; }
    public DateTime? CreateDateTime { get; set; }
}
