// Stands in for Catel.IoC.RegistrationType (Catel.Core package).
namespace Catel.IoC;

public enum RegistrationType
{
    Singleton
}
