using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace NortaRio
{
	/// <summary>
	/// Collapsible header above a run of channel lanes that belong to one output
	/// device. Folding the run only flips the lanes' <c>IsVisible</c>; no lane is
	/// detached or created here.
	/// </summary>
	public partial class DeviceTimelineGroupRow : UserControl
	{
		private readonly IReadOnlyList<Control> _members;

		private readonly Action<bool>? _collapsedChanged;

		public bool IsCollapsed { get; private set; }

		public DeviceTimelineGroupRow(string name, string detail,
			IReadOnlyList<Control> members, bool collapsed, Action<bool>? collapsedChanged)
		{
			// Members are held by reference, so the folded state applies to whatever lanes the
			// caller passed in.
			_members = members;
			_collapsedChanged = collapsedChanged;
			InitializeComponent();

			// Example: 3 members with detail "DMX" gives "3 outputs · DMX".
			var info = members.Count == 1 ? "1 output" : $"{members.Count} outputs";
			GroupNameLabel.Text = name;
			DetailLabel.Text = string.IsNullOrEmpty(detail) ? info : $"{info} · {detail}";
			ToolTip.SetTip(RowWrapper, $"{name}: click to show or hide its outputs");

			// Passing notify: false keeps the caller's callback from firing while the row is still
			// being built; the initial state comes from the caller, so echoing it back would
			// report a change that never happened.
			SetCollapsed(collapsed, notify: false);
		}

		// XAML requires a parameterless constructor.
		public DeviceTimelineGroupRow() : this("Group", "", System.Array.Empty<Control>(), false, null)
		{
		}

		/// <summary>
		/// Flip the lanes' visibility and the header's expand/collapse glyph.
		/// <paramref name="notify"/> controls whether the collapsed-changed callback fires.
		/// </summary>
		public void SetCollapsed(bool collapsed, bool notify = true)
		{
			IsCollapsed = collapsed;

			foreach (var lane in _members) lane.IsVisible = !collapsed;

			ExpandedIcon.IsVisible = !collapsed;
			CollapsedIcon.IsVisible = collapsed;

			if (notify) _collapsedChanged?.Invoke(collapsed);
		}

		private void OnPressed(object? sender, PointerPressedEventArgs e)
		{
			// Only the left button toggles; other buttons fall through unhandled and can reach
			// ancestor handlers.
			if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
			SetCollapsed(!IsCollapsed);
			e.Handled = true;
		}
	}
}
