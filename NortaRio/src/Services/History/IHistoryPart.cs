namespace NortaRio.Services.History;

// one independently undoable region of the imported program
public interface IHistoryPart
{
	// captures the part's current state
	IHistoryPart CaptureNow();

	// puts the part back to its captured state
	void Restore();
}
