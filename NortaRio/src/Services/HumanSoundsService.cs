using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using NortaRio.Logging;
using NortaRio.Resources;
using Newtonsoft.Json;

namespace NortaRio.Services;

/// <summary>
/// A company that puts out sounds made by people, as listed at
/// <see cref="WhiteLabel.HumanSoundsURL"/>.
/// </summary>
public sealed record SoundCompany(string Company, string Email, string Website)
{
    /// <summary>
    /// An address without '@' is treated as no address, so EmailUri is only built for strings that
    /// have one.
    /// </summary>
    public bool HasEmail => !string.IsNullOrEmpty(Email) && Email.Contains('@');

    public bool HasWebsite => !string.IsNullOrEmpty(Website);

    public Uri? EmailUri => HasEmail ? new Uri($"mailto:{Email}") : null;

    /// <summary>
    /// WebsiteUri relies on Website already being an absolute http or https address, which Parse
    /// guarantees for lists it builds.
    /// </summary>
    public Uri? WebsiteUri => HasWebsite ? new Uri(Website) : null;
}

/// <summary>
/// Where the companies that are part of the Find a Human program can be reached, so that
/// somebody who wants to hear from a person instead of a machine isn't left to search for them.
/// </summary>
public static class HumanSoundsService
{
    #region Variables

    private static IReadOnlyList<SoundCompany>? _companies;

    private static readonly SemaphoreSlim _loading = new(1, 1);

    #endregion Variables

    #region Functions

    public static IReadOnlyList<SoundCompany> Companies => _companies ?? [];

    /// <summary>
    /// Gets the companies from the website.
    /// </summary>
    /// <remarks>
    /// This never throws. A list that loaded is kept, so the website is only asked again
    /// after a failure.
    /// </remarks>
    public static async System.Threading.Tasks.Task<IReadOnlyList<SoundCompany>> LoadAsync()
    {
        // The list is checked first without taking the semaphore, so calls after a successful load
        // return at once.
        if (_companies is not null)
        {
            return _companies;
        }

        await _loading.WaitAsync();

        try
        {
            // The check is repeated inside the semaphore because another caller may have finished
            // loading while this one waited.
            if (_companies is not null)
            {
                return _companies;
            }

            using HttpClient client = new()
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            string json = await client.GetStringAsync(WhiteLabel.HumanSoundsURL);

            _companies = Parse(json);

            return _companies;
        }
        catch (Exception ex)
        {
            /// Nothing is cached when it fails, so the next time the list is asked for it
            /// tries again.
            LoggingService.GetLogger().Warning(ex, "Couldn't download the Find a Human list");

            // After a failure this returns the empty list, or a list loaded earlier, never null.
            return Companies;
        }
        finally
        {
            _loading.Release();
        }
    }

    /// <summary>
    /// Builds the list from the website's response.
    /// </summary>
    internal static IReadOnlyList<SoundCompany> Parse(string json)
    {
        // A body of "null" deserialises to null and becomes an empty list.
        List<SoundCompany> companies = JsonConvert.DeserializeObject<List<SoundCompany>>(json) ?? [];

        /// The 'Website' is a plain link when it is shown and empty when it isn't, so
        /// anything that isn't a web address is treated the same as being left out.
        /// A company without a name has nothing to show and is left out.
        return companies
            .Where(c => !string.IsNullOrWhiteSpace(c?.Company))
            .Select(c => new SoundCompany(c.Company.Trim(), CleanEmail(c.Email), CleanWebsite(c.Website)))
            .ToList();
    }

    private static string? CleanEmail(string? email)
    {
        email = email?.Trim();

        return email;
    }

    private static string? CleanWebsite(string? website)
    {
        website = website?.Trim();

        // Only absolute http and https addresses are kept. Relative paths and other schemes, such
        // as mailto or javascript, become null.
        return Uri.TryCreate(website, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri.ToString()
                : null;
    }

    #endregion Functions
}
