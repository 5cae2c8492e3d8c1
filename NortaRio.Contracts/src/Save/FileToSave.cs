/*
 * Pairs a file name and path with a stream holding the contents to write.
 */
using System.IO;

namespace NortaRio.Contracts.Save
{
    public class FileToSave
    {
        public string? Name { get; set; }
        public string? Path { get; set; }
        public Stream? Contents { get; set; }
    }
}
