/*
 * Describes one AI provider: its key and credential name, default and vault-resolved endpoints,
 * two behaviour flags, model listing, text generation, chat client creation and image generation.
 * GenerateImageAsync has a default body that throws NotSupportedException, so a provider without
 * image generation need not implement it. GeminiProviderDefinition implements every member, and
 * AiModelCatalogService calls GetModelsAsync on each registered definition.
 */
using Microsoft.Extensions.AI;

namespace Providers.AI.Providers;

/// <summary>
/// One AI provider: its vault endpoints, model catalog, and request adapters.
/// </summary>
public interface IAiProviderDefinition
{
    AiProviderKey Key { get; }

    string CredentialProviderName { get; }

    string DefaultApiEndpoint { get; }

    string DefaultModelsEndpoint { get; }

    /// <summary>
    /// In GeminiProviderDefinition these resolve through AiProviderVaultEndpoints and fall back to
    /// the defaults above.
    /// </summary>
    string ApiEndpoint { get; }

    string ModelsEndpoint { get; }

    bool IsAnonymousLocalProvider { get; }

    bool SupportsJsonResponseFormat { get; }

    Task<AiProviderCatalogEntry> GetModelsAsync(
        HttpClient httpClient,
        IAiProviderSettings credentials,
        CancellationToken cancellationToken = default);

    Task<string> GenerateResponseAsync(
        IAiProviderSettings credentials,
        string modelId,
        string systemInstructions,
        string prompt,
        bool jsonOutput = false,
        byte[]? imageBytes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A provider may throw here; the Gemini definition does, and routes its text through
    /// GenerateResponseAsync instead.
    /// </summary>
    IChatClient CreateChatClient(IAiProviderSettings credentials, string modelId);

    /// <summary>
    /// The aspect ratio is a "width:height" string; a provider may map it to the nearest ratio it
    /// supports, as the Gemini Imagen path does.
    /// </summary>
    Task<byte[]> GenerateImageAsync(
        IAiProviderSettings credentials,
        string modelId,
        string prompt,
        string aspectRatio,
        CancellationToken cancellationToken = default,
        byte[]? referenceImageBytes = null)
    {
        throw new NotSupportedException($"{Key} does not support image generation.");
    }
}
