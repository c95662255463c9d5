using System;

namespace SelriLio.Audio;

/// <summary>
/// Always-on microphone feed: keeps the last N seconds of captured audio in memory so the
/// hotkey can start a recording with the speech that already happened.
///
/// Capacity is fixed at construction, so memory use stays flat: no growth with uptime.
/// The lock is held only for one chunk copy per write or one copy per flush.
/// </summary>
public sealed class LookbackRingBuffer
{
    private readonly byte[] _buffer;
    private readonly int _capacity;
    private readonly object _lock = new();
    private int _writeHead;
    private int _byteCount;

    /// <summary>
    /// capacityBytes must be positive: zero makes the modulo in Write divide by zero.
    /// </summary>
    public LookbackRingBuffer(int capacityBytes)
    {
        _capacity = capacityBytes;
        _buffer = new byte[_capacity];
    }

    /// <summary>
    /// The buffer length in bytes for a lookback window, rounded DOWN to whole frames: a mid-frame
    /// head at flush time would hand the WAV writer a torn leading sample.
    /// </summary>
    public static int FrameAlignedCapacity(int averageBytesPerSecond, int blockAlign, int milliseconds)
    {
        // The product is computed in long so a high rate times a long window does not overflow int
        // before the divide. Example: 192000 B/s for 5000 ms gives 960000 bytes.
        var capacity = (int)((long)averageBytesPerSecond * milliseconds / 1000L);
        if (blockAlign > 1)
            capacity -= capacity % blockAlign;
        return capacity;
    }

    public void Write(byte[] data, int offset, int count)
    {
        lock (_lock)
        {
            // When count exceeds the capacity, the earliest bytes are overwritten and only the
            // last _capacity bytes survive.
            for (var i = 0; i < count; i++)
            {
                _buffer[_writeHead] = data[offset + i];
                _writeHead = (_writeHead + 1) % _capacity;
            }
            // The count saturates at the capacity, so once the buffer wraps, Flush returns exactly
            // one full window.
            _byteCount = Math.Min(_byteCount + count, _capacity);
        }
    }

    /// <summary>Consumes the buffered audio oldest-first and empties the buffer.</summary>
    public byte[] Flush()
    {
        lock (_lock)
        {
            if (_byteCount == 0)
                return Array.Empty<byte>();

            var result = new byte[_byteCount];
            // Adding _capacity keeps the dividend non-negative. Example: head 2, count 5, capacity
            // 8 gives start 5.
            var start = (_writeHead - _byteCount + _capacity) % _capacity;
            for (var i = 0; i < _byteCount; i++)
                result[i] = _buffer[(start + i) % _capacity];
            // Only the count is cleared; _writeHead stays where it is so later writes continue the
            // ring.
            _byteCount = 0;
            return result;
        }
    }

    /// <summary>Drops buffered audio without consuming it (standby teardown).</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _writeHead = 0;
            _byteCount = 0;
        }
    }
}
