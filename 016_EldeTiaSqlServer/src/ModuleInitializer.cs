using System.Runtime.CompilerServices;

public static class ModuleInitializer
{
    public static void Initialize()
    {
    }

    private static void load(string name)
    {
        // Resource name is "EldeTia.SqlServer.Resources." followed by the given name.
        EldeTia.SqlServer.EmbeddedAssembly.Load("EldeTia.SqlServer.Resources." + name, name);
    }
}
