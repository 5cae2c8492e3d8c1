using System;

namespace NortaRio.Models;

/// <summary>
/// Couldn't open an .abs project, with the project that was requested and why.
/// </summary>
public class ProjectOpenException : Exception
{
    public string FilePath { get; }

    /// <summary>
    /// Keeps the requested path so callers can report it alongside the underlying cause.
    /// </summary>
    public ProjectOpenException(string filePath, Exception innerException)
        : base($"Couldn't open the project at \"{filePath}\"", innerException)
    {
        FilePath = filePath;
    }
}
