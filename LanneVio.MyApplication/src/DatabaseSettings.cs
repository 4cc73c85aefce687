using System;
using System.Collections.Generic;
using System.Linq;

namespace LanneVio.MyApplication;

/// <summary>
/// Configuration per database profil (dev, test, prod, osv).
/// </summary>
public class DatabaseProfileSettings
{
    /// <summary>
    /// Slår av/på lagring for denne profilen.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Aktiv database-provider. Denne applikasjonsversjonen støtter SQLite eksplisitt.
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// Absolutt eller relativ sti til database-filen.
    /// </summary>
    public string? DatabasePath { get; set; }
}


/// <summary>
/// Database configuration for test runs and runtime environments.
/// Different tests can use different database providers/paths by overriding settings.
/// </summary>
public class DatabaseSettings
{
    /// <summary>
    /// Slår av/på database lagring globalt.
    /// </summary>
    public bool Enabled { get; set; }
    
    /// <summary>
    /// Hvilken database til å bruke (SQLite).
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// Relativ eller absolutt sti til database-filen.
    /// </summary>
    /// <example>./lannevio-test.db eller c:\data\lannevio-prod.db</example>
    public string? DatabasePath { get; set; }

    /// <summary>
    /// Valgbare database-profiler for utvikling og test av forskjellige miljøer.
    /// Standardprofiler: dev, test, prod.
    /// </summary>
    public Dictionary<string, DatabaseProfileSettings>? Profiles { get; set; }

    /// <summary>
    /// Hvilken profil som skal være standard når det ikke er satt eksplisitt.
    /// </summary>
    public string? DefaultProfile { get; set; }

    /// <summary>
    /// Valideres at profilliste inneholder minst en profil.
    /// </summary>
    public bool HasProfiles => Profiles != null && Profiles.Count > 0;

    /// <summary>
    /// Returnerer listen over tilgjengelige profilnavn.
    /// </summary>
    public IReadOnlyList<string> GetProfileNames()
    {
        // Copies the keys so callers cannot see later dictionary changes.
        return Profiles?.Keys.ToArray() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Velger aktivt database-profil basert på prioriteringsprosessen:
    /// 1) Kommandolinje/annen override
    /// 2) DefaultProfile
    /// 3) "dev" (standardprioritet)
    /// 4) Første profil i listen
    /// </summary>
    /// <param name="profileOverride">Valgfri profil-override.</param>
    /// <returns>Navn på valgt profil.</returns>
    public string? ResolveActiveProfileName(string? profileOverride = null)
    {
        // Without profiles there is no name; ResolveActiveProfile then falls back to the top-level
        // settings.
        if (!HasProfiles)
            return null;

        // Each step is matched case-insensitively and returns the stored key spelling, e.g.
        // override "PROD" yields "prod" when that key exists. An unmatched override or default
        // falls through to the next step.
        return TryResolveProfileName(profileOverride)
               ?? TryResolveProfileName(DefaultProfile)
               ?? TryResolveProfileName("dev")
               ?? Profiles!.Keys.FirstOrDefault();
    }

    /// <summary>
    /// Henter valgt database-profil som egen settingsinstans, eller ekte settings hvis ingen profiler driftes.
    /// </summary>
    /// <param name="profileOverride">Navn på profilen som skal velges.</param>
    /// <returns>Profilinstansen med aktive innstillingsverdier.</returns>
    public DatabaseProfileSettings ResolveActiveProfile(string? profileOverride = null)
    {
        if (HasProfiles)
        {
            var profileName = ResolveActiveProfileName(profileOverride);
            if (!string.IsNullOrWhiteSpace(profileName))
            {
                // Safe to use First: the name came from Profiles, so a case-insensitive match
                // always exists. The returned profile is the stored instance, so changes to it
                // alter the configuration.
                return Profiles!.First(x => string.Equals(x.Key, profileName, StringComparison.OrdinalIgnoreCase)).Value;
            }
        }

        // With no profiles, the flat Enabled, Provider and DatabasePath are wrapped as a profile.
        return new DatabaseProfileSettings
        {
            Enabled = Enabled,
            Provider = Provider,
            DatabasePath = DatabasePath
        };
    }

    /// <summary>
    /// Počker profilen og tillater øyeblikkelig override via explicit DatabasePath.
    /// </summary>
    /// <param name="profileOverride">Valgfri profilnavn-override.</param>
    /// <param name="databasePathOverride">Valgfri DatabasePath-override.</param>
    /// <returns>Effektiv database profil som skal brukes.</returns>
    public DatabaseProfileSettings ResolveEffectiveProfile(string? profileOverride = null, string? databasePathOverride = null)
    {
        // An explicit path forces storage on even if the profile is disabled, and keeps the
        // profile's provider or uses "Sqlite" when it is blank.
        var profile = ResolveActiveProfile(profileOverride);

        if (string.IsNullOrWhiteSpace(databasePathOverride))
            return profile;

        return new DatabaseProfileSettings
        {
            Enabled = true,
            Provider = string.IsNullOrWhiteSpace(profile.Provider) ? "Sqlite" : profile.Provider,
            DatabasePath = databasePathOverride
        };
    }

    private string? TryResolveProfileName(string? profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName) || !HasProfiles)
            return null;

        // FirstOrDefault on key/value pairs yields a default pair whose Key is null when nothing
        // matches, which the blank check turns into null.
        var candidate = Profiles!.FirstOrDefault(x => string.Equals(x.Key, profileName, StringComparison.OrdinalIgnoreCase)).Key;
        return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
    }
}
