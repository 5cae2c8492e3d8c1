/*
 * Lists input and output port names and opens a port, where the output name may be null.
 */
namespace NortaRio.Midi.Ports;

public interface IMidiBackend
{
    IReadOnlyList<string> Inputs();
    IReadOnlyList<string> Outputs();
    IMidiPort Open(string input, string? output);
}
