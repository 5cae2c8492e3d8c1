/*
 * Pairs a file name with its content, both stored as plain strings.
 */
namespace NortaRio
{
    public class ContactFileAttachment
    {
        public string FileName { get; set; }

        public string Data { get; set; }
    }
}
