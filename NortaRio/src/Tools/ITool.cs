using System.Threading.Tasks;

namespace NortaRio.Tools;

// a utility the studio can open against the current program
public interface ITool
{
	// identifies the tool
	string Id { get; }

	// the header shown for the tool in the Tools menu
	string MenuHeader { get; }

	// a short line describing the tool
	string Description { get; }

	// opens the tool against the given environment
	Task OpenAsync( IToolHost host );
}
