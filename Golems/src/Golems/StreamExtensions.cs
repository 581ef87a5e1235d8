/*
 * Helpers that read or skip an exact number of bytes. They loop because Stream.Read may return
 * fewer bytes than requested, and they throw EndOfStreamException when the stream ends early.
 */
using System.Buffers;

namespace Golems;

internal static class StreamExtensions
{
    public static void Skip(this Stream stream, long length)
    {
        // Skips by reading into a pooled 4 KB buffer, so it works on streams that cannot seek; the
        // buffer is returned to the pool even when an exception escapes.
        var buffer = ArrayPool<byte>.Shared.Rent(0x1000);
        try
        {
            while (length > 0)
            {
                var count = (int)Math.Min(length, buffer.Length);
                var read = stream.Read(buffer.AsSpan(0, count));
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                length -= read;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Returns false only when no byte is available before the first read; once one byte arrives, a
    /// short stream throws. An empty buffer makes Read return 0, so the result is false.
    /// </summary>
    public static bool TryReadExactly(this Stream stream, Span<byte> buffer)
    {
        var read = stream.Read(buffer);
        if (read == 0)
        {
            return false;
        }
        buffer = buffer[read..];
        ReadExactly(stream, buffer);
        return true;
    }

    public static void ReadExactly(this Stream stream, Span<byte> buffer)
    {
        while (buffer.Length > 0)
        {
            var read = stream.Read(buffer);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }
            buffer = buffer[read..];
        }
    }
}
