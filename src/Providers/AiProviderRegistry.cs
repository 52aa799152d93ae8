/*
 * Builds one lookup table of provider definitions keyed by each definition's own Key, so callers
 * fetch a definition by AiProviderKey through Get or enumerate every definition through All; both
 * read the same static instances created once when the class is first used.
 */
namespace Providers.AI.Providers;

/// <summary>
/// Central provider-definition registry for shared AI provider handling.
/// </summary>
public static class AiProviderRegistry
{
    /// <summary>
    /// ToDictionary throws when two definitions report the same Key, which surfaces as a
    /// type-initialization failure the first time the registry is touched.
    /// </summary>
    private static readonly IReadOnlyDictionary<AiProviderKey, IAiProviderDefinition> Definitions =
        new IAiProviderDefinition[]
        {
            new OpenAiProviderDefinition(),
            new GeminiProviderDefinition(),
            new GroqProviderDefinition(),
            new DeepSeekProviderDefinition(),
            new MistralProviderDefinition(),
            new PerplexityProviderDefinition(),
            new OllamaProviderDefinition(),
            new HuggingFaceProviderDefinition(),
            new OpenRouterProviderDefinition(),
            new AnthropicProviderDefinition(),
            new CohereProviderDefinition(),
            new CopilotProviderDefinition()
        }.ToDictionary(provider => provider.Key);

    private static readonly IReadOnlyCollection<IAiProviderDefinition> AllDefinitions = Definitions.Values
        .ToArray();

    public static IReadOnlyCollection<IAiProviderDefinition> All => AllDefinitions;

    public static IAiProviderDefinition Get(AiProviderKey provider)
    {
        if (!Definitions.TryGetValue(provider, out var definition))
        {
            throw new ArgumentOutOfRangeException(nameof(provider), provider, "No provider definition is registered.");
        }

        return definition;
    }
}
