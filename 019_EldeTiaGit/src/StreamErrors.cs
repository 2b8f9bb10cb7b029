namespace EldeTia.Git
{

internal static class StreamErrors
{

    //
    // These methods can be called by this class to avoid inlining.
    // For the very infrequent error cases, we don't want to make the
    // common code path more expensive by inlining these.
    //

    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    internal static void EndOfFile() { throw new System.IO.EndOfStreamException(); }

    /// <summary>
    /// A closed file is reported as ObjectDisposedException with no object name and the literal
    /// message "FileNotOpen".
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    internal static void FileNotOpen() { throw new System.ObjectDisposedException(null, "FileNotOpen"); }
} // static class StreamErrors

} // namespace EldeTia.Git
