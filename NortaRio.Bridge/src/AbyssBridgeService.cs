using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Events;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Session;
using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge;

/// <summary>
/// The Abyss Bridge.
/// One instance talks to one Bridge over whichever transport the caller asks for.
///
/// Packets sent under the Bridge's own ID (<see cref="SenderId"/>) are not counted as bus devices.
/// </summary>
public sealed class AbyssBridgeService : IAbyssBridgeService, IAsyncDisposable, IDisposable
{
	/// <summary>
	/// Opening a connection is capped at 3 seconds for serial and 30 for BLE, and the first BLE
	/// PING waits 2 seconds. OpenTransportAsync chooses between the two connect caps.
	/// </summary>
	private static readonly TimeSpan SerialConnectTimeout = TimeSpan.FromSeconds(3);
	private static readonly TimeSpan BleConnectTimeout   = TimeSpan.FromSeconds(30);
	private static readonly TimeSpan FirstBleReplyTimeout = TimeSpan.FromSeconds(2);

	/// <summary>
	/// The largest ECHO payload, 255 bytes. A payload of exactly 255 bytes is still accepted.
	/// </summary>
	private const int MaxEchoPayload = 0xFF;
	/// <summary>
	/// A handshake that requires a supported protocol fails unless the PING reply reports exactly
	/// this version.
	/// </summary>
	private const int ExpectedProtocolVersion = 1;

	private readonly AbyssBridgeServiceOptions                  _options;
	private readonly IReadOnlyList<IBridgeTransportProvider>     _providers;
	private readonly SemaphoreSlim                               _connectionLock       = new(1, 1);
	private readonly SemaphoreSlim                               _busConversationLock  = new(1, 1);
	/// <summary>
	/// Guards _session, _state, _endpoint, _info, _closingOnPurpose and _devices. Events are raised
	/// only after it is released.
	/// </summary>
	private readonly object                                      _gate                = new();
	private readonly Dictionary<ulong, BusDevice>                _devices             = [];

	private BridgeSession?    _session;
	private BridgeConnectionState _state = BridgeConnectionState.Disconnected;
	private BridgeEndpoint?   _endpoint;
	private BridgeInfo?       _info;
	private bool              _closingOnPurpose;

	public AbyssBridgeService(AbyssBridgeServiceOptions? options = null)
	{
		_options = options ?? new AbyssBridgeServiceOptions();
		// Custom providers, when given, replace the defaults entirely rather than adding to them.
		_providers = _options.TransportProviders ?? DefaultTransportProviders.Create();
	}

	public BridgeConnectionState State
	{
		get { lock (_gate) return _state; }
	}

	public BridgeEndpoint? CurrentEndpoint
	{
		get { lock (_gate) return _endpoint; }
	}

	public BridgeInfo? BridgeInfo
	{
		get { lock (_gate) return _info; }
	}

	/// <summary>
	/// The Bridge's own bus ID — also what <see cref="SendAbyssPacketAsync(AbyssPacket, CancellationToken)"/> uses as the sender.
	/// Until a handshake has established it the value is 0.
	/// </summary>
	public ulong SenderId => BridgeInfo?.DeviceId ?? 0;

	public IReadOnlyList<BusDevice> BusDevices
	{
		// Copies the devices into a new list inside the lock, so callers can enumerate it while
		// packets keep updating _devices.
		get { lock (_gate) return [.._devices.Values.OrderBy(static d => d.Id)]; }
	}

	/// <summary>Link-level counters for the current session. Zero when not connected.</summary>
	public BridgeLinkCounters Counters => _session?.Counters ?? new BridgeLinkCounters(0, 0, 0, 0, 0, 0);

	public event EventHandler<BridgeConnectionStateChangedEventArgs>? StateChanged;
	public event EventHandler<BridgeConnectionLostEventArgs>?         ConnectionLost;
	public event EventHandler<AbyssPacketReceivedEventArgs>?           AbyssPacketReceived;
	public event EventHandler<BusDeviceEventArgs>?                     BusDeviceSeen;
	public event EventHandler<BridgeJunkEventArgs>?                    JunkReceived;

	/// <summary>Whether a transport of this kind can actually be used on this computer right now.</summary>
	public bool IsTransportSupported(BridgeTransportKind kind) =>
		_providers.Any(p => p.Kind == kind && p.IsSupported);

	/// <summary>
	/// Looks for Bridges on every transport the system offers.
	///
	/// A transport whose search fails is reported in <see cref="BridgeDiscoveryResult.Failures"/>
	/// rather than thrown — searching for a Bridge has to be safe to repeat.
	/// </summary>
	public async Task<BridgeDiscoveryResult> DiscoverAsync(
		BridgeDiscoveryOptions?  options = null,
		CancellationToken        cancellationToken = default)
	{
		// Options that are omitted search every supported transport.
		options ??= new BridgeDiscoveryOptions();

		var providers = _providers
			.Where(p => p.IsSupported && (options.Kind is null || p.Kind == options.Kind))
			.ToList();

		var endpoints = new List<BridgeEndpoint>();
		var failures = new Dictionary<BridgeTransportKind, Exception>();

		// BLE and serial-port discovery don't contend usefully with each other.
		var results = await Task.WhenAll(
			providers.Select(async p =>
			{
				try
				{
					return (p.Kind,
						First: await p.DiscoverAsync(options.BleScanDuration, cancellationToken).ConfigureAwait(false),
						Failure: (Exception?)null);
				}
				catch (Exception exception) when (exception is not OperationCanceledException)
				{
					// A failed provider contributes no endpoints, so the loop below only records
					// its exception.
					return (p.Kind, First: (IReadOnlyList<BridgeEndpoint>)[], (Exception?)exception);
				}
			})).ConfigureAwait(false);

		foreach(var (kind, found, exception) in results)
		{
			if (exception is not null)
			{
				_options.Logger.Debug(exception, "Looking for {Kind} Bridges failed", kind);
				failures[kind] = exception;
				continue;
			}

			endpoints.AddRange(found);
		}

		// Probing runs after every transport has answered, so it sees the serial ports from all
		// providers.
		if (options.ProbeSerialPorts)
		{
			endpoints = await ConfirmSerialPortsAsync(endpoints, options, cancellationToken).ConfigureAwait(false);
		}

		return new BridgeDiscoveryResult(endpoints, failures);
	}

	/// <summary>
	/// Sends a PING to every serial port that might be a Bridge, to tell which ones are.
	///
	/// Probes every candidate concurrently, each with a deliberately short timeout; the Bridge this
	/// service is already talking on isn't probed at all.
	/// </summary>
	private async Task<List<BridgeEndpoint>> ConfirmSerialPortsAsync(
		List<BridgeEndpoint>  endpoints,
		BridgeDiscoveryOptions options,
		CancellationToken     cancellationToken)
	{
		// Without usable serial support nothing can be probed, so the list is returned unconfirmed
		// even when unconfirmed ports were meant to be dropped.
		var provider = _providers.FirstOrDefault(static p => p.Kind == BridgeTransportKind.Serial && p.IsSupported);
		if (provider is null)
		{
			return endpoints;
		}

		// Read once, so every concurrent probe skips the same endpoint even if the connection
		// changes meanwhile.
		var alreadyConnected = CurrentEndpoint;

		var probed = await Task.WhenAll(endpoints.Select(async endpoint =>
		{
			if (endpoint.Equals(alreadyConnected) && State == BridgeConnectionState.Connected)
			{
				return endpoint with { IsConfirmedBridge = true };
			}

			if (!WorthProbing(endpoint, alreadyConnected))
			{
				return endpoint;
			}

			var answers = await AnswersPingAsync(provider, endpoint, _options.SerialProbeTimeout, cancellationToken)
				.ConfigureAwait(false);

			return answers ? endpoint with { IsConfirmedBridge = true } : endpoint;
		})).ConfigureAwait(false);

		// Only serial ports are filtered. BLE and other endpoints are always kept, confirmed or
		// not.
		return options.IncludeUnconfirmedSerialPorts
			? probed.ToList()
			: probed.Where(static e => e.Kind is not BridgeTransportKind.Serial || e.IsConfirmedBridge).ToList();
	}

	/// <summary>
	/// Only USB serial ports are probed, never the one already in use, and only when the vendor ID
	/// is unknown or 0x303A. Any other endpoint passes through unconfirmed.
	/// </summary>
	private static bool WorthProbing(BridgeEndpoint endpoint, BridgeEndpoint? alreadyConnected) =>
		endpoint.IsUsbSerial
		&& !endpoint.Equals(alreadyConnected)
		&& (endpoint.UsbVendorId is null or 0x303A);

	private async Task<bool> AnswersPingAsync(
		IBridgeTransportProvider provider,
		BridgeEndpoint       endpoint,
		TimeSpan              timeout,
		CancellationToken     cancellationToken)
	{
		try
		{
			var transport = await provider.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
			await using var session = new BridgeSession(transport, _options);

			// Clears whatever bytes were waiting on the port, so the PING reply isn't mixed with
			// them.
			await session.FlushAsync(cancellationToken).ConfigureAwait(false);
			var reply = await session.SendRequestAsync(WrapperType.Ping, ReadOnlyMemory<byte>.Empty, timeout, cancellationToken)
				.ConfigureAwait(false);

			// An answer counts only if it parses as a PING reply. Any reply that can't be read
			// means this is not a Bridge.
			return BridgeInfo.FromPingReply(reply) is not null;
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			_options.Logger.Debug(exception, "Nothing answered on {Port}", endpoint.Id);
			return false;
		}
	}

	/// <summary>
	/// Connects to a Bridge and does the handshake.
	///
	/// Any current connection is closed first. The ABYSS bus isn't scanned here; that's
	/// <see cref="PollBusAsync"/>.
	/// </summary>
	/// <exception cref="BridgeNotRespondingException">The port opened but nothing answered the handshake.</exception>
	/// <exception cref="BridgeVersionMismatchException">The Bridge speaks an incompatible protocol version.</exception>
	public async Task<BridgeInfo> ConnectAsync(
		BridgeEndpoint    endpoint,
		CancellationToken cancellationToken = default)
	{
		// Serialises connect, disconnect and firmware update. CloseAsync is called directly below
		// because the semaphore is not reentrant, and DisconnectAsync would wait on it forever.
		await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await CloseAsync().ConfigureAwait(false);

			SetState(BridgeConnectionState.Connecting, endpoint);

			BridgeSession session;
			try
			{
				var transport = await OpenTransportAsync(endpoint, cancellationToken).ConfigureAwait(false);
				session = new BridgeSession(transport, _options);
			}
			catch (Exception)
			{
				// The session was never stored, so CloseAsync would do nothing. The state has to
				// be put back here.
				SetState(BridgeConnectionState.Disconnected, null);
				throw;
			}

			// Handlers are attached before the handshake, so bus packets and junk that arrive
			// during it are already tracked and reported.
			session.AbyssPacketReceived += OnBusPacket;
			session.JunkReceived        += OnJunk;
			session.Closed              += OnSessionClosed;

			lock (_gate)
			{
				// Published before the handshake so that, if the handshake fails, CloseAsync finds
				// the session and disposes it.
				_session = session;
			}

			try
			{
				var info = await HandshakeAsync(session, endpoint, requireSupportedProtocol: true, cancellationToken).ConfigureAwait(false);

				lock (_gate)
				{
					_info = info;
				}
				SetState(BridgeConnectionState.Connected, endpoint);
				return info;
			}
			catch (Exception)
			{
				// Disposes the half-open session and returns the state to Disconnected before the
				// error propagates.
				await CloseAsync().ConfigureAwait(false);
				throw;
			}
		}
		finally
		{
			_connectionLock.Release();
		}
	}

	private async Task<IBridgeTransport> OpenTransportAsync(
		BridgeEndpoint   endpoint,
		CancellationToken cancellationToken)
	{
		var provider = _providers.FirstOrDefault(p => p.Kind == endpoint.Kind && p.IsSupported)
			?? throw new BridgeTransportException($"No {endpoint.Kind} support is available on this computer");

		using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// The linked source ends the connect on the caller's cancellation or on the per-transport
		// cap, whichever comes first.
		connectCts.CancelAfter(endpoint.Kind == BridgeTransportKind.Ble ? BleConnectTimeout : SerialConnectTimeout);

		return await provider.ConnectAsync(endpoint, connectCts.Token).ConfigureAwait(false);
	}

	// -- firmware update ------------------------------------------------------

	/// <summary>
	/// Updates the Bridge's firmware.
	///
	/// Closes any current connection, opens a session of its own to <paramref name="endpoint"/>,
	/// does the handshake without insisting on a supported protocol version, and then sends the
	/// image through <c>BridgeFirmwareUpdate.SendAsync</c>.
	/// </summary>
	/// <param name="image">The entire firmware image.</param>
	/// <param name="progress">How much of the image has been sent (0 to 1).</param>
	public async Task UpdateFirmwareAsync(
		BridgeEndpoint    endpoint,
		ReadOnlyMemory<byte>   image,
		IProgress<double>?      progress = null,
		CancellationToken      cancellationToken = default)
	{
		await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// The firmware session stays local and is never stored in _session. State stays
			// Disconnected, nothing is added to BusDevices, and no bus events are raised during
			// the update.
			await CloseAsync().ConfigureAwait(false);

			var transport = await OpenTransportAsync(endpoint, cancellationToken).ConfigureAwait(false);
			await using var session = new BridgeSession(transport, _options);

			// The version check is skipped so that a Bridge on an incompatible protocol can still
			// be updated.
			var info = await HandshakeAsync(session, endpoint, requireSupportedProtocol: false, cancellationToken).ConfigureAwait(false);

			_options.Logger.Information(
				"Updating Bridge {Id} from firmware {Version} with {Bytes} bytes",
				info.DeviceId, info.FirmwareVersion, image.Length);

			await BridgeFirmwareUpdate.SendAsync(session, image, _options.ReplyTimeout, progress, cancellationToken)
				.ConfigureAwait(false);
		}
		finally
		{
			_connectionLock.Release();
		}
	}

	/// <summary>
	/// Sends PING until the Bridge answers, up to <see cref="AbyssBridgeServiceOptions.HandshakeAttempts"/> times.
	///
	/// The first attempt over BLE gets its own short timeout; every other attempt uses
	/// <see cref="AbyssBridgeServiceOptions.HandshakeReplyTimeout"/>. Only a timeout is retried: a reply
	/// that can't be read, or (when <paramref name="requireSupportedProtocol"/> is set) a protocol version
	/// this release doesn't speak, fails the handshake at once.
	/// </summary>
	private async Task<BridgeInfo> HandshakeAsync(
		BridgeSession    session,
		BridgeEndpoint   endpoint,
		bool             requireSupportedProtocol,
		CancellationToken cancellationToken)
	{
		// Stale bytes are dropped before the first PING so they can't be read as its reply.
		await session.FlushAsync(cancellationToken).ConfigureAwait(false);

		for (var attempt = 1; attempt <= _options.HandshakeAttempts; attempt++)
		{
			// Example: with three attempts over BLE, the waits are 2 seconds, then
			// HandshakeReplyTimeout twice.
			var timeout = attempt == 1 && endpoint.Kind == BridgeTransportKind.Ble
				? FirstBleReplyTimeout
				: _options.HandshakeReplyTimeout;

			BridgeInfo? info;
			try
			{
				var reply = await session.SendRequestAsync(
					WrapperType.Ping, ReadOnlyMemory<byte>.Empty, timeout, cancellationToken).ConfigureAwait(false);

				info = BridgeInfo.FromPingReply(reply);
			}
			catch (BridgeTimeoutException)
			{
				_options.Logger.Debug("No PING reply from {Endpoint} (attempt {Attempt})", endpoint.DisplayName, attempt);
				continue;
			}

			// Something replied, but not in PING form. Retrying would not help, so the handshake
			// fails at once.
			if (info is null)
			{
				throw new BridgeNotRespondingException(endpoint);
			}

			if (requireSupportedProtocol && info.ProtocolVersion != ExpectedProtocolVersion)
			{
				throw new BridgeVersionMismatchException(info.ProtocolVersion, ExpectedProtocolVersion);
			}

			return info;
		}

		// Reached only when every attempt timed out, or at once if HandshakeAttempts is zero or
		// less.
		throw new BridgeNotRespondingException(endpoint);
	}

	public async Task DisconnectAsync()
	{
		await _connectionLock.WaitAsync().ConfigureAwait(false);
		try
		{
			await CloseAsync().ConfigureAwait(false);
		}
		finally
		{
			_connectionLock.Release();
		}
	}

	/// <summary>Tears the session down. Caller holds <see cref="_connectionLock"/>.</summary>
	private async Task CloseAsync()
	{
		BridgeSession? session;
		lock (_gate)
		{
			session = _session;
			_session = null;
			if (session is null)
			{
				return;
			}

			// Set in the same lock that clears _session, so a Closed event racing this teardown
			// returns early instead of reporting a lost connection.
			_closingOnPurpose = true;
		}

		// Keeps the current endpoint in the Disconnecting state. The endpoint is cleared only once
		// the session is gone.
		SetState(BridgeConnectionState.Disconnecting, CurrentEndpoint);

		// Handlers come off before disposal, so disposal raises no packets, junk or Closed into
		// this service.
		session.AbyssPacketReceived -= OnBusPacket;
		session.JunkReceived        -= OnJunk;
		session.Closed              -= OnSessionClosed;

		await session.DisposeAsync().ConfigureAwait(false);

		lock (_gate)
		{
			_info             = null;
			_closingOnPurpose = false;
			// Devices belong to one session. The next Bridge starts with an empty list.
			_devices.Clear();
		}

		SetState(BridgeConnectionState.Disconnected, null);
	}

	private BridgeSession RequireSession()
	{
		lock (_gate)
		{
			return _session ?? throw new BridgeNotConnectedException();
		}
	}

	// -- Bridge protocol ------------------------------------------------------

	/// <summary>PING. Also refreshes <see cref="BridgeInfo"/>.</summary>
	public async Task<BridgeInfo> PingAsync(CancellationToken cancellationToken = default)
	{
		var session = RequireSession();
		var reply = await session.SendRequestAsync(WrapperType.Ping, ReadOnlyMemory<byte>.Empty, _options.ReplyTimeout, cancellationToken)
			.ConfigureAwait(false);

		var info = BridgeInfo.FromPingReply(reply)
			?? throw new BridgeException("The Bridge sent a PING reply that couldn't be read");

		lock (_gate)
		{
			_info = info;
		}

		return info;
	}

	/// <summary>STATS — the Bridge's own counters.</summary>
	public async Task<BridgeStats> GetStatsAsync(CancellationToken cancellationToken = default)
	{
		var session = RequireSession();
		var reply = await session.SendRequestAsync(WrapperType.Stats, ReadOnlyMemory<byte>.Empty, _options.ReplyTimeout, cancellationToken)
			.ConfigureAwait(false);

		return BridgeStats.From(reply)
			?? throw new BridgeException("The Bridge sent a STATS reply that couldn't be read");
	}

	/// <summary>
	/// SELFTEST — has the Bridge test itself and returns the result.
	/// Uses its own <see cref="AbyssBridgeServiceOptions.SelfTestTimeout"/>
	/// rather than the ordinary reply timeout.
	/// </summary>
	public async Task<SelfTestResult> RunSelfTestAsync(CancellationToken cancellationToken = default)
	{
		var session = RequireSession();
		var reply = await session.SendRequestAsync(WrapperType.SelfTest, ReadOnlyMemory<byte>.Empty, _options.SelfTestTimeout, cancellationToken)
			.ConfigureAwait(false);

		return SelfTestResult.From(reply)
			?? throw new BridgeException("The Bridge sent a SELFTEST reply that couldn't be read");
	}

	/// <summary>
	/// ECHO — at most 255 bytes; a longer payload is refused.
	/// Returns the payload the Bridge echoed.
	/// </summary>
	public async Task<byte[]> EchoAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
	{
		if (payload.Length > MaxEchoPayload)
		{
			throw new ArgumentException($"Echo is limited to {MaxEchoPayload} bytes", nameof(payload));
		}

		var reply = await RequireSession().SendRequestAsync(WrapperType.Echo, payload, _options.ReplyTimeout, cancellationToken)
			.ConfigureAwait(false);

		// The reply's first byte isn't part of the echoed payload.
		return reply.Payload.Length > 1 ? reply.Payload[1..] : [];
	}

	/// <summary>SETNAME — at most 24 bytes of UTF-8.</summary>
	public async Task SetNameAsync(string name, CancellationToken cancellationToken = default)
	{
		// The name is trimmed before encoding, and the limit counts UTF-8 bytes, not characters.
		// For example, 12 two-byte characters fill it exactly.
		var payload = System.Text.Encoding.UTF8.GetBytes(name.Trim());
		if (payload.Length > 24)
		{
			throw new ArgumentException("A Bridge name is limited to 24 bytes", nameof(name));
		}

		var session = RequireSession();
		await session.SendRequestAsync(WrapperType.SetName, payload, _options.ReplyTimeout, cancellationToken).ConfigureAwait(false);
	}

	// -- ABYSS bus ------------------------------------------------------------

	/// <summary>
	/// Sends an ABYSS bus packet and waits for the Bridge to acknowledge forwarding it.
	///
	/// Compare <see cref="SendAbyssPacketQuietlyAsync"/>, which doesn't wait.
	/// </summary>
	public Task SendAbyssPacketAsync(AbyssPacketType type, ReadOnlyMemory<byte> data, ulong targetId = 0, CancellationToken cancellationToken = default) =>
		SendAbyssPacketAsync(AbyssPacket.Create(type, data.Span, SenderId, targetId), cancellationToken);

	public async Task SendAbyssPacketAsync(AbyssPacket packet, CancellationToken cancellationToken = default)
	{
		// The packet is copied to an array because a span can't be held across the await.
		await RequireSession().SendRequestAsync(WrapperType.Abyss, packet.AsSpan().ToArray(), _options.ReplyTimeout, cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Sends an ABYSS bus packet without waiting for the Bridge to acknowledge it.
	/// </summary>
	public async Task SendAbyssPacketQuietlyAsync(AbyssPacket packet, CancellationToken cancellationToken = default)
	{
		await RequireSession().SendQuietlyAsync(WrapperType.AbyssQuiet, packet.AsSpan().ToArray(), cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Sends a packet and waits for the target device's ACK of the packet's type, returning it.
	/// </summary>
	/// <param name="ackTimeout">How long to wait for the ACK. Defaults to <see cref="AbyssBridgeServiceOptions.DefaultAckTimeout"/>.</param>
	/// <exception cref="AbyssBadAckException">
	/// The device rejected the packet.
	/// </exception>
	/// <exception cref="BridgeTimeoutException">Nothing acknowledged within <paramref name="ackTimeout"/>.</exception>
	/// <exception cref="BridgeNotConnectedException">No Bridge is connected.</exception>
	public Task<AbyssPacket> SendAbyssPacketAndWaitForAckAsync(
		AbyssPacketType  type,
		ReadOnlyMemory<byte> data,
		ulong             targetId,
		TimeSpan?          ackTimeout        = null,
		CancellationToken cancellationToken = default) =>
		SendAbyssPacketAndWaitForAckAsync(type, data, targetId, quietly: false, ackTimeout, cancellationToken);

	public async Task<AbyssPacket> SendAbyssPacketAndWaitForAckAsync(
		AbyssPacketType  type,
		ReadOnlyMemory<byte> data,
		ulong             targetId,
		bool              quietly,
		TimeSpan?         ackTimeout        = null,
		CancellationToken cancellationToken = default)
	{
		var session = RequireSession();

		// An ACK only echoes type and sender, so two conversations at once couldn't tell
		// their ACKs apart; one bus conversation at a time.
		await _busConversationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Watch before sending, so a fast reply can't arrive before the waiter is registered.
			using var waiter = session.Watch(p => AbyssAckMatcher.IsAckFor(p, type, targetId), 1);

			var packet = AbyssPacket.Create(type, data.Span, SenderId, targetId);
			if (quietly)
			{
				await SendAbyssPacketQuietlyAsync(packet, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				await SendAbyssPacketAsync(packet, cancellationToken).ConfigureAwait(false);
			}

			AbyssPacket received;
			var timeout = ackTimeout ?? _options.DefaultAckTimeout;
			try
			{
				// WaitAsync reports running out of time as TimeoutException. It is rethrown as the
				// Bridge's own timeout type so callers catch one type.
				received = await waiter.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
			}
			catch (TimeoutException)
			{
				throw new BridgeTimeoutException($"an ACK for {type}", timeout);
			}

			// A rejection still matches the waiter. It is told apart here, after it arrives.
			if (AbyssAckMatcher.IsRejection(received))
			{
				throw new AbyssBadAckException(type, received.SenderId);
			}

			return received;
		}
		finally
		{
			_busConversationLock.Release();
		}
	}

	/// <summary>
	/// Sends a run of <paramref name="payloads"/> as <paramref name="type"/> packets without waiting
	/// on each, then counts how many of them the target acknowledged.
	///
	/// Waits until every packet is acknowledged, one is rejected, or <paramref name="ackTimeout"/> runs
	/// out, and reports who rejected, if anyone did.
	/// </summary>
	/// <param name="ackTimeout">How long to wait once the whole run has been sent. The packets themselves go out immediately.</param>
	public async Task<AbyssAckRun> SendAbyssPacketsAndCountAcksAsync(
		AbyssPacketType  type,
		IReadOnlyList<ReadOnlyMemory<byte>> payloads,
		ulong             targetId,
		TimeSpan          ackTimeout,
		CancellationToken cancellationToken = default)
	{
		// An empty run returns at once, before any session check, so it succeeds even with no
		// Bridge connected.
		if (payloads.Count == 0)
		{
			return new AbyssAckRun(0, null);
		}

		var session = RequireSession();

		await _busConversationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Completes once payloads.Count ACKs have been seen. Seen still counts partial
			// progress if time runs out.
			using var acked = session.Watch(
				p => p.Type == AbyssPacketType.Ack && AbyssAckMatcher.IsAckFor(p, type, targetId),
				payloads.Count);

			// Both watchers exist before the first packet goes out, so early ACKs or a rejection
			// are not lost.
			using var rejected = session.Watch(
				p => p.Type == AbyssPacketType.BadAck && AbyssAckMatcher.IsAckFor(p, type, targetId),
				1);

			foreach (var item in payloads)
			{
				cancellationToken.ThrowIfCancellationRequested();

				var packet = AbyssPacket.Create(type, item.Span, SenderId, targetId);
				await SendAbyssPacketQuietlyAsync(packet, cancellationToken).ConfigureAwait(false);
			}

			// Running out of time isn't an error here: the count says how far the run got.
			try
			{
				// WhenAny hands back whichever task finished. Awaiting that task too lets its
				// exception surface instead of being swallowed.
				await (await Task.WhenAny(acked.Task, rejected.Task).WaitAsync(ackTimeout, cancellationToken).ConfigureAwait(false))
					.ConfigureAwait(false);
			}
			catch (TimeoutException)
			{
			}

			// The rejecting sender is reported only if a rejection actually arrived. Otherwise it
			// is null, even when some ACKs are missing.
			return new AbyssAckRun(acked.Seen, rejected.Task.IsCompletedSuccessfully ? rejected.Task.Result.SenderId : null);
		}
		finally
		{
			_busConversationLock.Release();
		}
	}

	/// <summary>
	/// Sends a run of <paramref name="packets" /> in compact form, then <paramref name="question" />, and waits
	/// for the target device's <paramref name="answer"/>.
	///
	/// An ACK for the question instead of the answer counts as a rejection.
	/// All packets go out without waiting for the Bridge to acknowledge them.
	/// </summary>
	public async Task<AbyssPacket> SendAbyssPacketsThenAskAsync(
		IReadOnlyList<(AbyssPacketType Type, ReadOnlyMemory<byte> Data)> packets,
		AbyssPacketType  question,
		AbyssPacketType  answer,
		ulong             targetId,
		TimeSpan          answerTimeout,
		CancellationToken cancellationToken = default)
	{
		var session = RequireSession();

		await _busConversationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Watch before any packet goes out, so a fast answer can't be missed.
			using var answered = session.Watch(
				p => p.Type == answer && p.SenderId == targetId || AbyssAckMatcher.IsAckFor(p, question, targetId),
				1);

			foreach (var (type, data) in packets)
			{
				cancellationToken.ThrowIfCancellationRequested();

				await SendAbyssPacketQuietlyAsync(
					AbyssPacket.CreateCompact(type, data.Span, SenderId, targetId),
					cancellationToken).ConfigureAwait(false);
			}

			// The question is sent last in full form, after the compact packets, so the target has
			// the whole run before it is asked.
			await SendAbyssPacketQuietlyAsync(
				AbyssPacket.Create(question, [], SenderId, targetId),
				cancellationToken).ConfigureAwait(false);

			AbyssPacket received;
			try
			{
				received = await answered.Task.WaitAsync(answerTimeout, cancellationToken).ConfigureAwait(false);
			}
			catch (TimeoutException)
			{
				throw new BridgeTimeoutException($"an answer to {question}", answerTimeout);
			}

			// The watcher matched, but not on the answer type, so it caught an ACK for the
			// question. That ACK is reported as a rejection.
			if (received.Type != answer)
			{
				throw new AbyssBadAckException(question, received.SenderId);
			}

			return received;
		}
		finally
		{
			_busConversationLock.Release();
		}
	}

	/// <summary>
	/// Waits for the next forwarded ABYSS packet the supplied predicate matches.
	///
	/// Only packets arriving after the call are considered.
	/// </summary>
	public async Task<AbyssPacket> WaitForAbyssPacketAsync(
		Func<AbyssPacket, bool>  predicate,
		TimeSpan                  timeout,
		CancellationToken        cancellationToken = default)
	{
		// Registered before waiting starts, which is why only packets arriving after the call can
		// match.
		using var waiter = RequireSession().Watch(predicate, 1);

		try
		{
			return await waiter.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
		}
		catch (TimeoutException)
		{
			throw new BridgeTimeoutException("a bus packet", timeout);
		}
	}

	/// <summary>
	/// Broadcasts a <see cref="AbyssPacketType.Poll"/> and collects the answers for
	/// <paramref name="listenDuration"/>.
	/// </summary>
	/// <returns>
	/// The devices heard since the scan whose last packet was a <see cref="AbyssPacketType.Boot"/>
	/// or <see cref="AbyssPacketType.PollResponse"/>.
	/// </returns>
	public async Task<IReadOnlyList<BusDevice>> PollBusAsync(
		TimeSpan           listenDuration,
		CancellationToken cancellationToken = default)
	{
		// Taken before the scan is sent, so devices that answer while it is still going out are
		// included.
		var started = DateTimeOffset.UtcNow;

		await SendAbyssPacketAsync(AbyssPacketType.Poll, ReadOnlyMemory<byte>.Empty, 0, cancellationToken).ConfigureAwait(false);
		// Listens for the whole duration. Cancelling during the wait throws rather than returning
		// partial results.
		await Task.Delay(listenDuration, cancellationToken).ConfigureAwait(false);

		lock (_gate)
		{
			return
			[
				.._devices.Values
					.Where(d => d.LastSeen >= started && d.LastPacketType is AbyssPacketType.Boot or AbyssPacketType.PollResponse)
					.OrderBy(static d => d.Id),
			];
		}
	}

	/// <summary>Forgets what <see cref="BusDevices"/> has heard so far.</summary>
	public void ClearBusDevices()
	{
		lock (_gate)
		{
			_devices.Clear();
		}
	}

	// -- events from the session ----------------------------------------------

	private void OnBusPacket(AbyssPacket packet)
	{
		// Tracking happens before the event is raised, so handlers already see the sender in
		// BusDevices.
		TrackDevice(packet);
		AbyssPacketReceived?.Invoke(this, new AbyssPacketReceivedEventArgs(packet));
	}

	private void TrackDevice(AbyssPacket packet)
	{
		// Before a handshake SenderId is 0, so only sender-less packets are filtered out then.
		if (packet.SenderId == 0 || packet.SenderId == SenderId)
		{
			// Packets without a sender or from the Bridge itself don't count as bus devices.
			return;
		}

		// Only Boot and PollResponse carry model data. Other packets keep the model already known.
		var model = packet.Type is AbyssPacketType.Boot or AbyssPacketType.PollResponse
			? ModelInfo.Parse(packet.Data.Span)
			: null;

		BusDevice device;
		bool isNew;

		lock (_gate)
		{
			var now      = DateTimeOffset.UtcNow;
			var previous = _devices.GetValueOrDefault(packet.SenderId);

			// FirstSeen is set only for a new device. An existing one keeps its original value
			// through the with-copy.
			device = (previous ?? new BusDevice(packet.SenderId) { FirstSeen = now }) with
			{
				Model          = model ?? previous?.Model,
				LastSeen       = now,
				LastPacketType = packet.Type,
				PacketCount    = (previous?.PacketCount ?? 0) + 1,
			};

			_devices[packet.SenderId] = device;
			// BusDeviceSeen fires for a new device and again whenever its model changes. It is
			// raised after the lock is released.
			isNew = previous is null || previous.Model != device.Model;
		}

		if (isNew)
		{
			BusDeviceSeen?.Invoke(this, new BusDeviceEventArgs(device));
		}
	}

	private void OnJunk(BridgeJunkSource source, byte[] bytes)
	{
		JunkReceived?.Invoke(this, new BridgeJunkEventArgs(source, bytes));
	}

	private void OnSessionClosed(string reason)
	{
		BridgeSession? session;
		BridgeEndpoint? endpoint;

		lock (_gate)
		{
			// _closingOnPurpose is read under the same lock that sets it, so an intentional close
			// is never reported as a lost connection.
			if (_closingOnPurpose)
			{
				// CloseAsync is in control of the state machine here.
				return;
			}

			session  = _session;
			// The endpoint is read before SetState clears it, so ConnectionLost can still name
			// what was lost.
			endpoint = _endpoint;
			_session = null;
			_info    = null;
		}

		_options.Logger.Warning("Lost the Abyss Bridge: {Reason}", reason);

		if (session is not null)
		{
			session.AbyssPacketReceived -= OnBusPacket;
			session.JunkReceived        -= OnJunk;
			session.Closed              -= OnSessionClosed;

			// No async context here — dispose the session on a thread of its own.
			_ = Task.Run(async () =>
			{
				try
				{
					await session.DisposeAsync().ConfigureAwait(false);
				}
				catch (Exception exception)
				{
					_options.Logger.Debug(exception, "Couldn't clean up after losing the Bridge");
				}
			}, CancellationToken.None);
		}

		SetState(BridgeConnectionState.Disconnected, null);

		// ConnectionLost fires only when an endpoint was known. It fires after the state has
		// already become Disconnected.
		if (endpoint is not null)
		{
			ConnectionLost?.Invoke(this, new BridgeConnectionLostEventArgs(endpoint, reason));
		}
	}

	private void SetState(BridgeConnectionState state, BridgeEndpoint? endpoint)
	{
		lock (_gate)
		{
			// Repeating the same state and endpoint raises no StateChanged.
			if (_state == state && Equals(_endpoint, endpoint))
			{
				return;
			}

			_state    = state;
			_endpoint = endpoint;
		}

		// Handlers run outside _gate, so they can read State or call back into the service.
		StateChanged?.Invoke(this, new BridgeConnectionStateChangedEventArgs(state, endpoint));
	}

	// -- IDisposable ----------------------------------------------------------

	public async ValueTask DisposeAsync()
	{
		// Closes any connection through the same lock before the semaphores are disposed.
		await DisconnectAsync().ConfigureAwait(false);

		_connectionLock.Dispose();
		_busConversationLock.Dispose();
	}

	/// <summary>
	/// Blocks the calling thread until the asynchronous teardown finishes.
	/// </summary>
	public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
