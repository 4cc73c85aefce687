using LanneVio.SharedResources;
using System.Globalization;
using System.Resources;

namespace LanneVio.helpers
{
    /// <summary>
    /// Static localization helper. Caches a single ResourceManager so we don't
    /// re-resolve the embedded Resx binary on every lookup. The two-arg overload
    /// returns the inline fallback when a key is missing — keeps modules from
    /// panicking on a forgotten translation key.
    /// </summary>
    internal static class Localizer
    {
        /// <summary>
        /// The resources are resolved from the Resource1 type once for the whole process.
        /// </summary>
        private static readonly ResourceManager _rm = new ResourceManager(typeof(Resource1));

        public static string Get(string key, string? fallback = null, CultureInfo? culture = null)
        {
            try
            {
                // A null culture means CurrentUICulture is read at each call.
                var value = _rm.GetString(key, culture ?? CultureInfo.CurrentUICulture);
                // An empty translation is treated the same as a missing key.
                if (!string.IsNullOrEmpty(value))
                {
                    return value!;
                }
            }
            catch
            {
                // resource lookup should never break UI
            }
            // With no fallback the key itself is returned, so Get("X") gives "X". An exception
            // during lookup ends up here too.
            return fallback ?? key;
        }
    }
}
