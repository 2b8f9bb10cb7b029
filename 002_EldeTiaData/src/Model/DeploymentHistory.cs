/*
 * Entity for one deployment run: work item, version and artifact, start and end times, captured
 * log output, a one-character status and an optional reversal id.
 */
using System;

namespace EldeTia.Data.Model
{
    public class DeploymentHistory
    {
        public virtual int Id { get; set; }
        public virtual int WorkItem { get; set; }
        public virtual int Version { get; set; }
        public virtual string Artifact { get; set; }
        public virtual DateTime StartDateTime { get; set; }
        public virtual DateTime EndDateTime { get; set; }
        public virtual string LogOutput { get; set; }
        public virtual char Status { get; set; }
        public virtual int? ReversalId { get; set; }
    }
}
