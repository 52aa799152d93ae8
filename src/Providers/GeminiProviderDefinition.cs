/*
 * Connects the provider layer to the Gemini REST API. It lists models page by page, generates
 * text, generates images through either the Imagen predict call or the generateContent call, and
 * runs video generation as a long-running operation that it polls and then downloads. Every call
 * sends the API key in a header. PostAsync and SendAsync build URLs from ApiEndpoint, serialize
 * the bodies and turn a non-success status into HttpRequestException carrying the API's error
 * message. The generation methods report progress and record interaction messages on
 * AiTaskContext.Current when one is set. Text and image results are read from the first response
 * candidate only.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Serilog;

namespace Providers.AI.Providers;

/// <summary>
/// Google Gemini, Imagen, and Veo via the Gemini REST API.
/// </summary>
public sealed class GeminiProviderDefinition : IAiProviderDefinition
{
    /// <summary>The Veo model that Gemini video requests run on.</summary>
    public const string VideoModelId = "veo-3.1-generate-preview";

    /// <summary>
    /// The first status check happens immediately; this delay applies only between later checks.
    /// </summary>
    private static readonly TimeSpan VideoPollInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The only ratios the Imagen path sends; GetImagenAspectRatio picks the nearest one.
    /// </summary>
    private static readonly string[] ImagenAspectRatios = ["1:1", "3:4", "4:3", "9:16", "16:9"];
    /// <summary>
    /// Shared by the generation calls and the video download; the five-minute timeout is meant to
    /// cover slow generation. GetModelsAsync uses the caller's HttpClient instead.
    /// </summary>
    private static readonly HttpClient ApiClient = new() { Timeout = TimeSpan.FromMinutes(5) };

    public AiProviderKey Key => AiProviderKey.Gemini;

    public string CredentialProviderName => "Gemini";

    public string DefaultApiEndpoint => "https://generativelanguage.googleapis.com/v1beta";

    public string DefaultModelsEndpoint => $"{DefaultApiEndpoint}/models";

    /// <summary>
    /// Evaluated on every access, so each request uses the endpoint AiProviderVaultEndpoints gives
    /// at that moment, or the default.
    /// </summary>
    public string ApiEndpoint => AiProviderVaultEndpoints.GetApiEndpoint(Key, DefaultApiEndpoint);

    public string ModelsEndpoint => AiProviderVaultEndpoints.GetModelsEndpoint(Key, DefaultModelsEndpoint);

    public bool IsAnonymousLocalProvider => false;

    public bool SupportsJsonResponseFormat => true;

    public async Task<AiProviderCatalogEntry> GetModelsAsync(
        HttpClient httpClient,
        IAiProviderSettings credentials,
        CancellationToken cancellationToken = default)
    {
        // A missing key becomes an error entry rather than an exception, so the catalog shows the
        // message next to the provider.
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new AiProviderCatalogEntry(Key, Array.Empty<AiProviderModel>(), "Gemini API key is not configured in the shared provider vault.");
        }

        var models = new List<AiProviderModel>();
        string? pageToken = null;
        // Gemini pages the list; each nextPageToken is appended with "?" or "&" depending on
        // whether the endpoint already has a query string.
        do
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                pageToken is null ? ModelsEndpoint : $"{ModelsEndpoint}{(ModelsEndpoint.Contains('?') ? '&' : '?')}pageToken={Uri.EscapeDataString(pageToken)}");
            request.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);

            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // This throws; AiModelCatalogService catches it and stores the message in the
                // provider's entry.
                throw new HttpRequestException($"Gemini returned HTTP {(int)response.StatusCode} while listing models.", null, response.StatusCode);
            }

            using var document = JsonDocument.Parse(payload);
            if (!document.RootElement.TryGetProperty("models", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("Gemini returned a model-list response without a models array.");
            }

            models.AddRange(data.EnumerateArray()
                .Select(model =>
                {
                    var name = ReadString(model, "name");
                    // Names come back as "models/<id>"; the prefix is removed, so "models/abc"
                    // gives "abc". Entries without a usable id are dropped, and a missing display
                    // name falls back to the id.
                    var id = name?.StartsWith("models/", StringComparison.Ordinal) == true ? name["models/".Length..] : name;
                    return string.IsNullOrWhiteSpace(id)
                        ? null
                        : new AiProviderModel(
                            Key,
                            id,
                            ReadString(model, "displayName") ?? id,
                            ReadString(model, "description") ?? "Gemini API model.",
                            ClassifyGeminiModel(id));
                })
                .Where(model => model is not null)
                .Cast<AiProviderModel>());
            // The loop stops when the response has no token or an empty one.
            pageToken = ReadString(document.RootElement, "nextPageToken");
        }
        while (!string.IsNullOrEmpty(pageToken));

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

        var apiKey = GetRequiredApiKey(credentials);
        // Freshness instructions are added before logging, so the task log shows exactly what is
        // sent.
        systemInstructions = CurrentAiContext.AddFreshnessInstructions(systemInstructions);
        AiTaskContext.Current?.AddInteractionMessage("System", systemInstructions);
        // Only the size of an attached image is recorded, not its data.
        AiTaskContext.Current?.AddInteractionMessage(
            "User",
            imageBytes is { Length: > 0 } ? $"{prompt}{Environment.NewLine}[Image attached: {imageBytes.Length:N0} bytes]" : prompt);
        Log.Debug(
            "AI request to {Provider}/{ModelId}. System instruction characters: {SystemInstructionLength}; prompt characters: {PromptLength}; image attached: {ImageAttached}",
            Key,
            modelId,
            systemInstructions.Length,
            prompt.Length,
            imageBytes is { Length: > 0 });

        // Caps the reply at 5000 output tokens; jsonOutput additionally asks Gemini for a JSON
        // response body.
        var generationConfig = new Dictionary<string, object> { ["maxOutputTokens"] = 5000 };
        if (jsonOutput)
        {
            generationConfig["responseMimeType"] = "application/json";
        }

        AiTaskContext.Current?.ReportProgress($"Sending request to {Key}/{modelId}.");
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to respond.");
        using var document = await PostAsync(apiKey, $"models/{modelId}:generateContent", new
        {
            systemInstruction = new { parts = new[] { new { text = systemInstructions } } },
            contents = new[] { new { role = "user", parts = CreateParts(prompt, imageBytes) } },
            generationConfig
        }, cancellationToken).ConfigureAwait(false);

        // Joins every text part of the first candidate, skipping parts marked as thoughts, so only
        // the visible answer is returned.
        var text = string.Concat(ReadResponseParts(document.RootElement)
            .Where(part => part.TryGetProperty("text", out _) && !(part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True))
            .Select(part => ReadString(part, "text")));
        // A reply with no candidates, or with only thought parts, ends here.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("Gemini returned no text content.");

        AiTaskContext.Current?.ReportProgress($"Received a {text.Length:N0}-character response from {Key}/{modelId}.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", text);
        Log.Debug("AI response from {Provider}/{ModelId}: {ResponseCharacters} characters", Key, modelId, text.Length);
        return text;
    }

    public async Task<byte[]> GenerateImageAsync(
        IAiProviderSettings credentials,
        string modelId,
        string prompt,
        string aspectRatio,
        CancellationToken cancellationToken = default,
        byte[]? referenceImageBytes = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);

        var apiKey = GetRequiredApiKey(credentials);
        Log.Debug(
            "AI image request to {Provider}/{ModelId}; prompt characters {PromptLength}; aspect ratio {AspectRatio}; reference image bytes {ImageBytes}",
            Key,
            modelId,
            prompt.Length,
            aspectRatio,
            referenceImageBytes?.Length ?? 0);
        AiTaskContext.Current?.ReportProgress($"Sending image-generation request to {Key}/{modelId}.");
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to generate the image.");

        string? base64;
        // Ids starting with "imagen" use the predict call with the nearest supported ratio. Other
        // models use generateContent, asking for text and image output with the ratio passed
        // unchanged and the reference image attached as a part; Imagen requests send no reference
        // image.
        if (modelId.StartsWith("imagen", StringComparison.OrdinalIgnoreCase))
        {
            using var document = await PostAsync(apiKey, $"models/{modelId}:predict", new
            {
                instances = new[] { new { prompt } },
                parameters = new { sampleCount = 1, aspectRatio = GetImagenAspectRatio(aspectRatio) }
            }, cancellationToken).ConfigureAwait(false);
            // Takes the first prediction that carries base64 image bytes.
            base64 = document.RootElement.TryGetProperty("predictions", out var predictions) && predictions.ValueKind == JsonValueKind.Array
                ? predictions.EnumerateArray().Select(prediction => ReadString(prediction, "bytesBase64Encoded")).FirstOrDefault(data => data is not null)
                : null;
        }
        else
        {
            using var document = await PostAsync(apiKey, $"models/{modelId}:generateContent", new
            {
                contents = new[] { new { role = "user", parts = CreateParts(prompt, referenceImageBytes) } },
                generationConfig = new
                {
                    responseModalities = new[] { "TEXT", "IMAGE" },
                    imageConfig = new { aspectRatio }
                }
            }, cancellationToken).ConfigureAwait(false);
            // Takes the first part with inline data; any text parts in the reply are ignored.
            base64 = ReadResponseParts(document.RootElement)
                .Select(part => part.TryGetProperty("inlineData", out var inline) ? ReadString(inline, "data") : null)
                .FirstOrDefault(data => data is not null);
        }

        if (string.IsNullOrWhiteSpace(base64)) throw new InvalidDataException("Gemini returned no image data.");

        // Invalid base64 makes Convert.FromBase64String throw FormatException.
        var imageBytes = Convert.FromBase64String(base64);
        AiTaskContext.Current?.ReportProgress($"Image generation completed; received {imageBytes.Length:N0} bytes.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", $"Image generation completed; returned {imageBytes.Length:N0} image bytes.");
        Log.Debug("AI image response from {Provider}/{ModelId}: {ImageBytes} bytes", Key, modelId, imageBytes.Length);
        return imageBytes;
    }

    public async Task<byte[]> GenerateVideoAsync(
        IAiProviderSettings credentials,
        string videoPrompt,
        byte[]? referenceImageBytes,
        string aspectRatio,
        string duration,
        string resolution,
        CancellationToken cancellationToken = default,
        byte[]? referenceAudioBytes = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPrompt);
        // Accepts digits with an optional trailing "s", so "8s" or "8" gives 8. NumberStyles.None
        // rejects signs, decimals and inner spaces, and the check rejects 0.
        if (!int.TryParse(duration.Trim().TrimEnd('s', 'S'), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0)
        {
            throw new ArgumentException("Duration must be a whole number of seconds, such as \"8s\".", nameof(duration));
        }

        var apiKey = GetRequiredApiKey(credentials);
        // A dictionary keeps the image and audio keys out of the request when no reference is
        // given. The image is labelled PNG and the audio MPEG whatever their actual format.
        var instance = new Dictionary<string, object> { ["prompt"] = videoPrompt };
        if (referenceImageBytes is { Length: > 0 })
        {
            instance["image"] = new { bytesBase64Encoded = Convert.ToBase64String(referenceImageBytes), mimeType = "image/png" };
        }

        if (referenceAudioBytes is { Length: > 0 })
        {
            instance["audio"] = new { bytesBase64Encoded = Convert.ToBase64String(referenceAudioBytes), mimeType = "audio/mpeg" };
        }

        AiTaskContext.Current?.AddInteractionMessage("User", videoPrompt);
        Log.Debug(
            "AI video request to {Provider}/{ModelId}; prompt characters {PromptLength}; aspect ratio {AspectRatio}; duration {Seconds}s; resolution {Resolution}",
            Key,
            VideoModelId,
            videoPrompt.Length,
            aspectRatio,
            seconds,
            resolution);
        AiTaskContext.Current?.ReportProgress($"Sending video-generation request to {Key}/{VideoModelId}.");
        // The video always runs on VideoModelId; this method takes no model id.
        using var started = await PostAsync(apiKey, $"models/{VideoModelId}:predictLongRunning", new
        {
            instances = new[] { instance },
            parameters = new { aspectRatio, durationSeconds = seconds, resolution }
        }, cancellationToken).ConfigureAwait(false);

        // The operation name is the path polled below, relative to ApiEndpoint.
        var operationName = ReadString(started.RootElement, "name")
            ?? throw new InvalidDataException("Gemini returned no video operation name.");
        // Cloned so the element stays usable after its JsonDocument is disposed; each polled
        // document is disposed at the end of its iteration.
        var operation = started.RootElement.Clone();
        // Repeats until the operation reports done as true. If the first reply is already done, no
        // poll is sent. There is no poll limit; cancellation or a failing request ends the wait
        // early.
        for (var poll = 0; !(operation.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True); poll++)
        {
            AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{VideoModelId} to finish the video.");
            if (poll > 0)
            {
                await Task.Delay(VideoPollInterval, cancellationToken).ConfigureAwait(false);
            }

            using var polled = await SendAsync(apiKey, HttpMethod.Get, $"{ApiEndpoint}/{operationName}", null, cancellationToken).ConfigureAwait(false);
            operation = polled.RootElement.Clone();
        }

        // A finished operation that has an error property is a failure, even if it also has a
        // response.
        if (operation.TryGetProperty("error", out var error))
        {
            throw new InvalidOperationException($"Gemini video generation failed: {ReadString(error, "message") ?? "No error details were returned."}");
        }

        // Follows response → generateVideoResponse → generatedSamples and takes the first sample
        // that has a video URI.
        var videoUri = operation.TryGetProperty("response", out var result)
            && result.TryGetProperty("generateVideoResponse", out var videoResponse)
            && videoResponse.TryGetProperty("generatedSamples", out var samples)
            && samples.ValueKind == JsonValueKind.Array
                ? samples.EnumerateArray()
                    .Select(sample => sample.TryGetProperty("video", out var video) ? ReadString(video, "uri") : null)
                    .FirstOrDefault(uri => uri is not null)
                : null;
        if (string.IsNullOrWhiteSpace(videoUri)) throw new InvalidDataException("Gemini returned no generated video.");

        AiTaskContext.Current?.ReportProgress("Downloading the generated video.");
        // The download also needs the API key header.
        using var download = new HttpRequestMessage(HttpMethod.Get, videoUri);
        download.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);
        using var response = await ApiClient.SendAsync(download, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Gemini returned HTTP {(int)response.StatusCode} while downloading the video.", null, response.StatusCode);
        }

        var videoBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        AiTaskContext.Current?.ReportProgress($"Video generation completed; received {videoBytes.Length:N0} bytes.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", $"Video generation completed; returned {videoBytes.Length:N0} video bytes.");
        Log.Debug("AI video response from {Provider}/{ModelId}: {VideoBytes} bytes", Key, VideoModelId, videoBytes.Length);
        return videoBytes;
    }

    /// <summary>
    /// Gemini has no chat client here, so callers must use GenerateResponseAsync for this provider.
    /// </summary>
    public IChatClient CreateChatClient(IAiProviderSettings credentials, string modelId)
    {
        throw new NotSupportedException("Gemini requests use the provider's Gemini API adapter.");
    }

    /// <summary>
    /// Unlike GetModelsAsync, a generation request without a key throws instead of returning an
    /// error entry.
    /// </summary>
    private string GetRequiredApiKey(IAiProviderSettings credentials)
    {
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("Add a Gemini API key in the Providers manager first.");
        return apiKey;
    }

    private Task<JsonDocument> PostAsync(string apiKey, string method, object body, CancellationToken cancellationToken)
    {
        return SendAsync(apiKey, HttpMethod.Post, $"{ApiEndpoint}/{method}", body, cancellationToken);
    }

    /// <summary>
    /// A null body sends no content, as the operation poll does. The body is read before the status
    /// check so an error reply can be parsed for its message.
    /// </summary>
    private static async Task<JsonDocument> SendAsync(string apiKey, HttpMethod method, string url, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        request.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);
        using var response = await ApiClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Gemini API returned HTTP {(int)response.StatusCode}: {ReadApiError(payload)}", null, response.StatusCode);
        }

        return JsonDocument.Parse(payload);
    }

    /// <summary>
    /// An image, when present, follows the text as inline base64 data labelled PNG; a null or empty
    /// array sends text only.
    /// </summary>
    private static object[] CreateParts(string text, byte[]? imageBytes)
    {
        return imageBytes is { Length: > 0 }
            ? [new { text }, new { inlineData = new { mimeType = "image/png", data = Convert.ToBase64String(imageBytes) } }]
            : [new { text }];
    }

    /// <summary>
    /// A reply without a candidates array gives no parts, which callers then report as missing text
    /// or image data.
    /// </summary>
    private static IEnumerable<JsonElement> ReadResponseParts(JsonElement root)
    {
        if (!root.TryGetProperty("candidates", out var candidates) || candidates.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return candidates.EnumerateArray()
            .Take(1)
            .SelectMany(candidate => candidate.TryGetProperty("content", out var content)
                && content.TryGetProperty("parts", out var parts)
                && parts.ValueKind == JsonValueKind.Array
                    ? parts.EnumerateArray().ToArray()
                    : [])
            .ToArray();
    }

    /// <summary>
    /// Example: "2:3" is 0.667, and 3:4 is nearest in log space (|ln 0.667 − ln 0.75| ≈ 0.12,
    /// against 0.17 for 9:16), so "3:4" is sent. "21:9" maps to "16:9". Using logarithms makes a
    /// ratio and its inverse equally far from 1:1. On a tie, MinBy keeps the earlier list entry.
    /// </summary>
    private static string GetImagenAspectRatio(string aspectRatio)
    {
        // TrimEntries lets " 16 : 9 " parse; a missing colon, extra parts or non-positive numbers
        // throw ArgumentException.
        var components = aspectRatio.Split(':', StringSplitOptions.TrimEntries);
        if (components.Length != 2 ||
            !double.TryParse(components[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) ||
            !double.TryParse(components[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height) ||
            width <= 0 || height <= 0)
        {
            throw new ArgumentException("Aspect ratio must be expressed as positive width:height values.", nameof(aspectRatio));
        }

        // Imagen accepts only a few ratios; use the nearest one.
        return ImagenAspectRatios.MinBy(candidate =>
        {
            var parts = candidate.Split(':');
            return Math.Abs(Math.Log(width / height) - Math.Log(double.Parse(parts[0], CultureInfo.InvariantCulture) / double.Parse(parts[1], CultureInfo.InvariantCulture)));
        })!;
    }

    /// <summary>
    /// An id starting with "imagen", or containing "-image" anywhere (even after "gemini"), is
    /// image generation only. Other "gemini" ids, except embedding models, take text and image
    /// input. Everything else gets None, so ResolveModelAsync never chooses it for any capability.
    /// </summary>
    private static AiModelCapability ClassifyGeminiModel(string id)
    {
        var normalized = id.ToLowerInvariant();
        if (normalized.StartsWith("imagen", StringComparison.Ordinal) || normalized.Contains("-image", StringComparison.Ordinal))
        {
            return AiModelCapability.ImageGeneration;
        }

        return normalized.StartsWith("gemini", StringComparison.Ordinal) && !normalized.Contains("embedding", StringComparison.Ordinal)
            ? AiModelCapability.TextGeneration | AiModelCapability.ImageInput
            : AiModelCapability.None;
    }

    /// <summary>
    /// Returns error.message when the body has one, a fixed text when the body is not valid JSON,
    /// and another fixed text when it is JSON without a message.
    /// </summary>
    private static string ReadApiError(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.TryGetProperty("error", out var error) && ReadString(error, "message") is { } message)
            {
                return message;
            }
        }
        catch (JsonException)
        {
            return "Gemini returned an unreadable error response.";
        }

        return "No error details were returned.";
    }

    /// <summary>
    /// Returns null unless the element is an object whose property is a string, so unexpected
    /// shapes give null instead of throwing.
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
