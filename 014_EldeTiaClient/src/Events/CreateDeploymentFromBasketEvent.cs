/*
 * Payload-free marker message; only its type distinguishes it from others.
 */
namespace EldeTia.Client.Events;

public class CreateDeploymentFromBasketEvent
{
    public CreateDeploymentFromBasketEvent() { }
}
