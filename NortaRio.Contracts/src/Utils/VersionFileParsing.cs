/*
 * Reads a whole text file and matches it against a regex template, returning each group of the
 * first match by name. A missing file, a failed match or any exception while reading gives an
 * empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace NortaRio.Contracts.Utils
{
    public static class VersionFileParsing
    {
        public static Dictionary<string, string> Parse(string template, string filePath)
        {
            var result = new Dictionary<string, string>();
            
            if (!File.Exists(filePath)) return result;

            try
            {
                // FileShare.ReadWrite lets the file be opened even while another process has it
                // open for writing.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(fs))
                {
                    string content = reader.ReadToEnd();
                    // IgnorePatternWhitespace means literal spaces in the template must be
                    // escaped. Multiline makes ^ and $ match at each line.
                    var match = Regex.Match(content, template, RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);

                    if (!match.Success) return result;
                    foreach(Group group in match.Groups)
                    {
                        // Group 0, the whole match, is included under the name "0", and unnamed
                        // groups appear under their numbers.
                        result.Add(group.Name, group.Value);
                    }
                }
            }
            catch (Exception)
            {
                return result;
            }
            return result;
        }
        
    }
}
