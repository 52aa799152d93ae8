/*
 * Looks up a provider's API or models endpoint in the vault document, falling back to the caller's
 * default. Each call creates a new vault service, loads its document and matches the provider
 * record to the key's name, ignoring case.
 */
using System;
using System.Linq;
using Providers.AI;

namespace Providers.AI;

public static class AiProviderVaultEndpoints
{
    public static string GetApiEndpoint(AiProviderKey provider, string defaultValue) => GetEndpoint(provider, defaultValue, false);
    public static string GetModelsEndpoint(AiProviderKey provider, string defaultValue) => GetEndpoint(provider, defaultValue, true);

    private static string GetEndpoint(AiProviderKey provider, string defaultValue, bool models)
    {
        var service = new AiProviderVaultService(null);
        var providerRecord = service.LoadDocument().Providers.FirstOrDefault(item => string.Equals(item.Id, provider.ToString(), StringComparison.OrdinalIgnoreCase));
        string? value = models ? providerRecord?.ModelsEndpoint : providerRecord?.Endpoint;
        // A missing provider record, or an endpoint that is null, empty or whitespace, returns
        // defaultValue.
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
    }
}
