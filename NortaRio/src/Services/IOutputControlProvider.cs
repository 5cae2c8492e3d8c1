using System;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Services;

// a program kind's way to drive its physical outputs from the graphical editor
public interface IOutputControlProvider
{
	// the name shown for the provider
	string Name { get; }

	// the hint drawn while a button waits to be assigned a control
	string Prompt { get; }

	// whether outputs can currently be assigned a control
	bool CanAssign { get; }

	// the text describing what already drives an output
	string Describe( OutputInfo output );

	// removes any assignment already made to an output
	void Clear( OutputInfo output );

	// binds the control the user activates next to the assignment; disposing releases it
	IDisposable Listen( OutputAssignment assignment );

	// an empty tab for the given program
	RecordingPadTab CreateTab( AbyssProgram program );
}
