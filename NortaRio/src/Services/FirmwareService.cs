using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using NortaRio.Contracts.Devices;
using NortaRio.Devices;
using NortaRio.Logging;
using NortaRio.Resources;
using NortaRio.Utils;
using Newtonsoft.Json;

namespace NortaRio.Services;

/// <summary>
/// Keeps the firmware a device needs up to date.
/// </summary>
/// <remarks>
/// Newer firmware can be published on the website after a build of the software has shipped.
/// This service downloads that firmware, checks that it really is the file the website meant
/// to publish, and keeps it somewhere the software can reach without the internet.
/// </remarks>
public static class FirmwareService
{
    #region Variables

    private const string ManifestFileName = "firmware.json";

    /// <summary>
    /// The firmware.json that was read off the disk. Kept so that we don't have to touch the
    /// disk each time the software wants to know what firmware a device has.
    /// </summary>
    private static Dictionary<string, CachedFirmware>? _manifest;

    private static readonly object _manifestLock = new();

    private static HttpClient? _client;

    #endregion Variables

    #region Functions

    /// <summary>
    /// Checks the website for firmware that has come out since the software was built.
    /// </summary>
    /// <remarks>
    /// This never throws. Any problem is logged and passed over.
    /// </remarks>
    public static async System.Threading.Tasks.Task CheckForUpdates()
    {
        try
        {
            // The internet check is made once before looping, so an offline machine makes no
            // requests at all.
            if (!EnvironmentUtils.HasInternet)
            {
                await EnvironmentUtils.CheckForInternet();

                if (!EnvironmentUtils.HasInternet)
                {
                    return;
                }
            }

            // Each device is wrapped in its own try, so one failing slug does not stop the others
            // from being checked.
            foreach (IAbyssDevice device in GetKnownDevices())
            {
                try
                {
                    await CheckDevice(device);
                }
                catch (Exception ex)
                {
                    LoggingService.GetLogger().Error(ex, "Failed checking for new {Slug} firmware", device.FirmwareSlug);
                }
            }
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Failed checking for new firmware");
        }
    }

    /// <summary>
    /// Opens the firmware a device should be upgraded with.
    /// </summary>
    /// <returns>The stream, or <see langword="null"/> when there is no firmware for the device.</returns>
    public static Stream? OpenFirmware(IAbyssDevice device)
    {
        try
        {
            /// The downloaded firmware has to be checked before it is trusted, so that a file
            /// that isn't what the website published is never sent to the hardware.
            if (TryReadUsableCache(device, out _, out byte[]? data) && data is not null)
            {
                return new MemoryStream(data);
            }
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Failed reading downloaded {Slug} firmware, using the bundled firmware instead", device.FirmwareSlug);
        }

        try
        {
            /// The firmware that was shipped with the software is used when nothing newer was
            /// downloaded, so a device can be updated without an internet connection.
            return ProgramUtils.GetEmbeddedResourceStream($"Firmware/{device.FirmwareName}");
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "This build has no firmware for {Slug}", device.FirmwareSlug);

            return null;
        }
    }

    /// <summary>
    /// The firmware version a device can be upgraded to.
    /// </summary>
    public static int GetAvailableVersion(IAbyssDevice device)
    {
        try
        {
            // When there is no usable download, the value already on the device is returned
            // unchanged. A download with a non-numeric version is also left out.
            if (TryReadUsableCache(device, out CachedFirmware? entry, out _)
                && int.TryParse(entry!.Version, out int version))
            {
                // Writing back to the device means later reads of LatestFirmwareVersion see the
                // downloaded version even without calling this method.
                device.LatestFirmwareVersion = version;
            }
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Failed reading the downloaded {Slug} firmware version", device.FirmwareSlug);
        }

        return device.LatestFirmwareVersion;
    }

    /// <summary>
    /// The firmware that the website has published, without downloading it.
    /// </summary>
    /// <returns>The published firmware, or <see langword="null"/> when the website can't be reached.</returns>
    public static async System.Threading.Tasks.Task<PublishedFirmware?> GetPublishedAsync(string slug)
    {
        try
        {
            if (!EnvironmentUtils.HasInternet)
            {
                if (!await EnvironmentUtils.CheckForInternet())
                {
                    return null;
                }
            }

            LatestFirmware? latest = await GetLatestVersion(slug);

            // A release without a hash is never offered, because DownloadAsync would have nothing
            // to check the file against. HashesMatch returns false for an empty hash.
            if (latest is null || string.IsNullOrWhiteSpace(latest.Sha256) || !int.TryParse(latest.Version, out int version))
            {
                return null;
            }

            return new PublishedFirmware(slug, version, latest.Sha256, DownloadUrl(slug, latest));
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Failed checking the website for {Slug} firmware", slug);

            return null;
        }
    }

    /// <summary>
    /// Downloads a firmware and checks it against the hash that the website published for it.
    /// </summary>
    /// <exception cref="InvalidDataException">The file downloaded isn't what the website described.</exception>
    public static async System.Threading.Tasks.Task<byte[]> DownloadAsync(PublishedFirmware firmware)
    {
        byte[] data = await GetClient().GetByteArrayAsync(firmware.DownloadUrl);

        // The download is rejected when the hash differs. Case and surrounding spaces are ignored,
        // so "ABC " and "abc" count as equal.
        if (!HashesMatch(Sha256(data), firmware.Sha256))
        {
            throw new InvalidDataException($"The {firmware.Slug} firmware that downloaded doesn't match what the website described, so it wasn't used. Try again.");
        }

        return data;
    }

    /// <summary>
    /// A download link given by the server wins. Otherwise the standard download address for the
    /// slug is built.
    /// </summary>
    private static string DownloadUrl(string slug, LatestFirmware latest)
    {
        if (!string.IsNullOrWhiteSpace(latest.DownloadUrl))
        {
            return latest.DownloadUrl;
        }

        return $"{WhiteLabel.FirmwareURL}/{slug}/download";
    }

    /// <summary>
    /// Checks what the website says a device should be running, and downloads the firmware when
    /// that differs from what the software is currently using.
    /// </summary>
    private static async System.Threading.Tasks.Task CheckDevice(IAbyssDevice device)
    {
        LatestFirmware? latest = await GetLatestVersion(device.FirmwareSlug);

        if (latest is null || string.IsNullOrWhiteSpace(latest.Sha256))
        {
            return;
        }

        if (!int.TryParse(latest.Version, out int version))
        {
            LoggingService.GetLogger().Warning("Ignoring the {Slug} firmware version '{Version}' because it is not a whole number", device.FirmwareSlug, latest.Version);

            return;
        }

        // The comparison is made against whatever would be sent right now: the checked download if
        // there is one, otherwise the bundled firmware. A server whose release equals the bundled
        // file never triggers a download. A differing hash downloads even when the version number
        // is lower.
        if (HashesMatch(latest.Sha256, GetCurrentSha256(device)))
        {
            return;
        }

        byte[] data = await GetClient().GetByteArrayAsync(DownloadUrl(device.FirmwareSlug, latest));
        string hash = Sha256(data);

        if (!HashesMatch(hash, latest.Sha256))
        {
            LoggingService.GetLogger().Warning("Downloaded {Slug} firmware hashed {Downloaded} but the server reported {Expected}, discarding it", device.FirmwareSlug, hash, latest.Sha256);

            return;
        }

        StoreFirmware(device, latest, data, hash);

        LoggingService.GetLogger().Information("Updated the {Product} firmware to version {Version} ({Hash})", device.ProductName, latest.Version, hash);
    }

    private static async System.Threading.Tasks.Task<LatestFirmware?> GetLatestVersion(string slug)
    {
        // The response body is read only on success. Any other status returns null, and the caller
        // then keeps the current firmware.
        HttpResponseMessage response = await GetClient().GetAsync($"{WhiteLabel.FirmwareURL}/{slug}/latest");

        /// Any answer but success leaves the current firmware in use.
        if (!response.IsSuccessStatusCode)
        {
            LoggingService.GetLogger().Information("The firmware server answered {Status} for {Slug}, keeping the current firmware", (int)response.StatusCode, slug);

            return null;
        }

        string json = await response.Content.ReadAsStringAsync();

        // This can return null for an empty body. Fields the server leaves out keep their
        // empty-string defaults.
        return JsonConvert.DeserializeObject<LatestFirmware>(json);
    }

    /// <summary>
    /// Keeps a downloaded firmware.
    /// </summary>
    private static void StoreFirmware(IAbyssDevice device, LatestFirmware latest, byte[] data, string hash)
    {
        string directory = GetCacheDirectory();
        string path = Path.Combine(directory, device.FirmwareName);
        string temporaryPath = $"{path}.download";

        /// The firmware is written to a temporary file first, so that a device that is
        /// being upgraded at the exact moment that a new firmware downloads is never sent
        /// a file that is still being written.
        File.WriteAllBytes(temporaryPath, data);

        // File.Move with overwrite replaces the finished file in one step, so a reader opening the
        // path sees either the old firmware or the new one, never a partial write. The temporary
        // name sits beside the target so both are in the same directory.
        File.Move(temporaryPath, path, overwrite: true);

        // The manifest is changed only after the file is in place. If the move throws, the
        // manifest still describes the previous file, and that file still passes its hash check.
        lock (_manifestLock)
        {
            Dictionary<string, CachedFirmware> manifest = LoadManifest();

            // The recorded hash is the one computed from the bytes just written, not the one the
            // server sent. The two are already known to match apart from case and surrounding
            // spaces, and this keeps the stored value lower case.
            manifest[device.FirmwareSlug] = new CachedFirmware
            {
                FileName = device.FirmwareName,
                Version = latest.Version,
                Sha256 = hash,
                DownloadedUtc = DateTime.UtcNow
            };

            SaveManifest(manifest);
        }
    }

    /// <summary>
    /// Reads the firmware that was downloaded, provided that it's still the file the
    /// website published.
    /// </summary>
    private static bool TryReadUsableCache(IAbyssDevice device, out CachedFirmware? entry, out byte[]? data)
    {
        entry = null;
        data = null;

        CachedFirmware? cached;

        // Only the manifest lookup is held under the lock. Reading and hashing the file happen
        // outside it, so a slow disk never blocks StoreFirmware from other callers.
        lock (_manifestLock)
        {
            if (!LoadManifest().TryGetValue(device.FirmwareSlug, out cached)
                || cached is null
                || string.IsNullOrWhiteSpace(cached.Sha256))
            {
                return false;
            }
        }

        // A cached entry whose version is not a whole number is treated as absent. This keeps
        // OpenFirmware and GetAvailableVersion agreeing on whether the download is used.
        if (!int.TryParse(cached.Version, out _))
        {
            return false;
        }

        // Older or hand-edited manifest entries may have an empty FileName, so the device's own
        // firmware name is used in its place.
        string path = Path.Combine(GetCacheDirectory(), string.IsNullOrWhiteSpace(cached.FileName) ? device.FirmwareName : cached.FileName);

        if (!File.Exists(path))
        {
            return false;
        }

        byte[] bytes = File.ReadAllBytes(path);
        string hash = Sha256(bytes);

        // The file is hashed again on every read, not only at download time. The bytes returned
        // are exactly the bytes that were checked, because they are read once and reused.
        if (!HashesMatch(hash, cached.Sha256))
        {
            /// Something changed the file after it was downloaded, so it can't be trusted,
            /// and the built-in firmware is used instead.
            LoggingService.GetLogger().Warning("Downloaded {Slug} firmware hashed {Actual} but was recorded as {Expected}, using the bundled firmware instead", device.FirmwareSlug, hash, cached.Sha256);

            return false;
        }

        entry = cached;
        data = bytes;

        return true;
    }

    private static string GetCurrentSha256(IAbyssDevice device)
    {
        if (TryReadUsableCache(device, out _, out byte[]? data) && data is not null)
        {
            return Sha256(data);
        }

        // This throws when the build has no bundled firmware for the device. CheckForUpdates
        // catches that per device, so the device is skipped rather than downloading.
        return Sha256(ProgramUtils.GetEmbeddedResourceBytes($"Firmware/{device.FirmwareName}"));
    }

    private static IEnumerable<IAbyssDevice> GetKnownDevices()
    {
        foreach ((int VendorID, Type Device) hardware in HardwareFactory.AvailableHardware)
        {
            // An empty string is passed as the second argument only to get an instance that can
            // report its firmware slug and name. Types that return null or have no slug are
            // skipped.
            IAbyssDevice? device = HardwareFactory.GetHardware(hardware.VendorID, string.Empty);

            if (device is not null && !string.IsNullOrWhiteSpace(device.FirmwareSlug))
            {
                yield return device;
            }
        }
    }

    #region Manifest

    private static Dictionary<string, CachedFirmware> LoadManifest()
    {
        if (_manifest is not null)
        {
            return _manifest;
        }

        // The empty dictionary is assigned before reading, so a missing or unreadable file still
        // leaves a usable cache. The file is then never read again for the life of the process.
        _manifest = new Dictionary<string, CachedFirmware>(StringComparer.OrdinalIgnoreCase);

        try
        {
            string path = Path.Combine(GetCacheDirectory(), ManifestFileName);

            if (File.Exists(path))
            {
                Dictionary<string, CachedFirmware>? saved = JsonConvert.DeserializeObject<Dictionary<string, CachedFirmware>>(File.ReadAllText(path));

                if (saved is not null)
                {
                    // The copy is made because the deserialised dictionary compares keys
                    // case-sensitively. Slugs are looked up ignoring case.
                    _manifest = new Dictionary<string, CachedFirmware>(saved, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Failed to load the downloaded firmware manifest");
        }

        return _manifest;
    }

    private static void SaveManifest(Dictionary<string, CachedFirmware> manifest)
    {
        try
        {
            string path = Path.Combine(GetCacheDirectory(), ManifestFileName);

            File.WriteAllText(path, JsonConvert.SerializeObject(manifest));

            // The in-memory copy is replaced only after the write succeeds.
            _manifest = manifest;
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Failed to save the downloaded firmware manifest");
        }
    }

    /// <summary>
    /// The directory is created on demand, so every caller can write into it without checking
    /// first.
    /// </summary>
    private static string GetCacheDirectory()
    {
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            WhiteLabel.Company,
            WhiteLabel.ProductName,
            "Firmware");

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return directory;
    }

    #endregion Manifest

    /// <summary>
    /// One client is shared for all firmware requests. The 30 second timeout bounds each request,
    /// and the User-Agent carries the product name and version.
    /// </summary>
    private static HttpClient GetClient()
    {
        if (_client is null)
        {
            _client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            _client.DefaultRequestHeaders.Add("User-Agent", $"{WhiteLabel.ProductName}/{ProgramUtils.GetVersion()}");
        }

        return _client;
    }

    /// <summary>
    /// The hex string is made lower case so stored hashes have one form.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Two empty hashes never match, so a missing hash can't pass for a checked file.
    /// </summary>
    private static bool HashesMatch(string left, string right) => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    #endregion Functions

    #region Types

    public sealed record PublishedFirmware(string Slug, int Version, string Sha256, string DownloadUrl);

    private sealed class LatestFirmware
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; } = "";
    }

    private sealed class CachedFirmware
    {
        public string FileName { get; set; } = "";

        public string Version { get; set; } = "";

        public string Sha256 { get; set; } = "";

        public DateTime DownloadedUtc { get; set; }
    }

    #endregion Types
}
