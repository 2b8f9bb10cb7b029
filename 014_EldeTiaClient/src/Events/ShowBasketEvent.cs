/*
 * Carries no data; only its type distinguishes this message.
 */
namespace EldeTia.Client.Events;

public class ShowBasketEvent;
