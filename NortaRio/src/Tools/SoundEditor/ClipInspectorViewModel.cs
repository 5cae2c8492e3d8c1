using NortaRio.Tools.Audio.Editing;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Runtime.CompilerServices;

namespace NortaRio.Tools.SoundEditor;

/// <summary>
/// Editable view of the selected clip for the property inspector: everything you
/// can do to a clip in one place. Each change is applied to the clip and reported,
/// so edits undo and redraw like any other.
/// </summary>
/// <remarks>
/// Times shown here are clip (band) seconds, matching the ruler; the source window
/// is shown alongside so it's clear which part of the sound is playing.
/// </remarks>
public class ClipInspectorViewModel : ObservableObject
{
    private readonly SoundEditorViewModel _editor;

    public ClipInspectorViewModel(SoundEditorViewModel editor)
    {
        _editor = editor;
    }

    private SoundClip Clip => _editor.SelectedClip;

    /// <summary>Whether the inspector has something to edit.</summary>
    public bool HasClip => Clip is not null;

    // —— Position, length and source window ——————————————————————————————

    public string Name
    {
        get => Clip?.Name ?? "";
        set => Set(c => c.Name = value, true);
    }

    public decimal? Start
    {
        // decimal is what NumericUpDown binds to.
        get => Clip is { } c ? (decimal)Math.Round(c.Start, 3) : null;
        // An empty box counts as 0, and negative starts are clamped to 0 so a clip never begins
        // before the band does.
        set => Set(c => c.Start = Math.Max(0, (double)(value ?? 0m)), true);
    }

    /// <summary>The clip's length on the band, read-only (change it by trimming the ends).</summary>
    public string LengthText => Clip is { } c ? SoundEditorViewModel.FormatTime(c.Duration, true) : "";

    /// <summary>Which part of its source the clip plays, and where that source sits in the project.</summary>
    public string SourceText
    {
        get
        {
            if (Clip is not { } c) return "";
            var source = _editor.Project.SourceOf(c);
            string total = source is null ? "" : $" of {SoundEditorViewModel.FormatTime(source.DurationSeconds, true)}";
            return $"Playing {SoundEditorViewModel.FormatTime(c.SourceIn, true)} to {SoundEditorViewModel.FormatTime(c.SourceOut, true)}{total}";
        }
    }

    // —— Gain and fades —————————————————————————————————————————————————

    public double GainDb
    {
        get => Clip?.GainDb ?? 0;
        // Stored to one decimal place, matching the tenth-of-a-dB shown in GainText.
        set => Set(c => c.GainDb = Math.Round(value, 1), true);
    }

    public string GainText => FormatDb(GainDb);

    public decimal? FadeIn
    {
        get => Clip is { } c ? (decimal)Math.Round(c.FadeIn, 3) : null;
        set => Set(c => c.FadeIn = Math.Max(0, (double)(value ?? 0m)), true);
    }

    public decimal? FadeOut
    {
        get => Clip is { } c ? (decimal)Math.Round(c.FadeOut, 3) : null;
        set => Set(c => c.FadeOut = Math.Max(0, (double)(value ?? 0m)), true);
    }

    // —— Pitch and tempo ————————————————————————————————————————————————

    public double MinSemitones => -12;
    public double MaxSemitones => 12;
    public double MinTempoPercent => 50;
    public double MaxTempoPercent => 200;

    public double PitchSemitones
    {
        get => Clip?.PitchSemitones ?? 0;
        // Example: 3.3 becomes 6.6, rounds to 7, then halves to 3.5. Values are clamped to ±12
        // first, so 20 lands on 12.
        set =>
            // Snap to half steps while dragging, so the slider lands on tunings
            // rather than arbitrary fractions.
            Set(c => c.PitchSemitones = Math.Round(Math.Clamp(value, MinSemitones, MaxSemitones) * 2) / 2, true);
    }

    public string PitchText
    {
        get
        {
            double p = PitchSemitones;
            // The exact comparison with 0 works because stored pitches are always whole or half
            // steps.
            return p == 0 ? "Original"
                : $"{p:+0.#;-0.#} semitone{(Math.Abs(p) == 1 ? "" : "s")}";
        }
    }

    public double TempoPercent
    {
        get => (Clip?.Tempo ?? 1.0) * 100;
        // Whole percents stored as a ratio. Example: 123.4 rounds to 123 and is stored as 1.23.
        // Anything under 50 is stored as 0.5.
        set => Set(c => c.Tempo = Math.Round(Math.Clamp(value, MinTempoPercent, MaxTempoPercent)) / 100, true);
    }

    /// <summary>
    /// Anything within half a percent of 100 reads as unchanged, which covers rounding noise from
    /// the ratio.
    /// </summary>
    public string TempoText => Math.Abs(TempoPercent - 100) < 0.5 ? "Original" : $"{TempoPercent:0}%";

    public bool Reverse
    {
        get => Clip?.Reverse ?? false;
        // Not coalesced, so each toggle is its own undo step.
        set => Set(c => c.Reverse = value);
    }

    /// <summary>True when this clip changes the sound at all from its source.</summary>
    public bool HasEffects =>
        Clip is { } c && (c.GainDb != 0 || c.PitchSemitones != 0
                          || Math.Abs(c.Tempo - 1) > 1e-6 || c.Reverse
                          || c.FadeIn > 0 || c.FadeOut > 0);

    /// <summary>
    /// All six resets happen in one Set call, so they form one undo step that restores every effect
    /// at once.
    /// </summary>
    public void ResetEffects() => Set(c =>
    {
        c.GainDb = 0;
        c.FadeIn = 0;
        c.FadeOut = 0;
        c.PitchSemitones = 0;
        c.Tempo = 1;
        c.Reverse = false;
    });

    /// <summary>
    /// Values under 0.05 would otherwise print as "+0.0" or "-0.0".
    /// </summary>
    public static string FormatDb(double db) =>
        Math.Abs(db) < 0.05 ? "0 dB" : $"{db:+0.0;-0.0} dB";

    /// <summary>
    /// Every edit funnels through here: one undo step, then a project changed so the
    /// canvas and the file title both update.
    /// </summary>
    private void Set(Action<SoundClip> apply, bool coalesce = false, [CallerMemberName] string property = "")
    {
        var clip = Clip;
        if (clip is null)
        {
            return;
        }

        // The snapshot is taken before apply so undo returns to the prior value. The key joins the
        // property name and clip id, so only repeats of the same field on the same clip merge.
        _editor.RecordUndo(coalesce ? $"clip-{property}:{clip.Id}" : null);
        apply(clip);
        // Fades are re-clamped after every edit, not just fade edits, because any change can leave
        // stored fades out of range.
        clip.ClampFades();
        _editor.NotifyProjectChanged(false);
    }

    /// <summary>
    /// Refreshes every field from the selected clip (drag edits on the
    /// canvas change the model behind these bindings).
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}
