/*
 * Declares a public class in the save-file namespace that has no members.
 */
namespace NortaRio.SaveFiles
{
    public class SaveFileMigrationService
    {
    }
}
