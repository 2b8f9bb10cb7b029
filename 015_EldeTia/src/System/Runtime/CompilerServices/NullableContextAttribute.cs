namespace System.Runtime.CompilerServices
{
    /// <summary>
    ///     Specifies how to treat a type or member found in a source file with regards to nullable reference
    ///     type semantics.
    /// </summary>
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Struct |
        global::System.AttributeTargets.Method |
        global::System.AttributeTargets.Delegate |
        global::System.AttributeTargets.Interface,
        AllowMultiple = false,
        Inherited = false)]
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        /// <summary>Records the default nullability flag for the type or member.</summary>
        public NullableContextAttribute(byte c)
        {
            // One byte sets the default nullability for everything inside the annotated type or
            // member.
            Flag = c;
        }
    }
}
