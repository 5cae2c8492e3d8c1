using System.Buffers;

namespace NortaRio.Tools.Audio.Generation;

/// <summary>
/// Several drafts of the one line, with the text they were made from.
/// </summary>
public sealed record VoiceDesign(IReadOnlyList<VoiceTake> Takes, string Text, bool SaidTheLine);
