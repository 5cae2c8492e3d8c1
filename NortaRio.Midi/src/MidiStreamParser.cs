using System.Collections.Generic;

namespace NortaRio.Midi;

/// <summary>
/// A streaming MIDI parser. Feed it the bytes from OS MIDI backends with <see cref="Feed"/>.
/// </summary>
internal sealed class MidiStreamParser
{
    private readonly List<byte> _sysEx = [];
    private readonly byte[] _data = new byte[2];

    private bool _inSysEx;
    private byte _status;
    private int _have;

    /// <summary>Longest system exclusive message to keep - anything beyond it is cut off.</summary>
    /// <remarks>Keeps a message which never ends from using memory without end.</remarks>
    private const int LongestSysEx = 4096;

    /// <param name="message">Invoked once per complete message, with the message's own bytes</param>
    public void Feed(ReadOnlySpan<byte> bytes, Action<byte[]> message)
    {
        foreach (var b in bytes)
        {
            // Real time bytes may appear anywhere - even in the middle of another message
            if (b >= 0xF8)
            {
                // Passed on as its own one-byte message without disturbing the message or system
                // exclusive in progress.
                message([b]);
                continue;
            }

            if (b == 0xF0)
            {
                _inSysEx = true;
                _sysEx.Clear();
                _sysEx.Add(b);
                // Clearing the status means data after the system exclusive ends is dropped until
                // a new status byte arrives.
                _status = 0;
                continue;
            }

            if (b == 0xF7)
            {
                // An 0xF7 outside a system exclusive is ignored.
                if (_inSysEx)
                {
                    _sysEx.Add(b);
                    message(_sysEx.ToArray());
                }

                _inSysEx = false;
                continue;
            }

            if (b >= 0x80)
            {
                _inSysEx = false;
                // Any other status byte ends a system exclusive which never got its 0xF7, and that
                // part is dropped.
                _status = b >= 0xF0 ? (byte)0 : b; // Only a voice message status is waited on for data bytes
                _have = 0;
                continue;
            }

            if (_inSysEx)
            {
                if (_sysEx.Count < LongestSysEx) // Rather than growing without end
                    _sysEx.Add(b);

                continue;
            }

            if (_status == 0)
                continue; // Data which no status byte preceded

            _data[_have++] = b;

            // For example, after 0x90 a message is emitted every two data bytes, and after 0xC0
            // every one.
            if (_have < DataLength(_status))
                continue;

            message(_have == 1 ? [_status, _data[0]] : [_status, _data[0], _data[1]]);

            // With running status, 0x90 0x3C 0x7F 0x3E 0x7F gives two messages, both with status
            // 0x90.
            _have = 0; // The status remains for running status
        }
    }

    /// <summary>How many data bytes follow the given status.</summary>
    /// <remarks>Two other than for program change and channel pressure, which take one.</remarks>
    private static int DataLength(byte status) => (status & 0xF0) is 0xC0 or 0xD0 ? 1 : 2;
}
