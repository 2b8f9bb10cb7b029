namespace Microsoft.CodeAnalysis
{
	/// <summary>
	/// Indicates that a type is a compiler-emitted or source-generated type and will not be hand-written.
	/// </summary>
	/// <remarks>
	/// <para>The compiler does not emit a definition of the attribute type when applicable source exists.</para>
	/// </remarks>
	[global::Microsoft.CodeAnalysis.EmbeddedAttribute]
	internal sealed class EmbeddedAttribute : global::System.Attribute
	{
		/// <summary>
		/// Takes no arguments; the attribute only marks a type as embedded in this assembly.
		/// </summary>
		public EmbeddedAttribute()
		{
		}
	}
}
