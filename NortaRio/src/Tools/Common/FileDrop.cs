/*
 * Helpers for drag-and-drop handlers: check whether the drag carries files, show a copy or a
 * "none" cursor to match, and collect the dropped files' local paths.
 */
using System.Linq;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace NortaRio.Tools.Common
{
    public static class FileDrop
    {
        public static bool HasFiles(Avalonia.Input.DragEventArgs e)
            => e.DataTransfer.Contains(DataFormat.File);

        public static void ShowEffect(Avalonia.Input.DragEventArgs e)
            => e.DragEffects = HasFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;

        /// <summary>
        /// Files with no local path are skipped by OfType, and a null file list gives an empty
        /// list.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> LocalPaths(Avalonia.Input.DragEventArgs e)
            => e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList() ?? new();
    }
}
