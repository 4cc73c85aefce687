/*
 * Looks up localized strings by key, trying in order a resource set read straight from a satellite
 * assembly file, the ResourceManager's own per-culture sets, and finally
 * ResourceManager.GetString. Satellite sets are loaded once per culture name and cached, failed
 * loads included as null. Missing resources or satellite assemblies do not reach the caller as
 * exceptions: the result falls back to the given default, or to the key itself.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using LanneVio.SharedResources;

namespace LanneVio.Shared;

public static class Localizer
{
    private static readonly ResourceManager _rm = Resource1.ResourceManager;
    private static readonly Assembly _resourceAssembly = typeof(Resource1).Assembly;
    private static readonly ConcurrentDictionary<string, ResourceSet?> _satelliteResourceSets =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The culture comes from the argument, then Resource1.Culture, then the current UI culture. An
    /// empty string counts as missing, so a key with an empty value also yields the fallback.
    /// </summary>
    public static string Get(string key, string? fallback = null, CultureInfo? culture = null)
    {
        try
        {
            var effectiveCulture = culture ?? Resource1.Culture ?? CultureInfo.CurrentUICulture;
            var value = GetStringFromSatelliteResourceSet(key, effectiveCulture)
                ?? GetStringFromResourceSet(key, effectiveCulture)
                ?? _rm.GetString(key, effectiveCulture);
            if (!string.IsNullOrEmpty(value))
                return value!;
        }
        catch (MissingManifestResourceException)
        {
            // Som fallback kan fejlmeddelelser hentes som endnu ikke lokaliseret tekst fra dette lag.
        }
        catch (MissingSatelliteAssemblyException)
        {
            // Satellitassemblies kan allerede være fjernet eller være på vej under app-opdatering.
        }

        return fallback ?? key;
    }

    private static string? GetStringFromSatelliteResourceSet(string key, CultureInfo culture)
    {
        // Walks from the culture through its parents, e.g. da-DK then da, stopping before the
        // invariant culture.
        for (var current = culture; !Equals(current, CultureInfo.InvariantCulture); current = current.Parent)
        {
            if (TryGetSatelliteResourceSet(current, out var resourceSet))
            {
                var value = resourceSet?.GetString(key, ignoreCase: false);
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
        }

        return null;
    }

    private static string? GetStringFromResourceSet(string key, CultureInfo culture)
    {
        for (var current = culture; !Equals(current, CultureInfo.InvariantCulture); current = current.Parent)
        {
            // tryParents is false because the loop already visits each parent; the invariant set
            // is read last, after the loop.
            var value = _rm.GetResourceSet(current, createIfNotExists: true, tryParents: false)?.GetString(key, ignoreCase: false);
            if (!string.IsNullOrEmpty(value))
                return value;
        }

        return _rm.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: false)?.GetString(key, ignoreCase: false);
    }

    private static bool TryGetSatelliteResourceSet(CultureInfo culture, out ResourceSet? resourceSet)
    {
        // The invariant culture has an empty name, so it is never looked up here.
        if (string.IsNullOrWhiteSpace(culture.Name))
        {
            resourceSet = null;
            return false;
        }

        // GetOrAdd caches null too, so a culture whose satellite is absent or unreadable is not
        // probed again; names are matched ignoring case.
        resourceSet = _satelliteResourceSets.GetOrAdd(culture.Name, name => LoadSatelliteResourceSet(CultureInfo.GetCultureInfo(name)));
        return resourceSet is not null;
    }

    private static ResourceSet? LoadSatelliteResourceSet(CultureInfo culture)
    {
        try
        {
            if (!SatelliteAssemblyExists(culture))
                return null;

            var satelliteAssembly = _resourceAssembly.GetSatelliteAssembly(culture);
            // Takes the first embedded resource whose name starts with the Resource1 prefix and
            // ends in .resources.
            var resourceName = satelliteAssembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.StartsWith("LanneVio.SharedResources.Resource1.", StringComparison.Ordinal)
                    && name.EndsWith(".resources", StringComparison.Ordinal));

            if (resourceName is null)
                return null;

            using var stream = satelliteAssembly.GetManifestResourceStream(resourceName);
            return stream is null ? null : new ResourceSet(stream);
        }
        catch
        {
            // Any failure while loading counts as having no satellite set.
            return null;
        }
    }

    /// <summary>
    /// The satellite is expected at the assembly's folder, then the culture name, then the assembly
    /// name followed by .resources.dll.
    /// </summary>
    private static bool SatelliteAssemblyExists(CultureInfo culture)
    {
        // Location can be empty, for example in single-file deployments, so the app base directory
        // is used then.
        var directory = Path.GetDirectoryName(_resourceAssembly.Location);
        if (string.IsNullOrEmpty(directory))
            directory = AppContext.BaseDirectory;

        var fileName = _resourceAssembly.GetName().Name + ".resources.dll";
        return File.Exists(Path.Combine(directory, culture.Name, fileName));
    }
}
