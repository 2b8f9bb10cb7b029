namespace System.Runtime.CompilerServices
{
    /// <summary>Indicates that a type or member was considered Nullable when the code was compiled.</summary>
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Property |
        global::System.AttributeTargets.Field |
        global::System.AttributeTargets.Event |
        global::System.AttributeTargets.Parameter |
        global::System.AttributeTargets.ReturnValue |
        global::System.AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute]
    internal sealed partial class NullableAttribute: global::System.Attribute
    {
        /// <summary>Represents the nullability property of a type or member.</summary>
        public NullableAttribute(byte c)
        {
            // A single flag is stored as a one-element array, so both constructors leave
            // NullableFlags with the same shape.
            NullableFlags = new[] { c };
        }

        /// <summary>Represents the nullability properties of a type or member and its children.</summary>
        public NullableAttribute(byte[] c)
        {
            // The array is stored as given, not copied.
            NullableFlags = c;
        }
    }
}
