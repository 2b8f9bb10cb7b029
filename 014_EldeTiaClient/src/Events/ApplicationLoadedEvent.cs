/*
 * Empty marker message with no payload; only its type carries meaning.
 */
namespace EldeTia.Client.Events;

public class ApplicationLoadedEvent
{
    public ApplicationLoadedEvent() { }
}
