namespace NortaRio.Bridge.Protocol;

/// <summary>Splits a byte stream into zero-delimited frames.</summary>
/// <remarks>
/// A frame that reaches the maximum length without its terminator is emitted as it stands.
/// A corrupt byte lost the delimiter that would have ended it, and holding the buffer
/// open would fold every good frame after it into garbage until the line went quiet.
/// </remarks>
public sealed class CobsStreamDecoder
{
    private readonly Func<long> _timestamp;
    private readonly int _maxLength;
    private readonly List<byte> _buffer = new();
    private long _lastByteAt;

    public CobsStreamDecoder(int maxFrameBytes = 1024, Func<long>? now = null)
    {
        _maxLength = maxFrameBytes;
        _timestamp = now ?? System.Diagnostics.Stopwatch.GetTimestamp;
        _lastByteAt = _timestamp();
    }

    /// <summary>
    /// Zeros end frames and are never stored; consecutive zeros produce no empty frames.
    /// </summary>
    public List<byte[]> Push(ReadOnlySpan<byte> data)
    {
        List<byte[]> frames = new();
        foreach (byte value in data)
        {
            if (value == 0)
            {
                if (_buffer.Count > 0)
                {
                    frames.Add(_buffer.ToArray());
                }
                _buffer.Clear();
            }
            else
            {
                _buffer.Add(value);
                // Reaching the limit emits the partial frame and starts fresh, so a lost delimiter
                // cannot grow the buffer without bound.
                if (_buffer.Count >= _maxLength)
                {
                    frames.Add(_buffer.ToArray());
                    _buffer.Clear();
                }
            }
        }
        // Updated once per call, even when nothing is left buffered, so staleness counts from the
        // most recent push.
        _lastByteAt = _timestamp();
        return frames;
    }

    /// <summary>A partial frame abandoned without its delimiter, or null if there is none.</summary>
    public byte[]? TakeStale(TimeSpan age)
    {
        // Returns nothing while bytes arrived within the given age, so a frame still being
        // received is not cut short.
        if (_buffer.Count == 0 || System.Diagnostics.Stopwatch.GetElapsedTime(_lastByteAt, _timestamp()) < age)
        {
            return null;
        }
        byte[] bytes = _buffer.ToArray();
        _buffer.Clear();
        return bytes;
    }

    public void Reset() => _buffer.Clear();
}
