namespace LanneVio.Abstractions
{
    /// <summary>
    /// Haritası/host'ten gelen call-home ayarı.
    /// </summary>
    public sealed class LicenseCallHomeSettings
    {
        /// <summary>
        /// Call-home counts as active only when this is set, Mode is not Off and BaseUrl is
        /// non-blank; see IsEnabled.
        /// </summary>
        public bool Enabled { get; set; }
        public LicenseCallHomeMode Mode { get; set; }
        /// <summary>
        /// A null or whitespace value turns call-home off even when Enabled is true.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>İstemci -> server timeout (sn). Default 5.</summary>
        public int VerifyTimeoutSeconds { get; set; } = 5;

        /// <summary>Metadata cache yenileme aralığı (saat). Default 24.</summary>
        public int MetadataRefreshHours { get; set; } = 24;

        /// <summary>Lease cache dosya adı. Default sentinelcore-lease.json.</summary>
        public string LeaseCacheFileName { get; set; } = "sentinelcore-lease.json";

        /// <summary>InstallationId dosya adı. Default installation-id.json.</summary>
        public string InstallationIdFileName { get; set; } = "installation-id.json";

        /// <summary>Helper: call-home aktif mi (state-independent).</summary>
        public bool IsEnabled() => Enabled && Mode != LicenseCallHomeMode.Disabled && !string.IsNullOrWhiteSpace(BaseUrl);
    }
}
