using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.AbyssBus;

/// <summary>
/// A session of named saves, staged so a half transferred file never reaches the game.
///
/// Each file goes to a staging folder under its own name and is checked against its own CRC.
/// Only once the session is done are the staged files swapped into their final places.
/// </summary>
public sealed class AbyssStagedTransfer
{
    /// <summary>
    /// Files are staged at _STAGE/ followed by their path until UnstageAllAsync moves them.
    /// </summary>
    public const string StageFolder = "_STAGE";

    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan PruneTimeout = TimeSpan.FromSeconds(30);

    private const double VerifyBytesPerSecond = 100_000;

    private readonly IAbyssBridgeService _service;
    private readonly ulong _targetId;
    private readonly List<string> _staged = [];

    private AbyssStagedTransfer(IAbyssBridgeService service, ulong targetId)
    {
        _service = service;
        _targetId = targetId;
    }

    public static async Task<AbyssStagedTransfer> BeginAsync(
        IAbyssBridgeService service,
        ulong targetId,
        CancellationToken cancellationToken = default)
    {
        await AbyssFileTransfer.SendWithRetriesAsync(service, AbyssPacketType.FileStageBegin,
            ReadOnlyMemory<byte>.Empty, targetId, StepTimeout, cancellationToken).ConfigureAwait(false);
        return new AbyssStagedTransfer(service, targetId);
    }

    /// <summary>
    /// Can ask the card first whether it already holds these exact bytes.
    /// Only a different CRC or a response which was missed entirely actually sends the bytes.
    /// </summary>
    public async Task<bool> SendAsync(
        string path,
        ReadOnlyMemory<byte> contents,
        IProgress<FileTransferProgress>? progress = null,
        bool askCardFirst = true,
        CancellationToken cancellationToken = default)
    {
        var crc = BridgeCrc.Compute(contents.Span);

        if (askCardFirst && await AlreadyOnTheCardAsync(path, contents.Length, crc, progress, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        var staged = StageFolder + "/" + path;
        await AbyssFileTransfer.SendFileAsync(_service, staged, contents, _targetId, progress, cancellationToken).ConfigureAwait(false);

        var request = AbyssPacketData.FileVerify(staged, contents.Length, crc);
        // The verify timeout grows with the size: 10 s plus 1 s per 100,000 bytes. For example,
        // 250,000 bytes gives 12.5 s.
        var timeout = StepTimeout + TimeSpan.FromSeconds(contents.Length / VerifyBytesPerSecond);

        try
        {
            await AbyssFileTransfer.SendWithRetriesAsync(_service, AbyssPacketType.FileVerify,
                request, _targetId, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (AbyssBadAckException exception)
        {
            throw new BridgeException($"{path} didn't arrive on the card intact", exception);
        }

        // Only files that passed verification are queued for unstaging. Files skipped as already
        // on the card are never staged.
        _staged.Add(path);
        return true;
    }

    private async Task<bool> AlreadyOnTheCardAsync(string path, int size, uint crc, IProgress<FileTransferProgress>? progress, CancellationToken cancellationToken)
    {
        var timeout = StepTimeout + TimeSpan.FromSeconds(size / VerifyBytesPerSecond);
        try
        {
            await _service.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.FileVerify,
                AbyssPacketData.FileVerify(path, size, crc), _targetId, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is AbyssBadAckException or BridgeTimeoutException)
        {
            return false;
        }

        progress?.Report(new FileTransferProgress(path, 1, 1, size, size));
        return true;
    }

    /// <summary>
    /// Swaps each staged file into its final place.
    /// </summary>
    public async Task UnstageAllAsync(CancellationToken cancellationToken = default)
    {
        // Files are unstaged in the order they were sent. A failure stops the loop, leaving
        // earlier files moved and later ones still staged.
        foreach (var path in _staged)
        {
            try
            {
                await AbyssFileTransfer.SendWithRetriesAsync(_service, AbyssPacketType.FileUnstage,
                    AbyssPacketData.FileUnstage(path), _targetId, StepTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (AbyssBadAckException exception)
            {
                throw new BridgeException($"{path} couldn't be moved into place", exception);
            }
        }
    }

    /// <summary>
    /// Has the controller prune the variations in a folder down to <paramref name="keep"/>, sounds too if asked.
    /// </summary>
    public Task PruneVariationsAsync(string folder, int keep, bool soundsToo, CancellationToken cancellationToken = default)
        => AbyssFileTransfer.SendWithRetriesAsync(_service, AbyssPacketType.FilePruneVariations,
            AbyssPacketData.PruneVariations(folder, keep, soundsToo),
            _targetId, PruneTimeout, cancellationToken);
}
