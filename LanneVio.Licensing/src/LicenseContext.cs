using System.Text.RegularExpressions;
using LanneVio.Abstractions;

namespace LanneVio.Licensing;

/// <summary>
/// The active licence: a trial, or a verified paid licence file.
/// </summary>
public sealed class LicenseContext : ILicenseContext
{
    private readonly LicenseType _licenseType;
    private readonly string _customer;
    private readonly DateOnly _validUntil;
    private readonly string[] _enabledModules;

    public LicenseContext(LicenseType licenseType, string licenseId, string customer, DateOnly validUntil, IEnumerable<string> enabledModules)
    {
        _licenseType = licenseType;
        LicenseId = licenseId ?? string.Empty;
        _customer = customer ?? string.Empty;
        _validUntil = validUntil;
        _enabledModules = enabledModules?.ToArray() ?? [];
    }

    /// <summary>
    /// The paid licence's id; empty for a trial.
    /// </summary>
    public string LicenseId { get; }

    public bool IsTrial => _licenseType == LicenseType.Trial;

    public string LicenseTypeName => _licenseType.ToString();

    /// <summary>
    /// The type name with its words spaced, e.g. "Multi User".
    /// </summary>
    public string LicenseTypeDisplay => Regex.Replace(LicenseTypeName, "(?<=[a-z])(?=[A-Z])", " ");

    /// <summary>
    /// Matches the module's enum member name exactly.
    /// </summary>
    public bool IsModuleIncluded(string moduleName) => _enabledModules.Contains(moduleName, StringComparer.Ordinal);

    public string LicenseDetailsText()
    {
        var lines = new List<string> { LicenseTypeDisplay };
        if (!string.IsNullOrWhiteSpace(LicenseId)) lines.Add($"License: {LicenseId}");
        if (!string.IsNullOrWhiteSpace(_customer)) lines.Add($"Customer: {_customer}");
        lines.Add($"Valid until: {_validUntil.ToString("yyyy-MM-dd")}");
        lines.Add($"Modules: {string.Join(", ", _enabledModules)}");
        return string.Join(Environment.NewLine, lines);
    }
}
