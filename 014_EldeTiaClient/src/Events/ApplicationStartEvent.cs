/*
 * Payload-free marker message, distinguished from others only by its type.
 */
namespace EldeTia.Client.Events;

public class ApplicationStartEvent
{
    public ApplicationStartEvent() { }
}
