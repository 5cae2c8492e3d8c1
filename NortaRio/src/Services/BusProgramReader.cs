using System.Diagnostics;
using NortaRio.Bridge;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Logging;
using NortaRio.Utils;
using Serilog;

namespace NortaRio.Services;

/// <summary>
/// Reads the parts of a controller's software over the bus and saves them out as the project's files.
/// </summary>
public static class BusProgramReader
{
	/// <summary>
	/// Reads a controller's parts and saves them into a folder under the temp folder.
	/// </summary>
	/// <param name="deviceId">The bus id of the controller whose software is being read.</param>
	/// <param name="includeSounds">Whether the sounds are read as well.</param>
	/// <param name="progress">Told how far the read has got.</param>
	/// <param name="cancellationToken">Stops the read. Everything read so far is thrown away.</param>
	/// <returns>The folder the files were saved into.</returns>
	public static async Task<string> ReceiveAsync(ulong deviceId, bool includeSounds, IProgress<BusReadProgress>? progress = null, CancellationToken cancellationToken = default)
	{
		// A fresh GUID folder per read means concurrent or repeated reads never share or overwrite
		// a folder.
		string destination = Path.Combine(ProgramSettingsUtils.TempFolder, $"read-{Guid.NewGuid():N}");
		Directory.CreateDirectory(destination);

		AbyssProgramReader reader = new(BridgeServiceHost.Instance, deviceId);
		// Adapts the reader's progress type to the window's own. Progress<T> posts each report to
		// the context captured here, normally the UI thread.
		IProgress<AbyssReadProgress>? report = progress is null ? null : new Progress<AbyssReadProgress>(read =>
			progress.Report(new BusReadProgress(read.What, read.Fraction)));

		Serilog.Core.Logger logger = LoggingService.GetLogger();

		try
		{
			long startedAt = Stopwatch.GetTimestamp();

			IReadOnlyList<AbyssProgramFile> files = await reader.ReadEverythingAsync(includeSounds, report, cancellationToken);

			TimeSpan elapsed = Stopwatch.GetElapsedTime(startedAt);
			// Used only for the log line. A file with null contents counts as 0 bytes.
			int totalBytes = files.Sum(f => f.Contents?.Length ?? 0);

			BridgeLinkCounters counters = BridgeServiceHost.Instance.Counters;

			logger.Information(
				"Read {Files} files, {Bytes} bytes from {Device} in {Seconds:0.0}s, {Rate:0} bytes/sec (sounds {Sounds}). Bus CRC errors {BusCrc}, link CRC errors {LinkCrc}, junk {Junk}",
				files.Count, totalBytes, deviceId, elapsed.TotalSeconds, totalBytes / Math.Max(0.001, elapsed.TotalSeconds),
				includeSounds ? "included" : "left out", counters.BusCrcErrors, counters.CrcErrors, counters.JunkFrames);

			foreach (AbyssProgramFile file in files)
				logger.Information("Read {Path}, {Bytes} bytes", file.Path, file.Contents?.Length ?? 0);

			// Appending a separator to root makes the prefix check exact, so a sibling such as
			// "read-x2" can't pass as "read-x".
			string root = Path.GetFullPath(destination);

			if (!Path.EndsInDirectorySeparator(root))
				root += Path.DirectorySeparatorChar;

			foreach (AbyssProgramFile file in files)
			{
				string path = Path.GetFullPath(Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar)));

				// Paths from the device containing ".." or rooted parts resolve outside the folder
				// and are skipped rather than written.
				if (!path.StartsWith(root, StringComparison.Ordinal))
				{
					logger.Warning("Left out {Path} from {Device}, as it lies outside the read's folder", file.Path, deviceId);
					continue;
				}

				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				await File.WriteAllBytesAsync(path, file.Contents!, cancellationToken);
			}

			return destination;
		}
		catch (Exception)
		{
			// Any failure, cancellation included, removes the partial folder so that the caller
			// only ever gets back a complete read.
			Delete(destination);
			throw;
		}
		finally
		{
			// Frees the device whatever happened, a cancellation included.
			try
			{
				// CancellationToken.None is used so that ending the read still goes out after the
				// caller's token has fired.
				await reader.EndAsync(CancellationToken.None);
			}
			catch (Exception ex)
			{
				// A failure here is only logged, so it cannot hide the exception or the result of
				// the read itself.
				logger.Debug(ex, "Couldn't tell {Id} the read had finished", deviceId);
			}
		}
	}

	/// <summary>
	/// Throws away a folder a read was put into, when the read didn't happen or didn't finish.
	/// </summary>
	/// <param name="folder">The folder the read was put into.</param>
	public static void Delete(string folder)
	{
		// Failures to delete are swallowed because this runs on cleanup paths, where throwing
		// would mask the original error.
		try
		{
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}
		catch (Exception ex)
		{
			LoggingService.GetLogger().Debug(ex, "Couldn't clear up {Folder}", folder);
		}
	}
}
