/*
 * Makes the running executable the handler for the product's project extension by writing per-user
 * class entries to the Windows registry, and deletes them again. Both public methods build the
 * ProgId the same way, so removal finds what registration wrote; for example "NortaRio" gives
 * "NortaRio.Project". Registration maps the extension to the ProgId, gives the ProgId an open
 * command and icon, adds an Applications entry for the executable, and then tells the shell that
 * associations changed. Failures are caught and written to the console instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NortaRio.Resources;

public static class FileAssociationManager
{
    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    
    public static void RegisterFileAssociations()
    {
        // The path of the running executable is used both as the command to launch and as the icon
        // source.
        var processFilePath = Process.GetCurrentProcess().MainModule!.FileName;
        RegisterWindowsFileAssociation(WhiteLabel.FileExtension, WhiteLabel.ProductName.Replace(" ", string.Empty) + ".Project", WhiteLabel.ProductName, WhiteLabel.ProductName + " Project", processFilePath, processFilePath);
    }
    
    public static void RemoveFileAssociations()
    {
        var processFilePath = Process.GetCurrentProcess().MainModule!.FileName;
        RemoveWindowsFileAssociation(WhiteLabel.FileExtension, WhiteLabel.ProductName.Replace(" ", string.Empty) + ".Project", processFilePath);
    }
    
    private static void RegisterWindowsFileAssociation(string extension, string progId, string programName, string description, string executablePath, string iconPath)
    {
        try
        {
            // Accepts the extension with or without its leading dot, so both "abs" and ".abs"
            // become ".abs".
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            // Create extension -> ProgId mapping
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}"))
            {
                // The key's default value names the ProgId that opens this extension.
                key.SetValue("", progId);
            }

            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}\OpenWithProgids"))
            {
                // An empty value of kind None is enough to list the ProgId as an "Open with"
                // choice.
                key.SetValue(progId, new byte[0], RegistryValueKind.None);
            }

            // Create ProgId with command and icon
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
            {
                key.SetValue("", description);
            }

            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}\shell\open\command"))
            {
                // Quoting "%1" passes a file path that contains spaces as one argument.
                key.SetValue("", $"\"{executablePath}\" \"%1\"");
            }

            if (!string.IsNullOrEmpty(iconPath))
            {
                using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}\DefaultIcon"))
                {
                    key.SetValue("", iconPath);
                }
            }
                
            // This key is named only by the executable's file name, for example "NortaRio.exe",
            // not by its full path.
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\Applications\{Path.GetFileName(executablePath)}"))
            {
                key.SetValue("", programName);
                key.SetValue("FriendlyAppName", programName);
            }
    
            // Create Applications entry with command
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\Applications\{Path.GetFileName(executablePath)}\shell\open\command"))
            {
                key.SetValue("", $"\"{executablePath}\" \"%1\"");
            }
                
            // Applications\ProgId link
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\Applications\{Path.GetFileName(executablePath)}\SupportedTypes"))
            {
                key.SetValue(extension, string.Empty);
            }

            // Notify the system of association changes
            SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED
        }
        catch (Exception ex)
        {
            // An exception skips every later step, so keys written before it stay in place.
            Console.WriteLine($"Failed to register file association: {ex.Message}");
        }
    }

    private static void RemoveWindowsFileAssociation(string extension, string progId, string executablePath)
    {
        try
        {
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            var fileName = Path.GetFileName(executablePath);

            // Remove user-scope registry entries
            try
            {
                // Passing false makes a missing key no error, and each delete has its own catch so
                // one failure doesn't stop the rest.
                Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{extension}", false);
            }
            catch { }

            try
            {
                Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{progId}", false);
            }
            catch { }

            try
            {
                Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\Applications\{fileName}", false);
            }
            catch { }

            // Notify the system of association changes
            SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED

            // This is printed even if one of the deletes above failed silently.
            Console.WriteLine($"Successfully removed file association for {extension}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to remove file association: {ex.Message}");
        }
    }
}
