/*
 * Message holding one source SqlComponent, fixed at construction.
 */
using EldeTia.Repository.Model;

namespace EldeTia.Client.Events;

public class OpenCloneWorkflowEvent
{
    public SqlComponent Source { get; }
    public OpenCloneWorkflowEvent(SqlComponent source) => Source = source;
}
