namespace LanneVio.Abstractions
{
    /// <summary>
    /// Process-wide license context holder.
    /// </summary>
    public sealed class LicenseContextHolder
    {
        /// <summary>
        /// Active license context.
        /// </summary>
        public ILicenseContext? Context { get; set; }
    }
}
