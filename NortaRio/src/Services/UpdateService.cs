using NortaRio.Resources;
using NortaRio.Utils;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace NortaRio.Services;

public static class UpdateService
{
	public static bool HasUpdate { get; private set; } = false;
	public static string? ReleaseNotes { get; private set; } = null;
	public static string AvailableVersion = "0.2.0";

	public static UpdateManager? Manager { get; private set; } = null;
	private static UpdateInfo? PendingUpdate { get; set; } = null;
	/// <summary>The channel <see cref="Manager"/> was built for; the manager is rebuilt when the
	/// answer to <see cref="GetUpdateChannel"/> changes.</summary>
	private static string? ManagerChannel { get; set; } = null;
	/// <summary>What <see cref="Manager"/> was built allowing. Only on when somebody opts out of
	/// beta while running a beta install.</summary>
	private static bool ManagerAllowsDowngrade { get; set; } = false;

	public static async Task<bool> CheckForUpdates()
	{
		// A cached offline state is rechecked once before giving up.
		if (!EnvironmentUtils.HasInternet)
		{
			await EnvironmentUtils.CheckForInternet();
			if (!EnvironmentUtils.HasInternet)
			{
				return false;
			}
		}
		try
		{
			PopulateManager();
			var update = await Manager!.CheckForUpdatesAsync();
			// Reset before the null check so an earlier find does not stay flagged when nothing is
			// newer; PendingUpdate keeps its old value though.
			HasUpdate = false;
			if (update == null)
			{
				return false;
			}
			HasUpdate = true;
			PendingUpdate = update;
			ReleaseNotes = update.TargetFullRelease.NotesMarkdown;
			AvailableVersion = update.TargetFullRelease.Version.ToString();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public static async Task<bool> RunUpdate(bool publish = true)
	{
		if (!EnvironmentUtils.HasInternet)
		{
			return false;
		}
		try
		{
			if (!HasUpdate || PendingUpdate == null)
			{
				return false;
			}
			PopulateManager();
			await Manager!.DownloadUpdatesAsync(PendingUpdate);
			// Applying waits for this process to exit; the Exit topic is then published so the app
			// closes.
			Manager.WaitExitThenApplyUpdates(PendingUpdate);
			if (publish)
			{
				PubSubService.Publish("Exit");
			}
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Which Velopack release channel to compare against: "win" for a normal client and
	/// "win-beta" for a beta tester.
	/// </summary>
	public static string GetUpdateChannel() => IsSubscribedToBeta ? "win-beta" : "win";

	private static bool IsSubscribedToBeta => ProgramSettingsUtils.Settings?.GetBetaFeatures ?? false;

	/// <summary>
	/// The channel the running build was installed from, if known.
	/// </summary>
	public static string? GetInstalledChannel() =>
		VelopackLocator.IsCurrentSet ? VelopackLocator.Current.Channel : null;

	/// <summary>
	/// Whether opting out of beta would <i>downgrade</i> this install.
	/// </summary>
	private static bool IsLeavingBeta()
	{
		var installed = GetInstalledChannel();
		// Only when beta is off but the install came from a channel ending in "-beta", e.g.
		// "win-beta".
		return !IsSubscribedToBeta
			&& installed != null
			&& installed.EndsWith("-beta");
	}

	private static void PopulateManager()
	{
		var channel = GetUpdateChannel();
		var allowDowngrade = IsLeavingBeta();
		// Rebuilt whenever channel or downgrade permission changes, so a settings toggle takes
		// effect on the next check.
		if (Manager == null || ManagerChannel != channel || ManagerAllowsDowngrade != allowDowngrade)
		{
			Manager = new UpdateManager(
				new SimpleWebSource(
					WhiteLabel.DistributionURL
				),
				new UpdateOptions
				{
					ExplicitChannel = channel,
					AllowVersionDowngrade = allowDowngrade,
				}
			);
			ManagerChannel = channel;
			ManagerAllowsDowngrade = allowDowngrade;
		}
	}
}
