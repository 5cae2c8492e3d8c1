using System.Net;

namespace NortaRio.Tools.Audio.Generation;

/// <summary>
/// Anything the ElevenLabs API reports that isn't a plain network / IO failure - which is most of
/// what a bad or under-privileged key produces. The HTTP status and the spec's own error reason are
/// kept apart because they say different things: the status is what HTTP promised, the reason is
/// what ElevenLabs actually meant.
/// </summary>
public sealed class ElevenLabsException(string message, HttpStatusCode? statusCode = null, string? reason = null, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Null when no HTTP response was received, so the status can't be told apart from a success or
    /// failure code.
    /// </summary>
    public HttpStatusCode? StatusCode { get; } = statusCode;

    /// <summary>
    /// Compared against "invalid_api_key" and "missing_permissions"; null means no reason was
    /// given, which is what lets a bare 401 still count as a bad key.
    /// </summary>
    public string? Reason { get; } = reason;

    /// <summary>The key is wrong or was revoked.</summary>
    public bool IsBadKey => Reason is "invalid_api_key" || (StatusCode == HttpStatusCode.Unauthorized && Reason is null);

    /// <summary>The key is fine but may not do this (eg. read the account behind a narrow key).</summary>
    public bool IsMissingPermission => Reason == "missing_permissions";
}

/// <summary>
/// The account behind an API key, as ElevenLabs reports it - the plan, and how much of the monthly
/// allowance is already spent, in credits.
/// </summary>
public sealed record ElevenLabsAccount(string Tier, long CreditsUsed, long CreditLimit, DateTimeOffset? ResetsAt)
{
    /// <summary>Left for the rest of the billing period. Never negative, even when more than the
    /// allowance has been spent.</summary>
    public long CreditsLeft => Math.Max(0, CreditLimit - CreditsUsed);

    /// <summary>The free plan.</summary>
    public bool IsFree => string.Equals(Tier, "free", StringComparison.OrdinalIgnoreCase);
}
