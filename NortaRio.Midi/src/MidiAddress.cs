/*
 * Represents a MIDI note or control-change slot as a kind plus a number, with a text form such as
 * "note:60" or "cc:7". ToString writes that form and TryParse reads it back.
 */
using System.Diagnostics.CodeAnalysis;

namespace NortaRio.Midi;

public readonly record struct MidiAddress(MidiAddressKind Kind, int Number)
{
    const string NotePrefix = "note:";
    const string ControlPrefix = "cc:";

    public static MidiAddress Note(int number) => new(MidiAddressKind.Note, number);
    public static MidiAddress Control(int number) => new(MidiAddressKind.Control, number);
    /// <summary>
    /// Any kind other than Note is written with the "cc:" prefix.
    /// </summary>
    public override string ToString() => $"{(Kind == MidiAddressKind.Note ? NotePrefix : ControlPrefix)}{Number}";

    public static bool TryParse([NotNullWhen(true)] string? text, out MidiAddress address)
    {
        address = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        text = text.Trim();
        MidiAddressKind kind;
        string numberText;
        if (text.StartsWith(NotePrefix, StringComparison.OrdinalIgnoreCase))
        {
            kind = MidiAddressKind.Note;
            numberText = text[NotePrefix.Length..];
        }
        else if (text.StartsWith(ControlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            kind = MidiAddressKind.Control;
            numberText = text[ControlPrefix.Length..];
        }
        else
        {
            return false;
        }

        // Prefixes match case-insensitively after trimming, so " CC:7 " parses as Control 7. A
        // missing or non-numeric number fails, as does one outside 0..127, and address is left as
        // default.
        if (!int.TryParse(numberText, out var number) || number is < 0 or > 127)
        {
            return false;
        }

        address = new MidiAddress(kind, number);
        return true;
    }
}
