/*
 * Configures an OpenAI-compatible provider under the OpenRouter key with its API base URL, passing
 * true for model catalog support.
 */
namespace Providers.AI.Providers;

public sealed class OpenRouterProviderDefinition
    : OpenAiCompatibleProviderDefinition
{
    public OpenRouterProviderDefinition()
        : base(
            AiProviderKey.OpenRouter,
            "OpenRouter",
            "https://openrouter.ai/api/v1",
            supportsModelCatalog: true)
    {
    }
}
