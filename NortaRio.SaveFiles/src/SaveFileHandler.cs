using NortaRio.SaveFiles.V1;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NortaRio.SaveFiles
{
    public static class SaveFileHandler 
    {
        /// <summary>
        /// Replaces any existing file at the path with freshly compressed JSON. The data is written
        /// to a ".saving" file first and moved into place; with copyResources the previous file is
        /// kept at GetBackupPath(path) if it can be read, so a damaged one never replaces the backup.
        /// </summary>
        public static void SaveTo(string path, SaveFileV1 saveData, bool copyResources = false)
        {
            string temp = path + ".saving";
            File.WriteAllBytes(temp, GetBytes(saveData));

            if (copyResources && File.Exists(path) && CanLoad(path))
            {
                File.Move(path, GetBackupPath(path), true);
            }

            File.Move(temp, path, true);
        }

        private static bool CanLoad(string path)
        {
            try { return LoadFrom(path) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Where SaveTo keeps the previous version of a project.
        /// </summary>
        public static string GetBackupPath(string path) => path + ".bak";

        public static byte[] GetBytes(SaveFileV1 saveData)
        {
            using var ms = new MemoryStream();
            // leaveOpen is true so the memory stream survives disposal of the gzip stream.
            using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
            using (var writer = new StreamWriter(gz, new UTF8Encoding(false)))
            {
                JsonSerializer serializer = JsonSerializer.CreateDefault();

                // Closing this block flushes the gzip footer; ToArray must run after it or the
                // data is truncated.
                serializer.Serialize(writer, saveData);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Returns null when the file holds JSON null; bytes that are not gzip make decompression
        /// throw.
        /// </summary>
        public static SaveFileV1? LoadFrom(string path)
        {
            using var file = File.OpenRead(path);
            using var gz = new GZipStream(file, CompressionMode.Decompress);
            using var reader = new StreamReader(gz, Encoding.UTF8);
            using var jsonReader = new JsonTextReader(reader);

            JsonSerializer serializer = JsonSerializer.CreateDefault();
            return serializer.Deserialize<SaveFileV1>(jsonReader);
        }
    }
}
