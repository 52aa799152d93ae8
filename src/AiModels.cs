/*
 * Defines the shared AI vocabulary: which provider serves text, image or video work, how models
 * are grouped, what a model can do and a task's state, plus a contract that turns image bytes into
 * resized PNG bytes.
 */
namespace Providers.AI;

public interface IAiImageProcessor
{
    byte[] ResizeToMaximumHeightPng(byte[] imageBytes);
}

public enum AiTextProvider
{
    ChatGPT,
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

public enum AiImageProvider
{
    OpenAIImage,
    GoogleImage
}

public enum AiVideoProvider
{
    GoogleGeminiOmni
}

public enum AiModelGroup
{
    TextGeneration,
    ImageInput,
    ImageGeneration,
    Other
}

/// <summary>
/// Values are distinct bits so they combine; TextGeneration | ImageInput is 5, and None (0) means
/// no capability.
/// </summary>
[Flags]
public enum AiModelCapability
{
    None = 0,
    TextGeneration = 1,
    ImageGeneration = 2,
    ImageInput = 4
}

public enum AiTaskStatus
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Cancelled
}
