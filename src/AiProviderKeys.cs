/*
 * Identifies each AI provider; the OpenRouter and Perplexity definitions pass their member here to
 * their base constructor.
 */
namespace Providers.AI;

public enum AiProviderKey
{
    OpenAI,
    Gemini,
    Groq,
    DeepSeek,
    Mistral,
    Perplexity,
    Ollama,
    HuggingFace,
    OpenRouter,
    Anthropic,
    Cohere,
    Copilot
}
