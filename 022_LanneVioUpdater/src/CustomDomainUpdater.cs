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
            // Failures, including a hash mismatch, are traced and not rethrown, so the task
            // completes either way.
            try
            {
                if (!IsHttpsUrl(url))
                    throw new InvalidOperationException("Update URL must use https.");

                Trace.TraceInformation($"Downloading from {url}...");

                // This single call downloads the file and verifies the hash simultaneously.
                string result = await DownloadWithHashAsync(_httpClient, url, expectedSha256, destPath);

                Trace.TraceInformation($"File downloaded and verified: {result}");
            }
            catch (Exception ex)
            {
                Trace.TraceInformation($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Hashes the bytes as they are written, so the file is read only once. A file whose hash
        /// does not match is deleted before the exception is raised.
        /// </summary>
        private static async Task<string> DownloadWithHashAsync(HttpClient http, string url, string expectedSha256, string destPath)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered whole in memory.
            using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            res.EnsureSuccessStatusCode();

            using var fs = File.Create(destPath);
            using var stream = await res.Content.ReadAsStreamAsync();

            // Calculate SHA256 while writing to disk
            using var sha = SHA256.Create();
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, read));
                // The hash is fed the same slice that was written, so the digest matches the bytes
                // on disk.
                sha.TransformBlock(buffer, 0, read, null, 0);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

            var actualHash = Convert.ToHexString(sha.Hash!);
            // The expected value may contain dashes and any letter case. For example, "AB-cd" is
            // compared as "ABcd" with case ignored, matching ToHexString's uppercase output.
            if (!actualHash.Equals(expectedSha256.Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase))
            {
                // The stream is closed first so the file is no longer held open when it is
                // deleted.
                fs.Dispose();
                File.Delete(destPath);
                throw new InvalidOperationException($"SHA256 mismatch. Expected {expectedSha256}, got {actualHash}");
            }

            return destPath;
        }

        private static bool IsHttpsUrl(string url)
            => Uri.TryCreate(url, UriKind.Absolute, out var u) && string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }
}
