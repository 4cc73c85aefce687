namespace LanneVio;

/// <summary>
/// Resolves a provider by name from the registered providers, in registration order.
/// </summary>
internal sealed class AiProviderFactory
{
    private readonly IReadOnlyList<IAiProvider> _providers;

    public AiProviderFactory(IEnumerable<IAiProvider> providers)
    {
        _providers = (providers ?? throw new ArgumentNullException(nameof(providers))).ToList();
    }

    /// <summary>
    /// The first provider that handles the name, or null when none does.
    /// </summary>
    public IAiProvider? Resolve(string providerName)
    {
        return _providers.FirstOrDefault(provider => provider.CanHandle(providerName));
    }
}
