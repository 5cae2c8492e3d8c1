using System.Collections.Generic;

namespace NortaRio.Tools
{
    /// <summary>
    /// The app's bundled tools; order is the Tools menu order.
    /// </summary>
    public static class ToolRegistry
    {
        /// <summary>
        /// All registered tools in menu order.
        /// </summary>
        public static IReadOnlyList<ITool> All { get; } =
        [
            new SoundEditor.SoundEditorTool(),
            new DmxCreator.DmxCreatorTool(),
        ];
    }
}
