using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using NuGet.Versioning;

namespace LanneVio.Updater
{
    /// <summary>
    /// Downloads one file over HTTPS and checks its SHA-256 against a caller-supplied hex digest.
    /// </summary>
    public class CustomDomainUpdater
    {
        // We use a static HttpClient instance for efficiency
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Downloads a file from a custom domain and verifies its hash.
        /// </summary>
        public static async Task UpdateCustomDomainAsync(string url, string expectedSha256, string destPath)
        {
            // Failures, including a hash mismatch, are traced and rethrown, so the task fails
            // and the caller can report it.
            try
            {
                if (!IsHttpsUrl(url))
                    throw new InvalidOperationException("Update URL must use https.");

                Trace.TraceInformation($"Downloading from {url}...");

                // This single call downloads the file and verifies the hash simultaneously.
                string result = await CustomUpdateChecker.DownloadWithSha256Async(_httpClient, url, expectedSha256, destPath);

                Trace.TraceInformation($"File downloaded and verified: {result}");
            }
            catch (Exception ex)
            {
                Trace.TraceInformation($"Error: {ex.Message}");
                throw;
            }
        }

        private static bool IsHttpsUrl(string url)
            => Uri.TryCreate(url, UriKind.Absolute, out var u) && string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }
}
