/*
 * View model for a dialog that adds fixtures: it filters the library's profiles by category and
 * search words, shows the chosen profile's channels, proposes a name and start address, and checks
 * the DMX range against the editor. Changing Search or SelectedCategory runs Filter, which refills
 * Profiles and reselects; a new selection rebuilds ChannelLines, resets Name and StartAddress, and
 * refreshes the address properties. AddressText, AddressBrush and CanAdd all read the one
 * AddressProblem check, and BuildRequest returns null unless CanAdd holds. Without an editor, only
 * the choice of fixture is checked.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using NortaRio.Tools.Dmx.Fixtures;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.Tools.DmxCreator.Dialogs
{
    /// <summary>One row of the channel table.</summary>
    public sealed record ChannelLine(string Number, string Name, string Role, string Ranges);

    /// <summary>
    /// Picks a fixture and where it goes.
    /// </summary>
    public sealed partial class AddFixtureModel : ObservableObject
    {
        private static readonly IBrush OkBrush = new SolidColorBrush(Color.Parse("#AABBD4"), 1d);
        private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#FF6B6B"), 1d);
        /// <summary>
        /// A pseudo-category listed first in Categories; while it is selected, Filter skips the
        /// category test.
        /// </summary>
        private const string AllCategories = "All Fixtures";

        private readonly FixtureLibrary _library;
        private readonly DmxCreatorViewModel? _editor;

        public AddFixtureModel(FixtureLibrary library, DmxCreatorViewModel? editor)
        {
            _library = library;
            _editor = editor;
            Categories = [AllCategories, .. FixtureLibrary.Categories];
            // Backing fields are set directly here, so no change handlers run; Filter is called
            // once at the end instead.
            _selectedCategory = library.Custom.Count > 0 ? CustomCategory : AllCategories;
            // A null editor or device makes the comparison false, so the all-recordings option
            // stays hidden.
            HasOtherRecordings = editor?.SelectedDevice?.Recordings.Count > 1;
            _allRecordings = true;
            Filter();
        }

        public ObservableCollection<FixtureProfile> Profiles { get; } = [];
        public ObservableCollection<ChannelLine> ChannelLines { get; } = [];
        public FixtureLibrary Library => _library;

        [ObservableProperty] private string _search = "";
        [ObservableProperty] private string _selectedCategory;
        [ObservableProperty] private FixtureProfile? _selectedProfile;

        /// <summary>The word the dialog uses for its own shelf, beside the manufacturers.</summary>
        private const string CustomCategory = "My Fixtures";
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private int _count = 1;
        [ObservableProperty] private int _startAddress = 1;
        [ObservableProperty] private bool _allRecordings;
        [ObservableProperty] private string _notice = "";

        public System.Collections.Generic.IReadOnlyList<string> Categories { get; }
        public bool HasOtherRecordings { get; }
        public bool HasProfiles => Profiles.Count > 0;
        public bool HasSelection => SelectedProfile != null;
        public bool SelectedIsCustom => SelectedProfile?.IsCustom == true;

        /// <summary>
        /// Says why the list is empty, and how to fill it. An empty category needs a way out.
        /// </summary>
        public string EmptyListText =>
            SelectedCategory == CustomCategory && string.IsNullOrWhiteSpace(Search)
                ? "Fixtures you build are kept here. Use Build Your Own to make one from its manual."
                : "Nothing matches. Try another word, or build it yourself.";

        private int Width => SelectedProfile?.Channels.Count ?? 0;
        /// <summary>
        /// For example, 3 fixtures of 4 channels need 12 slots; a Count below 1 counts as 1.
        /// </summary>
        private int Total => Width * Math.Max(1, Count);

        /// <summary>
        /// Returns the first problem found, in this order: no fixture, past 512, too few free
        /// channels, a slot clash; null means the placement is acceptable.
        /// </summary>
        private string? AddressProblem
        {
            get
            {
                if (SelectedProfile == null) return "Choose a fixture.";
                if (_editor == null) return null;
                // For example, start 505 with Total 12 gives last 516, which is refused.
                int last = StartAddress + Total - 1;
                if (last > 512)
                    return $"Needs DMX {StartAddress}-{last}, which runs past 512. " +
                           "Start lower, or add fewer.";
                int free = _editor.FreeChannels(AllRecordings);
                if (free < Total)
                    return $"Needs {Total} channels, but only {Math.Max(0, free)} more fit " +
                           "on this device.";
                // Refuse rather than overwrite.
                var clash = _editor.FindSlotUser(StartAddress, Total,
                    allRecordings: AllRecordings && HasOtherRecordings);
                if (clash != null)
                {
                    // A clash on another recording is fixable there, so say where it is.
                    if (!clash.OnThisRecording)
                        return $"DMX {clash.Slot} is used by {clash.Name} on {clash.RecordingName}. " +
                               "Remove it there, untick \"Add to every recording\", or use Next Free.";
                    return $"DMX {clash.Slot} is already used by {clash.Name}. Next Free finds room for it.";
                }
                return null;
            }
        }

        public string AddressText
        {
            get
            {
                // Any problem message replaces the range description.
                if (AddressProblem is { } p) return p;
                int last = StartAddress + Total - 1;
                // For example, Count 2, Width 4 and start 1 give "Uses DMX 1-8: 2 fixtures of 4
                // channels each."; one single-channel fixture shows just its start.
                return Count > 1
                    ? $"Uses DMX {StartAddress}-{last}: {Count} fixtures of {Width} {(Width == 1 ? "channel" : "channels")} each."
                    : Width == 1 ? $"Uses DMX {StartAddress}." : $"Uses DMX {StartAddress}-{last}.";
            }
        }

        public IBrush AddressBrush => AddressProblem != null ? ErrorBrush : OkBrush;
        public bool CanAdd => AddressProblem == null && !string.IsNullOrWhiteSpace(Name);

        partial void OnSearchChanged(string value) => Filter();

        partial void OnSelectedCategoryChanged(string value) => Filter();

        partial void OnSelectedProfileChanged(FixtureProfile? value)
        {
            ChannelLines.Clear();
            if (value != null)
            {
                for (int i = 0; i < value.Channels.Count; i++)
                {
                    var channel = value.Channels[i];
                    // The LED suffix appears only on profiles with several LEDs and on channels
                    // tied to an LED above 0.
                    string role = value.LedCount > 1 && channel.Led > 0
                        ? ChannelRoles.DisplayName(channel.Role) + " · " + value.LedName(channel.Led)
                        : ChannelRoles.DisplayName(channel.Role);
                    // Rows are numbered from 1, and each range is shown as its name followed by
                    // From-To.
                    ChannelLines.Add(new ChannelLine((i + 1).ToString(), channel.Name, role,
                        string.Join(", ", channel.Ranges.Select(r => $"{r.Name} {r.From}-{r.To}"))));
                }
                // Any name the user typed is replaced whenever the selection changes.
                Name = DefaultName(value);
                UseNextFreeAddress();
            }
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedIsCustom));
            // Runs even when value is null, so the address text falls back to "Choose a fixture.".
            AddressChanged();
        }

        partial void OnNameChanged(string value) => OnPropertyChanged(nameof(CanAdd));

        partial void OnCountChanged(int value)
        {
            // A new count changes the block size, so the start is searched again and any
            // hand-typed start is overwritten.
            UseNextFreeAddress();
            AddressChanged();
        }

        partial void OnStartAddressChanged(int value) => AddressChanged();

        /// <summary>
        /// Ticking the box only revalidates; the start address is not searched again.
        /// </summary>
        partial void OnAllRecordingsChanged(bool value) => AddressChanged();

        /// <summary>
        /// The computed properties have no backing fields, so their change notices are raised by
        /// hand.
        /// </summary>
        private void AddressChanged()
        {
            OnPropertyChanged(nameof(AddressText));
            OnPropertyChanged(nameof(AddressBrush));
            OnPropertyChanged(nameof(CanAdd));
        }

        /// <summary>
        /// Puts the start over the first gap big enough, measured against the fixtures
        /// already placed.
        /// </summary>
        public void UseNextFreeAddress()
        {
            // With no selection, or a profile with no channels, the start stays where it is.
            if (_editor != null && Width > 0)
                StartAddress = _editor.NextFreeAddress(Total, AllRecordings);
        }

        private static string DefaultName(FixtureProfile profile)
            => Regex.Replace(profile.Name, @"\s*\(\d+ch\)$", "");

        private void Filter()
        {
            var selected = SelectedProfile;
            // An empty search gives no words, and then every profile passes the word test.
            string[] words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            var found = _library.All
                .Where(p => SelectedCategory == AllCategories || p.Category == SelectedCategory || words.Length > 0)
                .Where(p => words.All(w => p.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                    || p.Manufacturer.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                    || p.Category.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                    || p.Description.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();

            Profiles.Clear();
            foreach (var p in found) Profiles.Add(p);
            // Keeps the previous selection if its Id is still listed, else takes the first; an
            // unchanged selection raises no change, so its name and address are kept.
            SelectedProfile = found.FirstOrDefault(p => p.Id == selected?.Id) ?? found.FirstOrDefault();

            OnPropertyChanged(nameof(HasProfiles));
            OnPropertyChanged(nameof(EmptyListText));
        }

        /// <summary>
        /// Stores it and puts it in front of the user, already selected.
        /// </summary>
        public void SaveCustom(FixtureProfile profile)
        {
            _library.SaveCustom(profile);
            Search = "";
            // Back to the shelf it was filed under.
            SelectedCategory = CustomCategory;
            // Setting a property to its current value runs no handler, so Filter is called here to
            // make sure the new profile is listed.
            Filter();
            // Falls back to the current selection if the saved profile is not listed.
            SelectedProfile = Profiles.FirstOrDefault(p => p.Id == profile.Id) ?? SelectedProfile;
        }

        /// <summary>
        /// Removes a custom fixture from the library and refreshes the list.
        /// </summary>
        public void DeleteCustom(FixtureProfile profile)
        {
            _library.RemoveCustom(profile);
            Notice = "";
            // If the deleted profile was selected, Filter moves the selection to the first listed
            // profile.
            Filter();
        }

        /// <summary>Focuses the newly-imported profile(s) in the list.</summary>
        public void ShowImported(System.Collections.Generic.IReadOnlyList<FixtureProfile> imported)
        {
            Search = "";
            SelectedCategory = CustomCategory;
            Filter();
            // The last imported profile is selected; an empty list throws at this index.
            SelectedProfile = Profiles.FirstOrDefault(p => p.Id == imported[^1].Id)
                              ?? SelectedProfile;
            Notice = imported.Count == 1
                ? $"Imported {imported[0].Name}. It's in My Fixtures from now on."
                : $"Imported {imported.Count} fixtures: " +
                  $"{string.Join(", ", imported.Select(p => p.Name))}.";
        }

        public AddFixtureRequest? BuildRequest()
        {
            // Both checks are needed: CanAdd alone does not tell the compiler that SelectedProfile
            // is non-null.
            if (!CanAdd || SelectedProfile == null) return null;
            // Only meaningful when the device has more than one recording.
            return new AddFixtureRequest(SelectedProfile, Name.Trim(), Math.Max(1, Count), StartAddress,
                AllRecordings && HasOtherRecordings);
        }
    }
}
