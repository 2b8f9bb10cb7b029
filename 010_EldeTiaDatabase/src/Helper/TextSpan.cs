#nullable enable

namespace EldeTia.Database.Helper;

/// <summary>
/// A location in document text: a character <paramref name="Offset"/> from the start and
/// a <paramref name="Length"/> in UTF-16 code units.
/// </summary>
/// <remarks>
/// The shape the GUI's find service takes &#x2014; both are over the same text, so no line
/// or column numbers are computed, and a position needs no string to be held just to be
/// compared.
/// </remarks>
public readonly record struct TextSpan(int Offset, int Length);
