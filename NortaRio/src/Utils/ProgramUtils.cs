using System.Reflection;
using Velopack;
using Velopack.Locators;

namespace NortaRio.Utils
{
    public static class ProgramUtils
    {
        public static string OpenedProgram { get; set; } = "in-memory";

        /// <summary>
        /// Gets the nicer more user friendly version by cutting off the -build and -beta suffix.
        /// </summary>
        public static string GetVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Drops anything after '+', such as build metadata, then strips the suffixes, so
            // "1.2.3-beta+abc" becomes "1.2.3".
            return WipeBuild(informational.Split("+")[0]);
        }

        public static string GetVersionForDisplay()
        {
            string version = GetVersion();
            return "v" + version;
        }

        public static bool IsBeta()
        {
            IVelopackLocator locator = VelopackLocator.Current;
            // A missing channel, as when no Velopack install is present, counts as beta.
            return locator.Channel == null || locator.Channel.Contains("-beta");
        }

        public static string GetVelopackVersion()
        {
            IVelopackLocator locator = VelopackLocator.Current;
            return locator.CurrentlyInstalledVersion.ToString();
        }

        public static string WipeBuild(string v)
        {
            // Removes every occurrence, not just a trailing suffix.
            return v.Replace("-build", "").Replace("-beta", "");
        }

        /// <summary>
        /// Gets a stream for an embedded resource by its relative path from the assembly root.
        /// </summary>
        /// <param name="resourceName">Path relative to assembly root (e.g., "Assets/Firmware/Atlas/atlas.7.bin")</param>
        /// <returns>A stream for the embedded resource</returns>
        /// <exception cref="FileNotFoundException">Thrown when the resource is not found</exception>
        public static Stream GetEmbeddedResourceStream(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string assemblyName = assembly.GetName().Name;

            // Convert file path format to embedded resource format
            // e.g., "Assets/Firmware/Atlas/file.bin" -> "Firmware.Atlas.file.bin"
            string convertedName = resourceName.Replace('/', '.').Replace('\\', '.');
            string fullResourceName = assemblyName + "." + convertedName;

            Stream stream = assembly.GetManifestResourceStream(fullResourceName);
            if (stream == null)
            {
                throw new FileNotFoundException($"Embedded resource '{resourceName}' not found");
            }

            return stream;
        }

        /// <summary>
        /// Gets the full file content of an embedded resource as a byte array.
        /// </summary>
        /// <param name="resourceName">Path relative to assembly root</param>
        /// <returns>Byte array containing the resource content</returns>
        public static byte[] GetEmbeddedResourceBytes(string resourceName)
        {
            using Stream stream = GetEmbeddedResourceStream(resourceName);
            if (stream == null)
            {
                throw new FileNotFoundException($"Embedded resource '{resourceName}' not found");
            }
            using MemoryStream ms = new();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Gets the namespace of the calling assembly.
        /// </summary>
        static string GetCallingNamespace([System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "")
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return assembly.GetName().Name ?? "";
        }

    }
}
