using System.Reflection;

namespace EldeTia.Core.Helpers
{
    /// <summary>
    /// Gives this suite one entry point for finding the entry assembly.
    /// </summary>
    public static class AssemblyHelper
    {
        /// <summary>
        /// Gets the entry assembly, returns null if it does not exist.
        /// </summary>
        /// <returns>Entry assembly or null.</returns>
        public static Assembly GetEntryAssembly()
        {
            // Passes the call on to Catel, which returns null when there is no entry assembly.
            return Catel.Reflection.AssemblyHelper.GetEntryAssembly();
        }
    }
}
