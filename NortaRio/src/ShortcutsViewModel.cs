/*
 * Immutable records pair key combinations with descriptions, gathered into named groups.
 */
using System.Collections.Generic;

namespace NortaRio
{
    public sealed record Shortcut(string Keys, string Does);

    public sealed record ShortcutGroup(string Name, IReadOnlyList<Shortcut> Shortcuts);
}
