/*
 * Makes a row control whose TextBlock shows the Text property of its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace NortaRio.Tools.DmxCreator;

public partial class DmxCreatorWindow : Window
{
	/// <summary>
	/// Each call returns a new TextBlock; the binding path is the literal name Text.
	/// </summary>
	private static Control BuildTextRow() =>
		new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding(nameof(TextBlock.Text)),
		};
}
