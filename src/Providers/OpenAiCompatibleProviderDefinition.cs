/*
 * Configures several OpenAI-compatible providers as thin subclasses. Each passes a key, credential
 * name, default endpoint, catalog and JSON-format flags, and an optional models endpoint to one
 * shared base class. The base lists models with a bearer-authenticated GET and accepts either a
 * data array of ids or a models array of names. Generation builds an IChatClient through the
 * OpenAI SDK pointed at the resolved endpoint, sends one system and one user message, and records
 * the exchange and progress on the ambient AiTaskContext. Among these subclasses, only Ollama
 * overrides IsAnonymousLocalProvider to run without an API key.
 */
using System.ClientModel;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.AI;
using OpenAI;
using Serilog;

namespace Providers.AI.Providers;

/// <summary>
/// One concrete provider behavior backed by the shared OpenAI-compatible chat-completions adapter.
/// </summary>
public sealed class CohereProviderDefinition : OpenAiCompatibleProviderDefinition
{
    /// <summary>
    /// The models override points at a separate versioned path with a chat filter, so catalog
    /// requests bypass the compatibility base URL.
    /// </summary>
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
    /// <summary>
    /// With the catalog turned off, GetModelsAsync returns an empty list with a message, and model
    /// ids must be entered by hand.
    /// </summary>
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
    /// <summary>
    /// Models are listed from the host root rather than under the /v1 API path.
    /// </summary>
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

/// <summary>
/// Groq is integrated through its OpenAI-compatible chat-completions API.
/// </summary>
public sealed class GroqProviderDefinition : OpenAiCompatibleProviderDefinition
{
    public GroqProviderDefinition()
        : base(
            AiProviderKey.Groq,
            "Groq",
            "https://api.groq.com/openai/v1",
            supportsModelCatalog: true,
            supportsJsonResponseFormat: true,
            modelsEndpointOverride: null)
    {
    }
}

/// <summary>
/// Mistral is integrated through its OpenAI-compatible chat-completions API.
/// </summary>
public sealed class MistralProviderDefinition : OpenAiCompatibleProviderDefinition
{
    public MistralProviderDefinition()
        : base(
            AiProviderKey.Mistral,
            "Mistral",
            "https://api.mistral.ai/v1",
            supportsModelCatalog: true,
            supportsJsonResponseFormat: true,
            modelsEndpointOverride: null)
    {
    }
}

/// <summary>
/// Hugging Face inference providers through the router's OpenAI-compatible chat-completions API.
/// </summary>
public sealed class HuggingFaceProviderDefinition : OpenAiCompatibleProviderDefinition
{
    public HuggingFaceProviderDefinition()
        : base(
            AiProviderKey.HuggingFace,
            "HuggingFace",
            "https://router.huggingface.co/v1",
            supportsModelCatalog: true,
            supportsJsonResponseFormat: false,
            modelsEndpointOverride: null)
    {
    }
}

/// <summary>
/// A local Ollama server through its OpenAI-compatible API; it needs no API key.
/// </summary>
public sealed class OllamaProviderDefinition : OpenAiCompatibleProviderDefinition
{
    /// <summary>
    /// The default endpoint is a loopback address, so requests go to a server on the same machine
    /// unless the vault overrides it.
    /// </summary>
    public OllamaProviderDefinition()
        : base(
            AiProviderKey.Ollama,
            "Ollama",
            "http://localhost:11434/v1",
            supportsModelCatalog: true,
            supportsJsonResponseFormat: true,
            modelsEndpointOverride: null)
    {
    }

    /// <summary>
    /// Lets catalog and chat calls proceed without a stored key: no Authorization header is sent
    /// for listing, and the chat client gets a placeholder key.
    /// </summary>
    public override bool IsAnonymousLocalProvider => true;
}

/// <summary>
/// Shared adapter for providers that expose OpenAI-compatible chat-completions and model-list endpoints.
/// </summary>
public abstract class OpenAiCompatibleProviderDefinition : IAiProviderDefinition
{
    /// <summary>
    /// Checked in GetModelsAsync only after the key check, so an unconfigured key is reported
    /// before a missing catalog.
    /// </summary>
    private readonly bool supportsModelCatalog;
    private readonly string? modelsEndpointOverride;

    /// <summary>
    /// supportsJsonResponseFormat and modelsEndpointOverride default to false and null, so a
    /// subclass passing neither gets plain responses and a models path under its API endpoint.
    /// </summary>
    protected OpenAiCompatibleProviderDefinition(
        AiProviderKey key,
        string credentialProviderName,
        string defaultApiEndpoint,
        bool supportsModelCatalog,
        bool supportsJsonResponseFormat = false,
        string? modelsEndpointOverride = null)
    {
        Key = key;
        CredentialProviderName = credentialProviderName;
        DefaultApiEndpoint = defaultApiEndpoint;
        this.supportsModelCatalog = supportsModelCatalog;
        SupportsJsonResponseFormat = supportsJsonResponseFormat;
        this.modelsEndpointOverride = modelsEndpointOverride;
    }

    public AiProviderKey Key { get; }

    public string CredentialProviderName { get; }

    public string DefaultApiEndpoint { get; }

    /// <summary>
    /// Without an override, the models list sits under the API endpoint; for example, a base ending
    /// in /v1 gives /v1/models.
    /// </summary>
    public string DefaultModelsEndpoint => modelsEndpointOverride ?? $"{DefaultApiEndpoint}/models";

    /// <summary>
    /// Both endpoints are resolved through the vault on every access rather than cached in this
    /// class.
    /// </summary>
    public string ApiEndpoint => AiProviderVaultEndpoints.GetApiEndpoint(Key, DefaultApiEndpoint);

    public string ModelsEndpoint => AiProviderVaultEndpoints.GetModelsEndpoint(Key, DefaultModelsEndpoint);

    public virtual bool IsAnonymousLocalProvider => false;

    public bool SupportsJsonResponseFormat { get; }

    public virtual async Task<AiProviderCatalogEntry> GetModelsAsync(
        HttpClient httpClient,
        IAiProviderSettings credentials,
        CancellationToken cancellationToken = default)
    {
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        // Keyless providers are allowed through; for the rest, a missing key yields an empty
        // catalog entry with a message instead of an exception.
        if (string.IsNullOrWhiteSpace(apiKey) && !IsAnonymousLocalProvider)
        {
            return new AiProviderCatalogEntry(Key, Array.Empty<AiProviderModel>(), $"{CredentialProviderName} API key is not configured in the shared provider vault.");
        }

        if (!supportsModelCatalog)
        {
            return new AiProviderCatalogEntry(Key, Array.Empty<AiProviderModel>(), $"{CredentialProviderName} does not publish a model catalog; enter model IDs in the Providers manager.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, ModelsEndpoint);
        // Only a non-blank key becomes a bearer header, so a local provider without one sends an
        // unauthenticated request.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{CredentialProviderName} returned HTTP {(int)response.StatusCode} while listing models.", null, response.StatusCode);
        }

        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        // Prefers a data array read by id, then a models array read by name; any other shape
        // throws. If both arrays exist, data wins.
        var (items, idProperty) = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? (data, "id")
            : root.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array
                ? (models, "name")
                : throw new InvalidDataException($"{CredentialProviderName} returned a model-list response without a data array.");

        var catalog = items.EnumerateArray()
            .Select(model =>
            {
                var id = model.TryGetProperty(idProperty, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                // created is used only when it is a JSON number; strings or missing values give
                // null.
                long? created = model.TryGetProperty("created", out var createdValue) && createdValue.ValueKind == JsonValueKind.Number
                    ? createdValue.GetInt64()
                    : null;
                // The id doubles as the display name, and capabilities are inferred from the id
                // alone; entries without a string id are dropped.
                return string.IsNullOrWhiteSpace(id)
                    ? null
                    : new AiProviderModel(
                        Key,
                        id,
                        id,
                        $"{CredentialProviderName} OpenAI-compatible model.",
                        AiProviderVaultService.InferCapabilities(id),
                        created);
            })
            .Where(model => model is not null)
            .Cast<AiProviderModel>()
            .OrderByDescending(model => model.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new AiProviderCatalogEntry(Key, catalog);
    }

    public async Task<string> GenerateResponseAsync(
        IAiProviderSettings credentials,
        string modelId,
        string systemInstructions,
        string prompt,
        bool jsonOutput = false,
        byte[]? imageBytes = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);

        // Interaction messages are recorded before the client is created, so they appear even when
        // a missing key makes CreateChatClient throw.
        systemInstructions = CurrentAiContext.AddFreshnessInstructions(systemInstructions);
        AiTaskContext.Current?.AddInteractionMessage("System", systemInstructions);
        AiTaskContext.Current?.AddInteractionMessage("User", imageBytes is { Length: > 0 }
            ? $"{prompt}{Environment.NewLine}[Image attached: {imageBytes.Length:N0} bytes]"
            : prompt);
        // Only lengths and the image flag are logged, never the prompt or instruction text.
        Log.Debug(
            "AI request to {Provider}/{ModelId}. System instruction characters: {SystemInstructionLength}; prompt characters: {PromptLength}; image attached: {ImageAttached}",
            Key,
            modelId,
            systemInstructions.Length,
            prompt.Length,
            imageBytes is { Length: > 0 });
        var client = CreateChatClient(credentials, modelId);

        var userContents = new List<AIContent> { new TextContent(prompt) };
        if (imageBytes is { Length: > 0 })
        {
            // The image is attached as a data part after the text part of the same user message.
            userContents.Add(new DataContent(imageBytes, "image/png"));
        }

        // JSON mode is requested only when the caller asks and the provider supports it; otherwise
        // jsonOutput is dropped and a plain response is requested.
        var options = new ChatOptions
        {
            MaxOutputTokens = 5000,
            ResponseFormat = jsonOutput && SupportsJsonResponseFormat ? ChatResponseFormat.Json : null
        };

        AiTaskContext.Current?.ReportProgress($"Sending request to {Key}/{modelId}.");
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to respond.");
        // The conversation always holds exactly two messages, system then user; no earlier turns
        // are sent.
        var response = await client.GetResponseAsync(
            [new ChatMessage(ChatRole.System, systemInstructions), new ChatMessage(ChatRole.User, userContents)],
            options,
            cancellationToken).ConfigureAwait(false);
        var responseText = response.Text;
        // A blank reply is treated as a failure rather than returned as an empty string.
        if (string.IsNullOrWhiteSpace(responseText))
        {
            throw new InvalidOperationException($"{CredentialProviderName} returned no text output.");
        }

        AiTaskContext.Current?.ReportProgress($"Received a {responseText.Length:N0}-character response from {Key}/{modelId}.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", responseText);
        Log.Debug("AI response from {Provider}/{ModelId}: {ResponseCharacters} characters", Key, modelId, responseText.Length);
        return responseText;
    }

    public IChatClient CreateChatClient(IAiProviderSettings credentials, string modelId)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);

        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        // A blank key is replaced by local only for keyless providers; all others throw here,
        // which is also how GenerateResponseAsync enforces the key.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // A local server accepts any bearer value; the SDK needs a non-empty one.
            apiKey = IsAnonymousLocalProvider
                ? "local"
                : throw new InvalidOperationException($"Add your {CredentialProviderName} API key in API Keys & Settings first.");
        }

        // The resolved ApiEndpoint must be an absolute URI or the Uri constructor throws; a new
        // OpenAIClient is built on every call, with nothing cached.
        return new OpenAIClient(new ApiKeyCredential(apiKey), new OpenAIClientOptions { Endpoint = new Uri(ApiEndpoint) })
            .GetChatClient(modelId)
            .AsIChatClient();
    }
}
