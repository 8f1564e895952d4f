/*
 * Fetches the latest GitHub release through one shared HttpClient, parses its tag as a version,
 * checks that its page link is the expected one, and compares that version with the running
 * assembly's. CheckAsync throws on HTTP failure, a missing property, an unparsable tag or an
 * unexpected link instead of returning a partial result.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace VallaNex
{
    public static class UpdateCheckerService
    {
        /// <summary>
        /// Built once and shared, so the headers set in CreateClient apply to every request.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();

        private static HttpClient CreateClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(12)
            };

            // The GitHub API refuses requests that have no User-Agent header.
            client.DefaultRequestHeaders.UserAgent.Add(
                new System.Net.Http.Headers.ProductInfoHeaderValue("VallaNex", "1.3"));

            client.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.github+json"));

            return client;
        }

        public static async Task<UpdateCheckResult> CheckAsync()
        {
            // An unversioned assembly falls back to 0.0.0, so any valid release counts as newer.
            var current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);

            using var response = await Client.GetAsync(
                "https://api.github.com/repos/amaazbots/VallaNex/releases/latest");

            response.EnsureSuccessStatusCode();

            await using var data = await response.Content.ReadAsStreamAsync();
            using var json = await JsonDocument.ParseAsync(data);
            var root = json.RootElement;

            var tagName = root.GetProperty("tag_name").GetString() ?? "";
            // For example, "v1.4.0" becomes "1.4.0".
            var tagText = tagName.TrimStart('v', 'V');

            if (!Version.TryParse(tagText, out var latest))
                throw new InvalidOperationException("Latest GitHub release has an invalid version tag.");

            var releaseUrl = root.GetProperty("html_url").GetString() ?? "";

            // Accepts only an absolute https link on github.com under this project's releases
            // path, matched case-insensitively.
            if (!Uri.TryCreate(releaseUrl, UriKind.Absolute, out var releaseUri) ||
                releaseUri.Scheme != Uri.UriSchemeHttps ||
                !releaseUri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase) ||
                !releaseUri.AbsolutePath.StartsWith("/amaazbots/VallaNex/releases/", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Latest release URL was not recognized.");
            }

            return new UpdateCheckResult(
                current,
                latest,
                releaseUrl,
                latest.CompareTo(current) > 0);
        }
    }
}
