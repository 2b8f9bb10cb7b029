using System.Text;

namespace EldeTia.Git;

/// <summary>
/// Reads a stream in blocks asynchronously; an empty array means the end of the stream.
/// </summary>
internal sealed class AsyncBinaryReader(Stream stream, Encoding encoding) : IDisposable
{
    private Stream? _stream = stream;

    public Encoding Encoding { get; } = encoding;

    public async Task<byte[]> ReadBytesAsync(int count, CancellationToken cancellationToken = default)
    {
        if (_stream is null)
            StreamErrors.FileNotOpen();

        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await _stream!.ReadAsync(buffer.AsMemory(read, count - read), cancellationToken).ConfigureAwait(false);
            if (n == 0)
                break;
            read += n;
        }

        return read == count ? buffer : buffer[..read];
    }

    public void Dispose() => _stream = null;
}
