using System.Security.Cryptography;
using System.Text;
using LanneVio.Abstractions;
using LanneVio.Platform;

namespace LanneVio;

/// <summary>
/// The AI API key, kept in ai-api-key.dat under the platform's application data folder and
/// protected with DPAPI for the current user.
/// </summary>
internal sealed class AiApiKeyStore
{
    private readonly IAppLogger _logger;
    private readonly string _filePath;

    public AiApiKeyStore(IAppLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _filePath = Path.Combine(
            AppDataPaths.GetPlatformDefaultBaseDirectory(),
            ConstantStrings.CompanyName,
            "LanneVio",
            Filenames.AiApiKeyFileName);
    }

    /// <summary>
    /// The stored key, or null when none is stored or the file cannot be read.
    /// </summary>
    public string? Load()
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kunne ikke lese AI-nøkkelen.");
            return null;
        }
    }

    /// <summary>
    /// Stores the key; a blank key deletes the stored one.
    /// </summary>
    public void Save(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }

            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey!.Trim()), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_filePath, protectedBytes);
    }
}
