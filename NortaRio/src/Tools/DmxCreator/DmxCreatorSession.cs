using System;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices;
using NortaRio.Tools.Dmx.Fixtures;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.Tools.DmxCreator;

/// <summary>
/// Fixtures shared by every opening of the DMX Creator — live mode owns
/// Art‑Net universes by claiming tracks in here, so reopening the window keeps
/// controlling them instead of colliding with a second fixture set.
/// </summary>
public sealed class DmxCreatorSession
{
	/// <summary>
	/// The library is supplied by the caller; the session only holds it.
	/// </summary>
	public DmxCreatorSession(FixtureLibrary library) => Library = library;

	public FixtureLibrary Library { get; }

	/// <summary>
	/// Track id → Art‑Net universe, remembered across program add/remove/restore
	/// so undo brings a fixture back exactly where its recorded bytes are.
	/// </summary>
	public Dictionary<string, int> Universes { get; } = [];

	/// <summary>
	/// Where the user's own fixture profiles live, fixed under their LocalApp‑
	/// Data rather than beside the executable so they survive in any install/
	/// publish layout: &lt;LocalAppData&gt;/FentaVel/NortaRio/dmx-fixtures.json.
	/// </summary>
	public static string CustomFixturesFile() => System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"FentaVel", "NortaRio", "dmx-fixtures.json");
}

/// <summary>Adding fixtures from the creator window: profile, label, count &amp; addressing.</summary>
public sealed record AddFixtureRequest(FixtureProfile Profile, string Name, int Count, int StartAddress, bool AllRecordings);
