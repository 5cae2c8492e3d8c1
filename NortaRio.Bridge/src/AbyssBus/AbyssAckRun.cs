namespace NortaRio.Bridge.AbyssBus;

/// <summary>How many acknowledgements a run of packets came back with, and whoever rejected it first if not all of them did.</summary>
/// <param name="Acked">How many of the run's packets were acknowledged before it ran out of answers.</param>
/// <param name="RejectedBy">The first sender that said no, or <see langword="null"/> when the run just stopped coming back.</param>
public sealed record AbyssAckRun(int Acked, ulong? RejectedBy);
