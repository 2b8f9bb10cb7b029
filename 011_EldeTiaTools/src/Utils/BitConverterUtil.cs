namespace EldeTia.Tools.Utils;

/// <summary>
/// Helpers for reading the raw bits of floating-point values.
/// </summary>
public static class BitConverterUtil
{
    /// <summary>
    /// Converts the floating-point value to the signed 32-bit
    /// integer bit representation of its IEEE 754 Single-precision bit format.
    /// </summary>
    /// <param name="value">The floating-point value.</param>
    /// <returns>A 32-bit signed integer representing the value.</returns>
    public static int SingleToInt32Bits(float value)
    {
        // Takes the bytes in the machine's native order and reads them back in that same order, so
        // the result is the same bit pattern on either endianness.
        return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
    }
}
