// Stand-in for ProjectHelios.ClientSdk, the maker's client SDK for its crash-report server
// (Project Helios / SC-SentinelCore), which cannot be had here. A small working replacement with
// the members the code calls: it posts each crash report as JSON to api/crash-reports under the
// configured base address.
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ProjectHelios.ClientSdk;
using ProjectHelios.Contracts;

namespace ProjectHelios.ClientSdk
{
    /// <summary>
    /// Sends crash reports to the crash-report server.
    /// </summary>
    public interface IProjectHeliosClientSdk
    {
        Task SendCrashReportAsync(CrashReportRequest request, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Where the server is and which application and tenant the client speaks for.
    /// </summary>
    public sealed class ProjectHeliosClientSdkOptions
    {
        public Uri? BaseAddress { get; set; }
        public string ApplicationId { get; set; } = string.Empty;
        public string? TenantId { get; set; }
    }

    internal sealed class ProjectHeliosClientSdk : IProjectHeliosClientSdk
    {
        private const string _crashReportsRoute = "api/crash-reports";
        private readonly HttpClient _httpClient;

        public ProjectHeliosClientSdk(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task SendCrashReportAsync(CrashReportRequest request, CancellationToken cancellationToken)
        {
            var json = JsonSerializer.Serialize(request);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(_crashReportsRoute, content, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ProjectHeliosClientSdkServiceCollectionExtensions
    {
        /// <summary>
        /// Registers IProjectHeliosClientSdk over a typed HttpClient whose base address is the
        /// configured one.
        /// </summary>
        public static IServiceCollection AddProjectHeliosClientSdk(this IServiceCollection services, Action<ProjectHeliosClientSdkOptions> configure)
        {
            var options = new ProjectHeliosClientSdkOptions();
            configure(options);
            services.AddSingleton(options);
            services.AddHttpClient<IProjectHeliosClientSdk, ProjectHeliosClientSdk>(client => client.BaseAddress = options.BaseAddress);
            return services;
        }
    }
}
