/*
 * Stores, reads and removes named secrets in the platform's secret store, choosing the backend on
 * each call: on Windows each secret is a per-name file of DPAPI-protected UTF-8 bytes, on macOS
 * the security tool with the service name and the secret name as account, and elsewhere
 * secret-tool with service and key attributes. The three public methods catch every exception, log
 * it and report failure as null or false, so a missing tool or file doesn't propagate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NortaRio.Logging;
using NortaRio.Utils;

namespace NortaRio.Services.Secrets;

/// <summary>
/// Keeps small secrets, such as API keys, in the operating system's protected storage: DPAPI on
/// Windows, the Keychain on macOS and the Secret Service (through secret-tool) on Linux.
/// Calls block, so callers run them off the UI thread.
/// </summary>
public static class SecretStore
{
    private const string Service = "NortaRio";

    /// <summary>
    /// On Windows one file per secret name lives here, and the name goes straight into the file
    /// name.
    /// </summary>
    private static readonly string WindowsFolder = Path.Combine(ProgramSettingsUtils.SettingsFolder, "Secrets");

    /// <summary>
    /// The stored secret, or null when there is none or it can't be read.
    /// </summary>
    public static string? Get(string name)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                string file = WindowsFile(name);
                // A missing file means no secret; a decryption failure throws and is logged as a
                // read failure.
                return File.Exists(file) ? Encoding.UTF8.GetString(Dpapi(File.ReadAllBytes(file), protect: false)) : null;
            }
            if (OperatingSystem.IsMacOS())
                return Run("/usr/bin/security", null, "find-generic-password", "-s", Service, "-a", name, "-w");
            return Run("secret-tool", null, "lookup", "service", Service, "key", name);
        }
        catch (Exception e)
        {
            LoggingService.GetLogger().Warning(e, "Couldn't read the secret {Name}", name);
            return null;
        }
    }

    /// <summary>
    /// false when the secret couldn't be kept securely on this computer.
    /// </summary>
    public static bool Set(string name, string value)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(WindowsFolder);
                File.WriteAllBytes(WindowsFile(name), Dpapi(Encoding.UTF8.GetBytes(value), protect: true));
                return true;
            }
            if (OperatingSystem.IsMacOS())
                return Run("/usr/bin/security", null, "add-generic-password", "-U", "-s", Service, "-a", name, "-w", value) != null;
            // secret-tool store reads the secret from stdin, so the value goes in as Run's input
            // rather than as an argument.
            return Run("secret-tool", value, "store", "--label=" + Service + " " + name, "service", Service, "key", name) != null;
        }
        catch (Exception e)
        {
            LoggingService.GetLogger().Warning(e, "Couldn't save the secret {Name}", name);
            return false;
        }
    }

    public static bool Remove(string name)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                File.Delete(WindowsFile(name));
                return true;
            }
            if (OperatingSystem.IsMacOS())
                return Run("/usr/bin/security", null, "delete-generic-password", "-s", Service, "-a", name) != null;
            return Run("secret-tool", null, "clear", "service", Service, "key", name) != null;
        }
        catch (Exception e)
        {
            LoggingService.GetLogger().Warning(e, "Couldn't remove the secret {Name}", name);
            return false;
        }
    }

    private static string WindowsFile(string name) => Path.Combine(WindowsFolder, name + ".bin");

    // runs a tool, handing it the input on stdin; its output without the line end, or null when it failed
    private static string? Run(string tool, string? input, params string[] arguments)
    {
        var start = new ProcessStartInfo(tool)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);

        // Process.Start throws when the tool can't be found, which the public methods catch.
        using var process = Process.Start(start)!;
        if (input != null)
            process.StandardInput.Write(input);
        // Closing stdin is needed even with no input, so a tool that reads it sees the end of
        // input instead of waiting.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        // Waits up to 10 seconds; a timeout or a non-zero exit counts as failure.
        if (!process.WaitForExit(10000) || process.ExitCode != 0)
            return null;
        return output.TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Matches the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    // protects or unprotects bytes for the current Windows user
    private static byte[] Dpapi(byte[] data, bool protect)
    {
        // Pinned so the array keeps a fixed address while the native call reads it.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new DataBlob { Size = data.Length, Data = handle.AddrOfPinnedObject() };
            bool done = protect
                ? CryptProtectData(ref input, Service, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            // A failure, such as data protected by another user, becomes a Win32Exception that Get
            // or Set catch and log.
            if (!done)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            // The output buffer is allocated by the system and has to be freed with LocalFree once
            // it is copied.
            LocalFree(output.Data);
            return result;
        }
        finally
        {
            handle.Free();
        }
    }
}
