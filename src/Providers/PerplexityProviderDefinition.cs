/*
 * Configures an OpenAI-compatible provider under the Perplexity key with its API base URL, passing
 * false for model catalog support.
 */
namespace Providers.AI.Providers;

public sealed class PerplexityProviderDefinition
    : OpenAiCompatibleProviderDefinition
{
    public PerplexityProviderDefinition()
        : base(
            AiProviderKey.Perplexity,
            "Perplexity",
            "https://api.perplexity.ai",
            supportsModelCatalog: false)
    {
    }
}
