using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Midi;
using NortaRio.Services.History;
using NortaRio.Utils;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaRio.Services;

/// <summary>
/// Live recording of held outputs into the devices' recordings.
/// </summary>
public static class LiveRecordingService
{
    // written outputs are shown at most this often per device
    private static readonly TimeSpan RedrawEvery = TimeSpan.FromMilliseconds(50);
    private static readonly Dictionary<string, DateTime> LastRedraw = new();
    // written outputs per device that are not shown yet: output index, whether it is dynamic
    private static readonly Dictionary<string, HashSet<(int Frame, bool Dynamic)>> Unshown = new();

    /// <summary>
    /// Keys, on-screen presses and midi addresses are tracked apart. An output counts as on if any
    /// of them holds it.
    /// </summary>
    private static readonly HashSet<Key> Held = new();
    private static readonly HashSet<OutputInfo> HeldOutputs = new();
    private static readonly HashSet<MidiAddress> HeldMidi = new();
    private static readonly Dictionary<string, MidiAddress?> ParsedMidi = new();
    private static readonly Dictionary<OutputInfo, int> Levels = new();

    // last frame written per device, so the next write starts after it
    private static readonly Dictionary<string, int> WrittenTo = new();
    private static readonly Dictionary<string, Key?> ParsedKeys = new();
    // how long each device's recording was when it was armed, so the frames past it can be cleared
    private static readonly Dictionary<string, int> EndAtArm = new();
    // which devices have already had their leftovers trimmed, so only the first write that reaches them clears them
    private static readonly HashSet<string> Trimmed = new();
    // takes set up by Arm, committed on Stop
    private static readonly Dictionary<string, RecordingTake> Takes = new();
    /// <summary>
    /// These are devices opted out of recording. They are not cleared by Reset, so the choice
    /// survives between sessions.
    /// </summary>
    private static readonly HashSet<string> Skipped = new();
    // a record key is either a key name or a midi address — recognised by the prefix
    public const string MidiPrefix = "midi:";

    /// <summary>
    /// true while recording is on.
    /// </summary>
    public static bool IsRecording { get; private set; }

    /// <summary>
    /// Raised when recording starts/stops or the held-key set changes.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Raised when a held input is pressed or released.
    /// </summary>
    public static event Action Played;

    /// <summary>
    /// Starts recording.
    /// </summary>
    public static void Start()
    {
        if (IsRecording)
            return;

        // Keys left held from an earlier session would otherwise record full on from the first
        // frame.
        ReleaseEverything();

        IsRecording = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Ends recording, the frames that were written are committed.
    /// </summary>
    public static void Stop()
    {
        if (!IsRecording)
        {
            // not recording, so any take that was set up is simply dropped
            Takes.Clear();
            // Held inputs and written positions are left as they are here. Only Reset clears them
            // outside a recording.
            return;
        }

        IsRecording = false;
        ReleaseEverything();
        // Takes are committed after recording is switched off and the held inputs are released.
        // Any WriteFrames call that comes in late then returns early.
        RecordTakes();

        // every device that was written to redraws its frames
        foreach (string deviceId in WrittenTo.Keys)
            PubSubService.Publish(PubSubService.REDRAW_FRAMES, deviceId);

        // The redraw notices above must go out before this is cleared, because they read its keys.
        WrittenTo.Clear();
        Unshown.Clear();
        LastRedraw.Clear();
        // The ends the takes were armed at go with them, so a device left unarmed by the next
        // take isn't trimmed at an old end.
        EndAtArm.Clear();
        Trimmed.Clear();

        Changed?.Invoke();
    }

    /// <summary>
    /// Sets up a take for a device's recording, writing from <paramref name="fromFrame"/> on.
    /// Does nothing when the device's recording is skipped.
    /// </summary>
    public static void Arm(IDeviceProgram device, Recording recording, int fromFrame)
    {
        if (!Records(device.Hardware.DeviceId))
            return;

        // A negative start counts as 0. For example, fromFrame -3 arms at 0, WrittenTo becomes -1,
        // and the first write starts at frame 0.
        int arm = Math.Max(0, fromFrame);

        // the next write starts at the armed frame
        WrittenTo[device.Hardware.DeviceId] = arm - 1;

        Takes[device.Hardware.DeviceId] = new RecordingTake(device, recording);

        // where the recording ended before, so a write that gets to it trims the leftovers (see TrimLeftovers)
        EndAtArm[device.Hardware.DeviceId] = recording.FinalFrame;
        // Re-arming allows the trim to happen again for the new take.
        Trimmed.Remove(device.Hardware.DeviceId);
    }

    /// <summary>
    /// Writes the output changes from the last written state up to <paramref name="frame"/> into the device's
    /// recording.
    /// </summary>
    public static void WriteFrames(IDeviceProgram device, Recording recording, int frame)
    {
        if (!IsRecording || frame < 0) return;

        string id = device.Hardware.DeviceId;

        // A folded device's written position still follows the cursor, so unfolding it during the
        // take doesn't fill the stretch that played while it was folded.
        if (!Records(id))
        {
            if (WrittenTo.TryGetValue(id, out int written))
                WrittenTo[id] = Math.Max(written, frame);
            return;
        }

        // a length-locked recording is never written past its end
        if (recording.IsLengthLocked)
            frame = Math.Min(frame, recording.FinalFrame - 1);

        // Without an armed entry for the device, only the single requested frame is written and
        // nothing before it is filled in.
        int from = WrittenTo.TryGetValue(id, out int last) ? last + 1 : frame;

        if (frame < from)
            return;

        TrimLeftovers(device, recording, id, frame);

        RecordingTake take = Takes.GetValueOrDefault(id);
        bool wroteAnything = false;

        foreach ((OutputInfo info, List<int> frames, int index, bool dynamic) in Rows(device, recording))
        {
            // a locked channel is not recorded
            if (recording.IsLocked(info.HardwareId)) continue;

            int held = ValueOf(info);
            // Frames past the end of the list are never appended. The write stops at the list's
            // last index.
            int stop = Math.Min(frame, frames.Count - 1);
            bool changed = false;

            for (int i = from; i <= stop; i++)
            {
                // The take keeps each frame's previous value before it is overwritten, so undo can
                // restore it. A device that was never armed has no take, so its writes keep
                // nothing.
                take?.Keep(frames, i);

                changed |= frames[i] != held;
                frames[i] = held;
            }

            if (changed)
                UnshownOf(id).Add((index, dynamic));

            // This counts a non-empty range even when every value was already the same. That still
            // lets the final frame grow and marks the program unsaved.
            wroteAnything |= stop >= from;
        }

        // This advances even when no row was written, so the next call never rewrites frames up to
        // here.
        WrittenTo[id] = frame;

        if (!wroteAnything)
            return;

        int reached = Math.Min(frame, (recording.Frames.Count > 0 ? recording.Frames[0] : recording.DynamicFrames[0]).Count - 1);

        // the recorded range only grows, never shrinks
        if (reached >= recording.FinalFrame)
            recording.FinalFrame = reached + 1;

        WindowUtils.UnsavedChanges = true;

        ShowWritten(id);
    }

    private static HashSet<(int Frame, bool Dynamic)> UnshownOf(string deviceId)
    {
        if (!Unshown.TryGetValue(deviceId, out HashSet<(int Frame, bool Dynamic)> unshown))
            Unshown[deviceId] = unshown = [];

        return unshown;
    }

    // the static outputs first, then the dynamic ones — only a dynamic output with a key or midi record key
    // can be held, so only those are listed.
    private static IEnumerable<(OutputInfo Info, List<int> Frames, int Index, bool Dynamic)> Rows(IDeviceProgram device, Recording recording)
    {
        // This is bounded by both lists, so a recording with fewer rows than the device has
        // outputs writes only the rows it has.
        for (int output = 0; output < device.OutputInfo.Count && output < recording.Frames.Count; output++)
            if (!device.OutputInfo[output].ExcludedRecordings.Contains(recording.KnownRecordingId))
                yield return (device.OutputInfo[output], recording.Frames[output], output, false);

        for (int output = 0; output < recording.DynamicOutputInfo.Count && output < recording.DynamicFrames.Count; output++)
        {
            DMXInfo dmx = recording.DynamicOutputInfo[output];

            // Dynamic outputs without a usable key or midi binding are left out, so they are never
            // overwritten.
            if (KeyFor(dmx.RecordKey).HasValue || MidiFor(dmx.RecordKey).HasValue)
                yield return (dmx, recording.DynamicFrames[output], output, true);
        }
    }

    private static void ShowWritten(string deviceId)
    {
        // Nothing is published when nothing has changed since the last redraw.
        if (!Unshown.TryGetValue(deviceId, out HashSet<(int Frame, bool Dynamic)> unshown) || unshown.Count == 0)
            return;

        DateTime now = DateTime.UtcNow;

        // This limits redraws per device. For example, a write 30 ms after the last redraw is held
        // back, and its outputs stay in the unshown set until a later write after 50 ms.
        if (LastRedraw.TryGetValue(deviceId, out DateTime lastRedraw) && now - lastRedraw < RedrawEvery)
            return;

        LastRedraw[deviceId] = now;

        PubSubService.Publish(PubSubService.REDRAW_OUTPUTS, new OutputsWritten(
            deviceId,
            [.. unshown.Where(o => !o.Dynamic).Select(o => o.Frame)],
            [.. unshown.Where(o => o.Dynamic).Select(o => o.Frame)]));

        // The set is cleared only once it has been published, so throttled outputs are carried
        // into the next redraw.
        unshown.Clear();
    }

    private static void TrimLeftovers(IDeviceProgram device, Recording recording, string id, int frame)
    {
        // Trimmed.Add runs last, so it only marks the device once a write has reached the old end.
        // Any later write for that arm skips the trim.
        if (!EndAtArm.TryGetValue(id, out int end) || frame < end || !Trimmed.Add(id))
            return;

        for (int output = 0; output < device.OutputInfo.Count && output < recording.Frames.Count; output++)
        {
            if (recording.IsLocked(device.OutputInfo[output].HardwareId))
                continue;

            List<int> frames = recording.Frames[output];

            // the frames past where the recording ended when it was armed are cleared, kept in the take for undo
            if (Takes.TryGetValue(id, out RecordingTake take))
                take.KeepLeftovers(frames, Math.Max(0, end));

            for (int i = Math.Max(0, end); i < frames.Count; i++)
                frames[i] = 0;

            // Cleared rows are queued for redraw even though no held value changed them.
            UnshownOf(id).Add((output, false));
        }
    }

    /// <summary>
    /// true when recording and <paramref name="key"/> is the record key of an output of the loaded program.
    /// </summary>
    public static bool KeyDown(Key key, AbyssProgram program)
    {
        if (!IsRecording || !IsBound(key, program))
            return false;

        // A repeated key-down while held still counts as handled but raises no event.
        if (Held.Add(key))
            Announce();

        return true;
    }

    /// <summary>
    /// Releases the output held by <paramref name="key"/>, if any.
    /// </summary>
    public static void KeyUp(Key key)
    {
        if (Held.Remove(key))
            Announce();
    }

    /// <summary>
    /// true when recording and <paramref name="address"/> is the record address of an output of the loaded program.
    /// </summary>
    public static bool MidiDown(MidiAddress address, AbyssProgram program)
    {
        if (!IsRecording || !IsBound(address, program))
            return false;

        if (HeldMidi.Add(address))
            Announce();

        return true;
    }

    /// <summary>
    /// Releases the output held by <paramref name="address"/>, if any.
    /// </summary>
    public static void MidiUp(MidiAddress address)
    {
        if (HeldMidi.Remove(address))
            Announce();
    }

    /// <summary>
    /// Releases every held midi address.
    /// </summary>
    public static void ReleaseMidi()
    {
        if (HeldMidi.Count == 0)
            return;

        HeldMidi.Clear();
        Announce();
    }

    /// <summary>
    /// Releases every held key and output.
    /// </summary>
    public static void ReleaseEverything()
    {
        // No event is raised when nothing was held. Held midi addresses are not released here.
        if (Held.Count == 0 && HeldOutputs.Count == 0)
            return;

        Held.Clear();
        HeldOutputs.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Stops recording and drops all recording state.
    /// </summary>
    public static void Reset()
    {
        // Stop runs first, so armed takes are committed to history before Takes is cleared below.
        Stop();

        HeldMidi.Clear();
        Levels.Clear();
        WrittenTo.Clear();
        EndAtArm.Clear();
        Trimmed.Clear();
        Takes.Clear();
    }

    /// <summary>
    /// Commits every take as one change, so undo takes back every frame it wrote.
    /// </summary>
    private static void RecordTakes()
    {
        // All takes are pushed with the same token, so they form one undo step across every
        // device.
        object changed = new object();

        foreach (RecordingTake take in Takes.Values)
            TimelineHistory.Push(take.ToEdit(), changed);

        Takes.Clear();
    }

    public static void Press(OutputInfo output)
    {
        // Presses are ignored outside recording, while Release always works, so a press can never
        // get stuck.
        if (!IsRecording || !HeldOutputs.Add(output))
            return;

        Announce();
    }

    public static void Release(OutputInfo output)
    {
        if (HeldOutputs.Remove(output))
            Announce();
    }

    /// <summary>
    /// true unless the device's recording is skipped.
    /// </summary>
    public static bool Records(string deviceId) => !Skipped.Contains(deviceId);

    /// <summary>
    /// Writes or skips a device's recording, announcing it when that changes.
    /// </summary>
    public static void SetRecords(string deviceId, bool records)
    {
        // This is worked out before Skipped is changed, so an event is raised only on an actual
        // switch. Adding or removing an entry that is already there or absent is harmless.
        bool changed = Records(deviceId) != records;

        if (records)
            Skipped.Remove(deviceId);
        else
            Skipped.Add(deviceId);

        if (!changed)
            return;

        PubSubService.Publish(PubSubService.DEVICE_RECORDING_CHANGED, deviceId);
        Changed?.Invoke();
    }

    private static void Announce()
    {
        Played?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes the current output state into the device's recording right away, from after the last written
    /// frame up to <paramref name="frame"/> at least. Returns the frame that was written to.
    /// </summary>
    public static int WriteNow(IDeviceProgram device, Recording recording, int frame)
    {
        string id = device.Hardware.DeviceId;

        // A write never goes back over frames already written. For example, with 10 written and
        // frame 5, it writes frame 11. Unarmed, it writes the given frame.
        int from = WrittenTo.TryGetValue(id, out int last) ? Math.Max(frame, last + 1) : frame;

        WriteFrames(device, recording, from);

        // The returned frame may be later than the one asked for, or lower than what was actually
        // written when a length lock clamps it.
        return from;
    }

    /// <summary>
    /// Sets the level a slider output records at while it is not held. 0 - 255.
    /// </summary>
    public static void SetLevel(OutputInfo output, int level)
    {
        // Out-of-range levels are clamped, so for example 300 is stored as 255 and -5 as 0.
        Levels[output] = Math.Clamp(level, 0, 255);
        Changed?.Invoke();
    }

    /// <summary>
    /// The level set for <paramref name="output"/>. 0 when no level has been set.
    /// </summary>
    public static int LevelOf(OutputInfo output) => Levels.TryGetValue(output, out int level) ? level : 0;

    /// <summary>
    /// true while <paramref name="output"/> is pressed, or held by its key or midi address.
    /// </summary>
    public static bool IsOn(OutputInfo output)
    {
        if (HeldOutputs.Contains(output))
            return true;

        Key? key = KeyFor(output.RecordKey);

        if (key.HasValue && Held.Contains(key.Value))
            return true;

        MidiAddress? midi = MidiFor(output.RecordKey);

        return midi.HasValue && HeldMidi.Contains(midi.Value);
    }

    /// <summary>
    /// The value an output records this frame. A held output records full on.
    /// A slider that is not held records the level it is set to, anything else records 0.
    /// </summary>
    public static int ValueOf(OutputInfo output)
    {
        if (IsOn(output))
            return 255;

        // Holding an output overrides its slider level. A level set on a non-slider output is kept
        // but never recorded.
        return output.DisplayType == OutputType.Analog && Levels.TryGetValue(output, out int level) ? level : 0;
    }

    private static bool IsBound(Key key, AbyssProgram program)
    {
        if (program == null)
            return false;

        foreach (IDeviceProgram device in program.Devices)
        {
            foreach (OutputInfo output in device.OutputInfo.Concat(device.Recordings.SelectMany(r => r.DynamicOutputInfo)))
            {
                if (KeyFor(output.RecordKey) == key)
                    return true;
            }
        }

        return false;
    }

    private static bool IsBound(MidiAddress address, AbyssProgram program)
    {
        if (program == null)
            return false;

        foreach (IDeviceProgram device in program.Devices)
        {
            foreach (OutputInfo output in device.OutputInfo.Concat(device.Recordings.SelectMany(r => r.DynamicOutputInfo)))
            {
                MidiAddress? midi = MidiFor(output.RecordKey);

                if (midi.HasValue && midi.Value == address)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The midi address for a record key, or null when the key is not a midi address.
    /// </summary>
    public static MidiAddress? MidiFor(string recordKey)
    {
        if (string.IsNullOrWhiteSpace(recordKey) || !recordKey.StartsWith(MidiPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        // A failed parse is cached as null too, so a bad address is parsed only once per string.
        if (ParsedMidi.TryGetValue(recordKey, out MidiAddress? cached))
            return cached;

        MidiAddress? parsed = MidiAddress.TryParse(recordKey.Substring(MidiPrefix.Length), out MidiAddress address)
            ? address
            : null;

        ParsedMidi[recordKey] = parsed;

        return parsed;
    }

    /// <summary>
    /// The record key for a midi address.
    /// </summary>
    public static string RecordKeyFor(MidiAddress address) => MidiPrefix + address;

    /// <summary>
    /// The key for a record key, or null when the key is empty, is not a key, is Space or R, or is a midi
    /// address (see <see cref="MidiFor"/>).
    /// </summary>
    public static Key? KeyFor(string recordKey)
    {
        // The prefix test ignores case, so "MIDI:" strings are never read as key names.
        if (string.IsNullOrWhiteSpace(recordKey) || recordKey.StartsWith(MidiPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        if (ParsedKeys.TryGetValue(recordKey, out Key? cached))
            return cached;

        // Space and R are never record keys
        Key? key = Enum.TryParse(recordKey, out Key parsed) ? parsed : null;

        // Rejected keys are cached as null, so they stay rejected on later lookups.
        if (key == Key.Space || key == Key.R)
            key = null;

        ParsedKeys[recordKey] = key;

        return key;
    }

    /// <summary>
    /// A readable label for a record key. Returns a dash when there is no key for it.
    /// </summary>
    public static string Label(string recordKey)
    {
        Key? key = KeyFor(recordKey);

        return key.HasValue ? Label(key.Value) : "—";
    }

    /// <summary>
    /// A readable label for a single key. Digit keys read as the plain digit.
    /// </summary>
    public static string Label(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => "Num " + ((int)key - (int)Key.NumPad0),
        Key.Space => "Space",
        _ => key.ToString()
    };
}

/// <summary>
/// The outputs of a device that were written since they were last shown, static and dynamic, by index.
/// </summary>
public sealed record OutputsWritten(
    string DeviceId,
    IReadOnlyCollection<int> Outputs,
    IReadOnlyCollection<int> DynamicOutputs);
