/*
 * Groups the program's user-level settings: user details, beta opt-in, a version to skip, and the
 * main window's placement. Every nested object starts non-null.
 */
namespace NortaRio.Contracts.ProgramSettings
{
    public class ProgramSettings
    {
        public ProgramUserInformation User { get; set; } = new ProgramUserInformation();
        public bool GetBetaFeatures { get; set; }
        public string SkipVersion { get; set; } = "";
        public WindowSettings Window { get; set; } = new WindowSettings();
    }

    public class ProgramUserInformation
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
    }

    public class WindowSettings
    {
        /// <summary>
        /// Left and Top start at -1, while the size starts at 1200 by 900 and not maximized.
        /// </summary>
        public double Left { get; set; } = -1;
        public double Top { get; set; } = -1;
        public double Width { get; set; } = 1200;
        public double Height { get; set; } = 900;
        public bool IsMaximized { get; set; } = false;
    }
}
