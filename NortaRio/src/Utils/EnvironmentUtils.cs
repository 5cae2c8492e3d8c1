/*
 * Reports on the machine the app runs on. An internet check caches its result in HasInternet, and
 * a plain-text diagnostics report covers OS, memory, disk, runtime and process details.
 * FormatBytes turns the byte counts in that report into readable sizes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using NortaRio.Resources;

namespace NortaRio.Utils;

public static class EnvironmentUtils
{
    public static async Task<bool> CheckForInternet()
    {
        // Skips the HTTP request entirely when no network interface is up.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            HasInternet = false;
            return false;
        }
        try
        {
            // The 5-second timeout bounds how long a caller waits; a new client is created and
            // disposed on each call.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var response = await client.GetAsync(WhiteLabel.PingURL);
            HasInternet = response.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure, such as a timeout or a name lookup error, counts as no internet.
            HasInternet = false;
        }

        return HasInternet;
    }

    /// <summary>
    /// Starts as true, so code that reads it before the first check assumes a connection.
    /// </summary>
    public static bool HasInternet { get; private set; } = true;

    public static string GetMachineData()
    {
        var sb = new StringBuilder();

        sb.AppendLine("=== Operating System ===");
        sb.AppendLine($"OS: {RuntimeInformation.OSDescription}");
        sb.AppendLine($"OS Architecture: {RuntimeInformation.OSArchitecture}");
        sb.AppendLine($"Platform: {Environment.OSVersion.Platform}");
        sb.AppendLine($"Version: {Environment.OSVersion.Version}");
        sb.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
        sb.AppendLine($"64-bit Process: {Environment.Is64BitProcess}");
        sb.AppendLine();

        sb.AppendLine("=== Machine Info ===");
        sb.AppendLine($"Machine Name: {Environment.MachineName}");
        sb.AppendLine($"User Name: {Environment.UserName}");
        sb.AppendLine($"Processor Count: {Environment.ProcessorCount}");
        sb.AppendLine();

        sb.AppendLine("=== Memory ===");
        // The process object read here is reused in the Process Info section below.
        var process = Process.GetCurrentProcess();
        sb.AppendLine($"Process Memory Usage: {FormatBytes(process.WorkingSet64)}");
        sb.AppendLine($"Process Private Memory: {FormatBytes(process.PrivateMemorySize64)}");
        sb.AppendLine($"Process Virtual Memory: {FormatBytes(process.VirtualMemorySize64)}");

        // Wrapped in try so that a failure to read GC memory info still leaves a line in the
        // report.
        try
        {
            var metadata = GC.GetGCMemoryInfo();
            sb.AppendLine($"Total Physical Memory: {FormatBytes(metadata.TotalAvailableMemoryBytes)}");
        }
        catch
        {
            sb.AppendLine("Total Physical Memory: Unable to determine");
        }

        sb.AppendLine();

        sb.AppendLine("=== Disk Space ===");
        // One try covers the whole drive loop, so an error partway through leaves the drives
        // already listed, followed by the error line.
        try
        {
            // Drives that are not ready, such as empty removable ones, are skipped because reading
            // their sizes would throw.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                sb.AppendLine($"Drive {drive.Name}");
                sb.AppendLine($"  Type: {drive.DriveType}");
                sb.AppendLine($"  Total Size: {FormatBytes(drive.TotalSize)}");
                sb.AppendLine($"  Free Space: {FormatBytes(drive.AvailableFreeSpace)}");
                sb.AppendLine($"  Used: {FormatBytes(drive.TotalSize - drive.AvailableFreeSpace)}");
                // For example, 500 GB total with 125 GB free gives 75.00%.
                var percentUsed = (double)(drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize * 100;
                sb.AppendLine($"  Used %: {percentUsed:0.00}%");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"Error reading disk info: {ex.Message}");
        }

        sb.AppendLine();

        sb.AppendLine("=== Runtime Info ===");
        sb.AppendLine($".NET Version: {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"Runtime Identifier: {RuntimeInformation.RuntimeIdentifier}");
        sb.AppendLine($"App Domain: {AppDomain.CurrentDomain.FriendlyName}");
        sb.AppendLine($"Current Directory: {Environment.CurrentDirectory}");
        sb.AppendLine($"System Directory: {Environment.SystemDirectory}");
        sb.AppendLine();

        sb.AppendLine("=== Process Info ===");
        sb.AppendLine($"Process ID: {process.Id}");
        sb.AppendLine($"Process Name: {process.ProcessName}");
        sb.AppendLine($"Start Time: {process.StartTime}");
        sb.AppendLine($"Running Time: {DateTime.Now - process.StartTime}");
        sb.AppendLine($"Thread Count: {process.Threads.Count}");

        sb.AppendLine();
        sb.AppendLine("=== Application Info ===");
        var executingAssembly = Assembly.GetExecutingAssembly();
        sb.AppendLine($"Program Location: {executingAssembly.Location}");

        return sb.ToString();
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB. For example, 1536 gives "1.5
    /// KB" and 1048576 gives "1 MB", since 0.## drops trailing zeros. Values of 1024 TB or more
    /// stay in TB, and negative values stay in B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var order = 0;
        while (size >= 1024 && order < suffixes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:0.##} {suffixes[order]}";
    }
}
