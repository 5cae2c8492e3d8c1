using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Generation;

namespace NortaRio.Tools.SoundEditor.Generate
{
	/// <summary>One take in the voice-options list.</summary>
	public partial class VoiceTakeViewModel(VoiceTake take, int number) : ObservableObject
	{
		public VoiceTake Take { get; } = take;
		public int Number { get; } = number;

		public string Title => $"Take {Number}";
		/// <summary>
		/// Rounds to one decimal, so 3.46 seconds shows as "3.5 s".
		/// </summary>
		public string LengthText => $"{Take.Seconds:0.0} s";

		/// <summary>
		/// Changing IsPlaying also raises PropertyChanged for PlayText, so the button caption
		/// switches between Play and Stop without a separate notification.
		/// </summary>
		[ObservableProperty, NotifyPropertyChangedFor(nameof(PlayText))]
		private bool _isPlaying;

		public string PlayText => IsPlaying ? "Stop" : "Play";

		/// <summary>The saved voice once this take has been kept as a character voice, if at all.</summary>
		[ObservableProperty, NotifyPropertyChangedFor(nameof(IsSaved))]
		private ElevenLabsVoice? _savedVoice;

		/// <summary>
		/// Setting SavedVoice raises PropertyChanged for IsSaved, which shows the Saved label; null
		/// means the take was never kept.
		/// </summary>
		public bool IsSaved => SavedVoice != null;
	}
}
