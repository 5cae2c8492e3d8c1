using NortaRio.Bridge;
using System;
using System.Threading.Tasks;

namespace NortaRio.Services;

/// <summary>Runs file writes on a queue of one, so overlapping saves never write the same path at once.</summary>
public static class SaveQueue
{
	/// <summary>
	/// Count 1 with max 1: one write at a time, others wait in turn.
	/// </summary>
	private static readonly System.Threading.SemaphoreSlim _oneAtATime = new(1, 1);

	/// <summary>Runs <i>write</i> on the thread pool once nothing else is.</summary>
	public static async Task RunAsync(Action write)
	{
		await _oneAtATime.WaitAsync();
		try
		{
			// The write runs off the caller's thread; its exception reaches the awaiting caller
			// after the semaphore is released.
			await Task.Run(write);
		}
		finally
		{
			_oneAtATime.Release();
		}
	}

	/// <summary>Returns once every queued write has finished.</summary>
	public static Task WaitUntilIdleAsync() => RunAsync(() => { });
}
