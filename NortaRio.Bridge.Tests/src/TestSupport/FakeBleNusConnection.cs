using NortaRio.Bridge.Transports.Ble;

namespace NortaRio.Bridge.Tests.TestSupport;

/// <summary>
/// A radio that, like BLE, tells the transport how big one write may be and how many writes may be in
/// flight at once. It records every write and how many of them overlapped, so a test can check that writes never overlap.
/// </summary>
public sealed class FakeBleNusConnection : IBleNusConnection
{
	private readonly List<byte[]> _writes = new();
	/// <summary>
	/// Writes currently inside WriteAsync; guarded by the _writes lock along with MostAtOnce.
	/// </summary>
	private int _going;

	public FakeBleNusConnection(int maxWriteLength = 20)
	{
		MaxWriteLength = maxWriteLength;
		// One is the default so tests that do not set it check for strictly serial writes.
		MostWritesInFlight = 1;
	}

	/// <summary>Most writes the fake radio will accept at once. One is a real link; more models a radio the
	/// host is allowed to keep writes in flight on.</summary>
	public int MostWritesInFlight { get; set; }

	/// <summary>Largest chunk one write may carry.</summary>
	public int MaxWriteLength { get; set; }

	/// <summary>If set, every write fails with this.</summary>
	public Exception? WriteError { get; set; }

	/// <summary>How long a write takes.</summary>
	public TimeSpan WriteDelay { get; set; }

	public IReadOnlyList<byte[]> Writes
	{
		get
		{
			lock (_writes)
			{
				// A copy is returned so a test can enumerate while writes are still being added.
				return _writes.ToList();
			}
		}
	}

	public int Disposals { get; private set; }

	public int MostAtOnce { get; private set; }

	public async Task WriteAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken)
	{
		if (WriteError != null)
		{
			// Thrown before recording, so a failed write never appears in Writes.
			throw WriteError;
		}

		lock (_writes)
		{
			_writes.Add(chunk.ToArray());
			_going++;
			MostAtOnce = Math.Max(MostAtOnce, _going);
		}

		try
		{
			if (WriteDelay > TimeSpan.Zero)
			{
				await Task.Delay(WriteDelay, cancellationToken);
			}
		}
		finally
		{
			// Decremented in finally so a cancelled delay still frees its slot and MostAtOnce
			// stays accurate.
			lock (_writes)
			{
				_going--;
			}
		}
	}

	/// <summary>Hands a notification to whoever is listening, as the radio would.</summary>
	public void Notify(byte[] bytes) => Notified?.Invoke(bytes);

	/// <summary>Drops the link, as the radio turning off would.</summary>
	public void Drop(string reason = "The radio went away") => Disconnected?.Invoke(reason);

	public ValueTask DisposeAsync()
	{
		Disposals++;
		return ValueTask.CompletedTask;
	}

	public event Action<byte[]>? Notified;

	public event Action<string>? Disconnected;
}
