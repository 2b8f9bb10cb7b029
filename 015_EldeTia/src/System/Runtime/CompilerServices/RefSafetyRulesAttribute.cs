/*
 * Marks a module with an integer that the constructor stores in Version, on an internal embedded
 * attribute.
 */
namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute]
    internal sealed partial class RefSafetyRulesAttribute : global::System.Attribute
    {
        public RefSafetyRulesAttribute(int c)
        {
            Version = c;
        }
    }
}
