using System;
using System.Collections.Generic;
using System.Linq;
using Providers.AI;

namespace Providers.AI;

/// <summary>
/// Resolves API keys through the shared Providers.AI vault and the host-provided settings snapshot.
/// </summary>
public static class AiProviderKeyStore
{
    /// <summary>
    /// One vault instance at the default per-user location serves every call. Each lookup reloads
    /// the document from disk, so edits saved elsewhere show up on the next call.
    /// </summary>
    private static readonly AiProviderVaultService SharedVault = new(null);

    /// <summary>
    /// Determines whether a provider name is supported by the shared Providers.AI key store.
    /// </summary>
    /// <param name="provider">The provider identifier to inspect.</param>
    /// <returns><see langword="true"/> when the shared key store supports the provider; otherwise <see langword="false"/>.</returns>
    public static bool SupportsProvider(string provider)
    {
        // Matching is exact and case-sensitive. Only the listed spellings return true, so
        // "chatgpt" returns false.
        return provider switch
        {
            "ChatGPT" or "Mistral" or "Copilot" or "Gemini" or "Imagen" or "Ollama" or "Cohere" or "Groq" or "DeepSeek" or "Perplexity" or "OpenRouter" or "HuggingFace" or "Anthropic" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Gets the key names known for a provider from the shared key vault.
    /// </summary>
    /// <param name="credentials">The host credential snapshot.</param>
    /// <param name="provider">The provider identifier.</param>
    /// <returns>A sorted, case-insensitive list of unique key names.</returns>
    public static IReadOnlyList<string> GetAvailableKeyNames(IAiProviderSettings credentials, string provider)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        return GetSharedKeyNames(provider);
    }

    /// <summary>
    /// Resolves the API key for a provider from the shared vault, preferring the key name selected in the host snapshot.
    /// </summary>
    /// <param name="credentials">The host credential snapshot.</param>
    /// <param name="provider">The provider identifier.</param>
    /// <returns>The resolved API key, or an empty string when no key is available.</returns>
    public static string GetApiKey(IAiProviderSettings credentials, string provider)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        // The host's selected key name is found regardless of case. When the host selects nothing,
        // each alias falls back to the vault's own selection.
        string? hostKey = FindValue(credentials.SelectedProviderApiKeys, provider);
        // Returns an empty string, never null, when neither a selected key nor any key exists for
        // the provider.
        return GetSharedApiKey(provider, hostKey) ?? string.Empty;
    }

    private static string[] GetSharedKeyNames(string provider)
    {
        var document = SharedVault.LoadDocument();
        // Keys are merged across aliases: "OpenAI" lists names stored under both "ChatGPT" and
        // "OpenAI", and a name present under both appears once.
        string[] aliases = GetProviderAliases(provider);
        return document.Keys
            .Where(key => aliases.Contains(key.ProviderId, StringComparer.OrdinalIgnoreCase))
            .Select(key => key.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string? GetSharedApiKey(string provider, string? preferredName)
    {
        var document = SharedVault.LoadDocument();
        string[] aliases = GetProviderAliases(provider);

        // Alias order sets precedence. For "Gemini", a match under "Gemini" wins over one under
        // "Imagen".
        foreach (string alias in aliases)
        {
            // A host-selected name overrides the vault selection for every alias, not just the
            // first.
            string? selected = preferredName ?? document.SelectedKeys.GetValueOrDefault(alias);
            var value = selected is null
                ? null
                : document.Keys.FirstOrDefault(item => string.Equals(item.ProviderId, alias, StringComparison.OrdinalIgnoreCase) &&
                                                      string.Equals(item.Name, selected, StringComparison.OrdinalIgnoreCase));
            if (value is not null) return value.Value;
        }
        // Fallback is the first key, in document order, under the first alias that has any key.
        return aliases.Select(alias => document.Keys.FirstOrDefault(item => string.Equals(item.ProviderId, alias, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(value => value is not null)?.Value;
    }

    /// <summary>
    /// Unlisted providers map to themselves with the caller's casing; later vault comparisons
    /// ignore case.
    /// </summary>
    private static string[] GetProviderAliases(string provider) => provider.ToUpperInvariant() switch
    {
        "OPENAI" or "CHATGPT" => new[] { "ChatGPT", "OpenAI" },
        "GEMINI" or "IMAGEN" => new[] { "Gemini", "Imagen" },
        _ => new[] { provider }
    };

    /// <summary>
    /// Scans instead of indexing, so the match ignores case whatever comparer the dictionary uses.
    /// A null dictionary yields null.
    /// </summary>
    private static string? FindValue(Dictionary<string, string> values, string name)
    {
        if (values is null) return null;
        foreach (var (key, value) in values)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return value;
        return null;
    }

}
