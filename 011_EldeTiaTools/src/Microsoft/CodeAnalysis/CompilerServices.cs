// ReSharper disable once CheckNamespace
namespace Microsoft.CodeAnalysis
{
    using System;

    // ReSharper disable once UnusedType.Global
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}

// ReSharper disable once CheckNamespace
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Defines this attribute inside the assembly, so code that refers to it by this namespace and
    /// name can compile. It is limited to one use per target and is not inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class |
                    AttributeTargets.Struct |
                    AttributeTargets.Method |
                    AttributeTargets.Interface |
                    AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        /// <summary>
        /// Stores the byte unchanged in Flag.
        /// </summary>
        public NullableContextAttribute(byte l)
        {
            Flag = l;
        }
    }

    /// <summary>
    /// Defines this attribute inside the assembly as well. It holds one flag or an array of flags
    /// for each annotated target.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class |
                    AttributeTargets.Property |
                    AttributeTargets.Field |
                    AttributeTargets.Event |
                    AttributeTargets.Parameter |
                    AttributeTargets.ReturnValue |
                    AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps the single byte in a one-element array, so readers always get an array.
        /// </summary>
        public NullableAttribute(byte l)
        {
            NullableFlags = new[] {l};
        }

        /// <summary>
        /// Keeps the caller's array reference; it does not copy it.
        /// </summary>
        public NullableAttribute(byte[] l)
        {
            NullableFlags = l;
        }
    }
}
