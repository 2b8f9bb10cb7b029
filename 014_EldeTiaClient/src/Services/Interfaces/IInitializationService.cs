/*
 * Contract with a single asynchronous Initialize step taking no arguments.
 */
namespace EldeTia.Client.Services.Interfaces;

public interface IInitializationService
{
    Task Initialize();
}
