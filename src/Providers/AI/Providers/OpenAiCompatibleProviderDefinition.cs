using Microsoft.Extensions.AI;
using OpenAI;

namespace Providers.AI.Providers;

/// <summary>
/// One concrete provider behavior backed by the shared OpenAI-compatible chat-completions adapter.
/// </summary>
public sealed class CohereProviderDefinition : OpenAiCompatibleProviderDefinition
{
    public CohereProviderDefinition()
        : base(
            AiProviderKey.Cohere,
            "Cohere",
            "https://api.cohere.com/compatibility/v1",
            supportsModelCatalog: true,
            supportsJsonResponseFormat: false,
            modelsEndpointOverride: "https://api.cohere.com/v1/models?endpoint=chat")
    {
    }
}

public sealed class CopilotProviderDefinition : OpenAiCompatibleProviderDefinition
{
    public CopilotProviderDefinition()
        : base(
            AiProviderKey.Copilot,
            "Copilot",
            "https://api.githubcopilot.com",
            supportsModelCatalog: false,
            supportsJsonResponseFormat: false,
            modelsEndpointOverride: null)
    {
    }
}

/// <summary>
/// DeepSeek is integrated through its OpenAI-compatible chat-completions API.
/// </summary>
public sealed class DeepSeekProviderDefinition : OpenAiCompatibleProviderDefinition
{
    public DeepSeekProviderDefinition()
        : base(
            AiProviderKey.DeepSeek,
            "DeepSeek",
            "https://api.deepseek.com/v1",
            supportsModelCatalog: true,
            supportsJsonResponseFormat: false,
            modelsEndpointOverride: "https://api.deepseek.com/models")
    {
    }
}
