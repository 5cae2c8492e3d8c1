/*
 * The version 1 save file: the shared header fields plus the saved program.
 */
namespace NortaRio.SaveFiles.V1
{
    public class SaveFileV1 : NortaRioSaveFile
    {
        public ProgramDataV1 Program { get; set; }
    }
}
