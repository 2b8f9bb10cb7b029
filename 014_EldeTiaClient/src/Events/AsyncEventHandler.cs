/*
 * Event handler delegate that returns a Task, so a raiser can await each handler; its argument
 * type is contravariant.
 */
namespace EldeTia.Client.Events;

public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs e) where TEventArgs : EventArgs;
