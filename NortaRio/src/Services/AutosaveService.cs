using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NortaRio.Logging;
using NortaRio.Resources;
using NortaRio.SaveFiles.V1;
using NortaRio.SaveFiles;
using NortaRio.Utils;
using NortaRio.ViewModels;
using Avalonia.Threading;
using Newtonsoft.Json;

namespace NortaRio.Services;

public class RecoveryInfo
{
    public string ProgramName
    {
        get;
        set;
    }= "";

    public string? OriginalPath
    {
        get;
        set;
    }

    public DateTime SavedAt
    {
        get;
        set;
    }

    /// <summary>
    /// Not stored in the info file. ReadInfo fills it in from the file name.
    /// </summary>
    [JsonIgnore]
    public string SessionId
    {
        get;
        set;
    }= "";
}

public static class AutosaveService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// One id per process, 32 hex digits without dashes, used as the file name of every recovery
    /// file this run writes.
    /// </summary>
    private static readonly string _sessionId = Guid.NewGuid().ToString("N");
    private static DispatcherTimer? _timer;
    private static Func<MainProgramViewModel?>? _getOpenProgram;
    private static bool _isSaving;
    private static int _changeCountLastSaved = -1;
    private static FileStream? _lock;

    private static int _discardCount;

    private static string RecoveryFolder => Path.Combine(ProgramSettingsUtils.SettingsFolder, "Recovery");

    public static void Start(Func<MainProgramViewModel?> getOpenProgram)
    {
        _getOpenProgram = getOpenProgram;
        // A second Start only swaps the callback and never adds another timer or handler.
        if (_timer is not null)
        {
            return;
        }

        _timer = new DispatcherTimer
        {
            Interval = Interval
        };
        _timer.Tick += async (_, _) =>
        {
            await SaveRecoveryCopyAsync();
        };
        _timer.Start();

        WindowUtils.UnsavedChangesChanged += () =>
        {
            if (!WindowUtils.UnsavedChanges)
            {
                // Posted so the discard runs on the UI thread, in order with the timer's saves.
                Dispatcher.UIThread.Post(Discard);
            }
        };
    }

    /// <summary>
    /// Stops autosaving and deletes this session's recovery copy.
    /// </summary>
    public static async Task StopAsync()
    {
        _timer?.Stop();

        //Saves already queued are skipped, so nothing is written back after the files are deleted.
        _discardCount++;

        await SaveQueue.RunAsync(() =>
        {
            DeleteFiles(_sessionId);
            ReleaseLock();
        });
    }

    private static async Task SaveRecoveryCopyAsync()
    {
        var program = _getOpenProgram?.Invoke();

        // The timer handler is async, so a slow save could overlap the next tick. This flag drops
        // that tick.
        if (program == null || _isSaving || !WindowUtils.UnsavedChanges)
        {
            return;
        }

        //Nothing to do if nothing changed since the last recovery copy
        var changeCountAtStart = WindowUtils.ChangeCount;

        if (changeCountAtStart == _changeCountLastSaved)
        {
            return;
        }

        _isSaving = true;
        try
        {
            var saveFile = program.CreateSaveFile();
            var info = new RecoveryInfo
            {
                OriginalPath = program.SaveLocation,
                ProgramName = program.Program.ProgramName,
                SavedAt = DateTime.Now
            };

            //The discard number is captured now, and the write is done in the queue, so a copy discarded in the meantime isn't written back
            var discardCountAtStart = _discardCount;

            await SaveQueue.RunAsync(() =>
            {
                if (discardCountAtStart != _discardCount)
                {
                    return;
                }
                HoldLock();
                SaveFileHandler.SaveTo(GetProgramPath(_sessionId), saveFile, copyResources: false);
                File.WriteAllText(GetInfoPath(_sessionId), JsonConvert.SerializeObject(info));
            });

            // Recorded only after the queued write finishes. A failed save leaves the old count,
            // so the next tick tries again.
            _changeCountLastSaved = changeCountAtStart;
        }
        catch (Exception exception)
        {
            LoggingService.GetLogger().Error(exception, "Failed to save the recovery copy");
        }
        finally
        {
            _isSaving = false;
        }
    }

    private static void Discard()
    {
        _discardCount++;
        // -1 matches no change count, so the next unsaved change is always saved again.
        _changeCountLastSaved = -1;
        SaveQueue.RunAsync(() => DeleteFiles(_sessionId));
    }

    public static List<RecoveryInfo> FindUnsavedWork()
    {
        var found = new List<RecoveryInfo>();
        if (!Directory.Exists(RecoveryFolder))
        {
            return found;
        }

        foreach (var file in Directory.GetFiles(RecoveryFolder, "*" + WhiteLabel.FileExtension))
        {
            var sessionId = Path.GetFileNameWithoutExtension(file);
            // This session's own copy and copies whose lock is still held by another running
            // process are left out.
            if (sessionId == _sessionId || IsStillOpen(sessionId))
            {
                continue;
            }
            found.Add(ReadInfo(sessionId));
        }

        return found.OrderByDescending(info => info.SavedAt).ToList();
    }

    public static string GetProgramPath(RecoveryInfo info)
    {
        return GetProgramPath(info.SessionId);
    }

    /// <summary>
    /// Takes over a recovery copy, by moving its files into this one session.
    /// </summary>
    public static void Adopt(RecoveryInfo info)
    {
        try
        {
            //The lock is held first, so the adopted copy counts as open from here on
            HoldLock();

            // Overwrite replaces any copy this session had already written.
            File.Move(GetProgramPath(info.SessionId), GetProgramPath(_sessionId), overwrite: true);
            if (File.Exists(GetInfoPath(info.SessionId)))
            {
                File.Move(GetInfoPath(info.SessionId), GetInfoPath(_sessionId), overwrite: true);
            }

            //The old session's lock file isn't needed any more
            File.Delete(GetLockPath(info.SessionId));
        }
        catch (Exception exception)
        {
            LoggingService.GetLogger().Error(exception, "Failed to take over recovery copy {SessionId}", info.SessionId);
        }
    }

    public static void Delete(RecoveryInfo info)
    {
        DeleteFiles(info.SessionId);
        try
        {
            File.Delete(GetLockPath(info.SessionId));
        }
        catch (Exception exception)
        {
            LoggingService.GetLogger().Error(exception, "Failed to delete recovery copy {SessionId}", info.SessionId);
        }
    }

    private static RecoveryInfo ReadInfo(string sessionId)
    {
        RecoveryInfo? info = null;
        try
        {
            // A missing file also throws, and ends up in the fallback below.
            info = JsonConvert.DeserializeObject<RecoveryInfo>(File.ReadAllText(GetInfoPath(sessionId)));
        }
        catch (Exception exception)
        {
            LoggingService.GetLogger().Warning(exception, "Couldn't read recovery info for {SessionId}", sessionId);
        }

        //If the info file is missing or broken, the program file can still be used, it's what matters the most
        info ??= new RecoveryInfo
        {
            ProgramName = "Untitled Project",
            SavedAt = File.GetLastWriteTime(GetProgramPath(sessionId))
        };
        info.SessionId = sessionId;
        return info;
    }

    /// <summary>
    /// A recovery copy belonging to an open program holds its lock, so its file is protected.
    /// </summary>
    private static bool IsStillOpen(string sessionId)
    {
        var lockPath = GetLockPath(sessionId);
        if (!File.Exists(lockPath))
        {
            return false;
        }
        try
        {
            // Opening with FileShare.None succeeds only if no other process holds the lock, so the
            // owner must be gone.
            using (new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// The lock is held for as long as this process runs.
    /// Once the process goes away, the OS lifts the lock itself, and the copy can be taken over or deleted.
    /// </summary>
    private static void HoldLock()
    {
        if (_lock is not null)
        {
            return;
        }

        Directory.CreateDirectory(RecoveryFolder);
        // FileShare.None makes this stream the lock that IsStillOpen probes for. The stream stays
        // open until ReleaseLock.
        _lock = new FileStream(GetLockPath(_sessionId), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    private static void ReleaseLock()
    {
        if (_lock is null)
        {
            return;
        }

        // The stream is closed before deleting, since the open handle can keep the file from being
        // deleted.
        _lock.Dispose();
        _lock = null;
        try
        {
            File.Delete(GetLockPath(_sessionId));
        }
        catch (Exception exception)
        {
            LoggingService.GetLogger().Error(exception, "Failed to delete recovery lock");
        }
    }

    private static void DeleteFiles(string sessionId)
    {
        // With no folder there is nothing to delete, and no error is logged.
        if (!Directory.Exists(RecoveryFolder)) return;
        try
        {
            File.Delete(GetProgramPath(sessionId));
            File.Delete(GetInfoPath(sessionId));
        } catch (Exception exception)
        {
            LoggingService.GetLogger().Error(exception, "Failed to delete recovery copy {SessionId}", sessionId);
        }
    }

    private static string GetProgramPath(string sessionId) => Path.Combine(RecoveryFolder, sessionId + WhiteLabel.FileExtension);

    private static string GetInfoPath(string sessionId) => Path.Combine(RecoveryFolder, sessionId + ".json");

    private static string GetLockPath(string sessionId) => Path.Combine(RecoveryFolder, sessionId + ".lock");
}
