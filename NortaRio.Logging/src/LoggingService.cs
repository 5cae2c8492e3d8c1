/*
 * Sets up one process-wide Serilog file logger and a crash-marker file under a per-user local
 * application data folder. GetLogger resolves the paths on first use and caches the logger, so it
 * must run before the crash methods, which rely on CrashFile. A crash is stored as a JSON report,
 * and the file's presence signals recovery.
 */
using NortaRio.Contracts.Logging;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace NortaRio.Logging;

public static class LoggingService
{
    /// <summary>
    /// Empty until GetLogger fills it; if set beforehand, it is kept and CrashFile is not derived
    /// from it.
    /// </summary>
    public static string LogFileDirectory = "";
    public static string LogFilePath = "";
    public static string CrashFile = "";
    static Logger? _logger { get; set; } = null;

    public static Logger GetLogger()
    {
        if (string.IsNullOrWhiteSpace(LogFileDirectory))
        {
            LogFileDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FentaVel",
                "NortaRio"
            );

            if (!Directory.Exists(LogFileDirectory))
                Directory.CreateDirectory(LogFileDirectory);
            CrashFile = Path.Combine(LogFileDirectory, "crash.txt");
        }

        if (string.IsNullOrWhiteSpace(LogFilePath))
        {
            LogFilePath = Path.Combine(LogFileDirectory, "logs.txt");
            // A log over Megabytes(50), which is 52,428,800 bytes, is deleted before the sink
            // opens it.
            if (File.Exists(LogFilePath) && new FileInfo(LogFilePath).Length > FileSize.Megabytes(50))
            {
                File.Delete(LogFilePath);
            }
        }

        if (_logger is not null) return _logger;

        // Shared mode lets other readers, such as GetLogFileData, open the file while the sink
        // holds it.
        _logger = new LoggerConfiguration()
            .WriteTo.File(
                LogFilePath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Infinite,
                rollOnFileSizeLimit: false,
                fileSizeLimitBytes: FileSize.Gigabytes(1),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                retainedFileCountLimit: 31,
                shared: true,
                flushToDiskInterval: TimeSpan.Zero
            )
            .CreateLogger();

        return _logger;
    }

    public static void MarkAsCrashed(CrashReport report)
    {
        ClearCrash();
        File.WriteAllText(CrashFile, JsonConvert.SerializeObject(report));
    }

    /// <summary>
    /// Only the file's existence counts; its contents are not read here.
    /// </summary>
    public static bool IsRecoveringFromCrash() => File.Exists(CrashFile);

    public static void ClearCrash()
    {
        if (File.Exists(CrashFile)) File.Delete(CrashFile);
    }

    public static byte[] GetLogFileData()
    {
        try
        {
            // FileShare.ReadWrite is needed because the logger keeps the file open for writing.
            using var fs = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            GetLogger().Error(ex, "Failed getting log file data");
            // Any failure, such as a missing file, is logged and yields an empty array.
            return [];
        }
    }
}

public static class FileSize
{
    public static long Bytes(long bytes) => bytes;
    public static long Kilobytes(long kb) => kb * 1024;
    public static long Megabytes(long mb) => mb * 1024 * 1024;
    /// <summary>
    /// The parameter is long, so Gigabytes(1) gives 1,073,741,824 without int overflow.
    /// </summary>
    public static long Gigabytes(long gb) => gb * 1024 * 1024 * 1024;
}
