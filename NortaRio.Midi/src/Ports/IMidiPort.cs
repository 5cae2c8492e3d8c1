/*
 * A disposable open port that sends raw messages and raises events for received bytes and for
 * failures.
 */
namespace NortaRio.Midi.Ports;

public interface IMidiPort : IDisposable
{
    string Name { get; }
    event Action<byte[]> Received;
    event Action<Exception> Failed;
    void Send(byte[] message);
}
