/*
 * Talks to Anthropic's Messages API directly over HTTP rather than through a chat-client
 * abstraction. GetModelsAsync reads the API key from the shared key store, lists models through
 * the caller's HttpClient and maps each entry to an AiProviderModel. GenerateResponseAsync adds
 * the time context to the system instructions, records the exchange on the ambient AiTaskContext,
 * posts a single user message with an optional image and joins the text blocks of the reply. Both
 * calls send the same key and version headers, and ReadString guards every JSON field lookup.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Providers.AI.Providers;

/// <summary>
/// Anthropic Claude via the Messages API.
/// </summary>
public sealed class AnthropicProviderDefinition : IAiProviderDefinition
{
    private static readonly string[] SupportedVersions = ["2023-06-01"];
    /// <summary>
    /// One shared client for generation calls, so the three-minute timeout applies to every message
    /// request; model listing instead uses whichever HttpClient the caller passes in.
    /// </summary>
    private static readonly HttpClient ApiClient = new() { Timeout = TimeSpan.FromMinutes(3) };

    public AiProviderKey Key => AiProviderKey.Anthropic;

    public string CredentialProviderName => "Anthropic";

    public string DefaultApiEndpoint => "https://api.anthropic.com/v1";

    public string DefaultModelsEndpoint => $"{DefaultApiEndpoint}/models";

    /// <summary>
    /// Resolved from the provider vault on each access, falling back to the default endpoint;
    /// GenerateResponseAsync appends /messages to it.
    /// </summary>
    public string ApiEndpoint => AiProviderVaultEndpoints.GetApiEndpoint(Key, DefaultApiEndpoint);

    public string ModelsEndpoint => AiProviderVaultEndpoints.GetModelsEndpoint(Key, DefaultModelsEndpoint);

    public bool IsAnonymousLocalProvider => false;

    public bool SupportsJsonResponseFormat => false;

    public async Task<AiProviderCatalogEntry> GetModelsAsync(
        HttpClient httpClient,
        IAiProviderSettings credentials,
        CancellationToken cancellationToken = default)
    {
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        // A missing key is reported as an empty catalog entry with a message instead of an
        // exception.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new AiProviderCatalogEntry(Key, Array.Empty<AiProviderModel>(), "Anthropic API key is not configured in the shared provider vault.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, ModelsEndpoint);
        request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        request.Headers.TryAddWithoutValidation("anthropic-version", SupportedVersions[0]);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Anthropic returned HTTP {(int)response.StatusCode} while listing models.", null, response.StatusCode);
        }

        using var document = JsonDocument.Parse(payload);
        if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Anthropic returned a model-list response without a data array.");
        }

        // Sorted by id in descending order ignoring case, so for ids a-1 and B-2 the result is B-2
        // then a-1.
        var models = data.EnumerateArray()
            .Select(model =>
            {
                var id = ReadString(model, "id");
                var created = ReadString(model, "created_at");
                // Timestamps without an offset are taken as UTC; a missing or unparseable value
                // leaves the Unix time null while the raw string still goes into the description.
                long? createdUnixSeconds = DateTimeOffset.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedCreated)
                    ? parsedCreated.ToUnixTimeSeconds()
                    : null;

                // Entries without a string id become null and are dropped by the Where below.
                // Image input is only flagged when the id contains vision, case-insensitively;
                // every other model gets TextGeneration alone.
                return string.IsNullOrWhiteSpace(id)
                    ? null
                    : new AiProviderModel(
                        Key,
                        id,
                        ReadString(model, "display_name") ?? id,
                        created is null ? "Anthropic Messages API model." : $"Created: {created}",
                        AiModelCapability.TextGeneration | (id.Contains("vision", StringComparison.OrdinalIgnoreCase) ? AiModelCapability.ImageInput : AiModelCapability.None),
                        createdUnixSeconds);
            })
            .Where(model => model is not null)
            .Cast<AiProviderModel>()
            .OrderByDescending(model => model.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new AiProviderCatalogEntry(Key, models);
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

        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("Add an Anthropic API key in the Providers manager first.");

        // The time context is added before recording, so the logged system message matches exactly
        // what is sent.
        systemInstructions = CurrentAiContext.AddFreshnessInstructions(systemInstructions);
        AiTaskContext.Current?.AddInteractionMessage("System", systemInstructions);
        AiTaskContext.Current?.AddInteractionMessage(
            "User",
            imageBytes is { Length: > 0 } ? $"{prompt}{Environment.NewLine}[Image attached: {imageBytes.Length:N0} bytes]" : prompt);
        // With image bytes, the user turn carries a text block followed by a base64 image block;
        // otherwise it is a single text block. An empty array counts as no image.
        var content = imageBytes is { Length: > 0 }
            ? new object[]
            {
                new { type = "text", text = prompt },
                new
                {
                    type = "image",
                    source = new
                    {
                        type = "base64",
                        media_type = "image/png",
                        data = Convert.ToBase64String(imageBytes)
                    }
                }
            }
            : [new { type = "text", text = prompt }];

        // max_tokens caps the reply at 5000 output tokens, and the system text travels in the
        // top-level system field rather than as a message.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiEndpoint}/messages")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    model = modelId,
                    max_tokens = 5000,
                    system = systemInstructions,
                    messages = new[] { new { role = "user", content } }
                }),
                Encoding.UTF8,
                "application/json")
        };

        request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        request.Headers.TryAddWithoutValidation("anthropic-version", SupportedVersions[0]);
        AiTaskContext.Current?.ReportProgress($"Sending request to {Key}/{modelId}.");
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to respond.");

        using var response = await ApiClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is read before the status check, but a failed request reports only the status
        // code, not the payload.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Anthropic Messages API returned HTTP {(int)response.StatusCode}.", null, response.StatusCode);
        }

        using var document = JsonDocument.Parse(payload);
        if (!document.RootElement.TryGetProperty("content", out var blocks) || blocks.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Anthropic returned a response without content blocks.");
        }

        // Only blocks typed text contribute. Several text blocks are joined with newlines, and
        // empty ones are skipped so they add no blank lines.
        var text = string.Join(
            Environment.NewLine,
            blocks.EnumerateArray()
                .Where(block => ReadString(block, "type") == "text")
                .Select(block => ReadString(block, "text"))
                .Where(text => !string.IsNullOrEmpty(text)));

        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("Anthropic returned no text content.");

        AiTaskContext.Current?.ReportProgress($"Received a {text.Length:N0}-character response from {Key}/{modelId}.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", text);

        return text;
    }

    public IChatClient CreateChatClient(IAiProviderSettings credentials, string modelId)
    {
        // Always throws: this provider is only usable through GenerateResponseAsync, which builds
        // its own HTTP requests.
        throw new NotSupportedException("Anthropic requests use the provider's Messages API adapter.");
    }

    /// <summary>
    /// Returns null when the element is not an object, lacks the property, or holds a non-string
    /// value such as a number.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
