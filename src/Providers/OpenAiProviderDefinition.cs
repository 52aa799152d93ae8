/*
 * Adapts the OpenAI service to the provider interface. It relabels the base catalog's models using
 * local rules on each model id. Text goes to the `/responses` endpoint as raw HTTP and JSON,
 * optionally with one image. Images come either from the OpenAI SDK image client or, when a
 * reference image is supplied, from a multipart request to `/images/edits`. Both generation
 * methods resolve an API key from the settings and report progress and interaction messages to
 * `AiTaskContext.Current` when one is set, and aspect ratios written as "width:height" are mapped
 * to fixed sizes per model family.
 */
using System.ClientModel;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using OpenAI;
using OpenAI.Chat;
using OpenAI.Images;
using Serilog;
using Providers.AI;

namespace Providers.AI.Providers;

public sealed class OpenAiProviderDefinition() : OpenAiCompatibleProviderDefinition(
    AiProviderKey.OpenAI,
    "ChatGPT",
    "https://api.openai.com/v1",
    true,
    false,
    null), IAiProviderDefinition
{
    /// <summary>
    /// One static client is shared by every instance and every raw request here (responses and
    /// image edits); the `httpClient` passed to `GetModelsAsync` is a different object used only by
    /// the base class.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    public override async Task<AiProviderCatalogEntry> GetModelsAsync(
        HttpClient httpClient,
        IAiProviderSettings credentials,
        CancellationToken cancellationToken = default)
    {
        // Only a successful catalog is rewritten: each model record is copied with its
        // capabilities replaced by `ClassifyOpenAiModel`, while a catalog carrying an error is
        // returned untouched so the error reaches the caller.
        var catalog = await base.GetModelsAsync(httpClient, credentials, cancellationToken).ConfigureAwait(false);
        return catalog.Error is null
            ? catalog with
            {
                Models = catalog.Models
                    .Select(model => model with { Capabilities = ClassifyOpenAiModel(model.Id) })
                    .ToArray()
            }
            : catalog;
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
        // `systemInstructions` is not validated here; only the credentials, model id and prompt
        // are required.
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);

        // The freshness text is added before logging and recording, so the recorded and logged
        // instructions match what is actually sent.
        systemInstructions = CurrentAiContext.AddFreshnessInstructions(systemInstructions);
        AiTaskContext.Current?.AddInteractionMessage("System", systemInstructions);
        // The image is recorded only as a placeholder with its size formatted in the current
        // culture, e.g. 2048 bytes becomes "[Image attached: 2,048 bytes]" under an English
        // culture.
        AiTaskContext.Current?.AddInteractionMessage("User", imageBytes is { Length: > 0 }
            ? $"{prompt}{Environment.NewLine}[Image attached: {imageBytes.Length:N0} bytes]"
            : prompt);
        Log.Debug(
            "AI request to {Provider}/{ModelId}. System instruction characters: {SystemInstructionLength}; prompt characters: {PromptLength}; image attached: {ImageAttached}",
            Key,
            modelId,
            systemInstructions.Length,
            prompt.Length,
            imageBytes is { Length: > 0 });
        // The key is looked up after the interaction messages are recorded, so a missing key still
        // leaves the system and user messages in the task context.
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Add your OpenAI API key in API Keys & Settings first.");
        }

        // In JSON mode the prompt itself asks for JSON, alongside the `json_object` text format
        // set on the body further down.
        var text = jsonOutput ? $"Return the complete response as valid JSON.\r\n{prompt}" : prompt;
        // Typed as object so the serializer writes the runtime shape: a bare string for text-only
        // input, or an array holding one user message with an `input_text` part and an
        // `input_image` part.
        object input = text;
        if (imageBytes is { Length: > 0 })
        {
            // The data URL always declares PNG, whatever format the supplied bytes are in.
            var dataUrl = "data:image/png;base64," + Convert.ToBase64String(imageBytes);
            input = new object[]
            {
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "input_text", text },
                        new { type = "input_image", image_url = dataUrl },
                    }
                }
            };
        }

        var body = new Dictionary<string, object?>
        {
            ["model"] = modelId,
            ["instructions"] = systemInstructions,
            ["input"] = input,
            ["max_output_tokens"] = 5000,
        };
        if (jsonOutput)
        {
            body["text"] = new { format = new { type = "json_object" } };
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiEndpoint}/responses")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };

        // The bearer key is set per request rather than on the shared static client, so calls with
        // different keys do not interfere.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        AiTaskContext.Current?.ReportProgress($"Sending request to {Key}/{modelId}.");
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to respond.");
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an error payload can be parsed for its
        // message.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Falls back to this text when the error JSON has no string `error.message`; the
            // extraction matches `ReadApiError` except for the unreadable-body wording.
            var error = "No error details were returned.";
            try
            {
                using var document = JsonDocument.Parse(responseBody);
                if (document.RootElement.TryGetProperty("error", out var errorObject) &&
                    errorObject.TryGetProperty("message", out var message) &&
                    message.ValueKind == JsonValueKind.String)
                {
                    error = message.GetString();
                }
            }
            catch (JsonException)
            {
                error = "OpenAI returned an unreadable error response.";
            }

            // The HTTP status code is attached to the exception so callers can branch on it.
            throw new HttpRequestException(
                $"OpenAI Responses API returned {(int)response.StatusCode}: {error}",
                null,
                response.StatusCode);
        }

        // A success body that is not valid JSON makes this parse throw `JsonException` to the
        // caller.
        using var result = JsonDocument.Parse(responseBody);

        var root = result.RootElement;
        // A missing or non-string status is accepted; only an explicit status other than
        // "completed" is rejected.
        if (root.TryGetProperty("status", out var status) &&
            status.ValueKind == JsonValueKind.String &&
            status.GetString() != "completed")
        {
            throw new InvalidOperationException($"OpenAI response did not complete successfully (status: {status.GetString()}).");
        }

        var output = new StringBuilder();
        // Concatenates, in order, the text of every `output_text` part across all output items;
        // items without a content array are skipped.
        if (root.TryGetProperty("output", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                if (!item.TryGetProperty("content", out var contents) || contents.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var content in contents.EnumerateArray())
                {
                    var type = content.TryGetProperty("type", out var contentType) ? contentType.GetString() : null;
                    // A refusal part aborts the whole call, even if text from earlier parts was
                    // already collected.
                    if (type == "refusal")
                    {
                        throw new InvalidOperationException("OpenAI declined the request under its content policy.");
                    }

                    if (type == "output_text" && content.TryGetProperty("text", out var outputText))
                    {
                        output.Append(outputText.GetString());
                    }
                }
            }
        }

        // Guarantees the method never returns an empty string.
        if (output.Length == 0)
        {
            throw new InvalidOperationException("OpenAI returned no text output.");
        }

        var responseText = output.ToString();
        AiTaskContext.Current?.ReportProgress($"Received a {responseText.Length:N0}-character response from {Key}/{modelId}.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", responseText);
        Log.Debug("AI response from {Provider}/{ModelId}: {ResponseCharacters} characters", Key, modelId, responseText.Length);
        return responseText;
    }

    /// <summary>
    /// A non-empty reference image selects the edit path through raw HTTP; otherwise the image is
    /// generated through the SDK client. An empty array counts as no reference.
    /// </summary>
    public async Task<byte[]> GenerateImageAsync(
        IAiProviderSettings credentials,
        string modelId,
        string prompt,
        string aspectRatio,
        CancellationToken cancellationToken = default,
        byte[]? referenceImageBytes = null)
    {
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Add your OpenAI API key in API Keys & Settings first.");
        }

        if (referenceImageBytes is { Length: > 0 })
        {
            AiTaskContext.Current?.ReportProgress($"Sending image-edit request to {Key}/{modelId}.");
            Log.Debug(
                "AI image-edit request to {Provider}/{ModelId}; prompt characters {PromptLength}; aspect ratio {AspectRatio}; reference image bytes {ImageBytes}",
                Key,
                modelId,
                prompt.Length,
                aspectRatio,
                referenceImageBytes.Length);

            AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to finish editing the image.");
            // Progress messages bracket the edit call, and the result is recorded in the
            // interaction history as a byte count, not as image data.
            var editedBytes = await EditImageAsync(apiKey, modelId, prompt, aspectRatio, referenceImageBytes, cancellationToken).ConfigureAwait(false);
            AiTaskContext.Current?.ReportProgress($"Image edit completed; received {editedBytes.Length:N0} bytes.");
            AiTaskContext.Current?.AddInteractionMessage("Assistant", $"Image edit completed; returned {editedBytes.Length:N0} image bytes.");
            Log.Debug("AI image-edit response from {Provider}/{ModelId}: {ImageBytes} bytes", Key, modelId, editedBytes.Length);
            return editedBytes;
        }

        Log.Debug(
            "AI image request to {Provider}/{ModelId}; prompt characters {PromptLength}; aspect ratio {AspectRatio}; reference image bytes {ImageBytes}",
            Key,
            modelId,
            prompt.Length,
            aspectRatio,
            referenceImageBytes?.Length ?? 0);
        AiTaskContext.Current?.ReportProgress($"Sending image-generation request to {Key}/{modelId}.");
        // A new SDK client is built per call, pointed at the same base endpoint as the raw
        // requests.
        var client = new OpenAIClient(new ApiKeyCredential(apiKey), new OpenAIClientOptions { Endpoint = new Uri(ApiEndpoint) }).GetImageClient(modelId);
        // An invalid aspect ratio throws `ArgumentException` here, before any network call.
        var size = GetSupportedSize(modelId, aspectRatio);
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to generate the image.");
        var result = await client.GenerateImageAsync(prompt,
            new ImageGenerationOptions { Size = size, Quality = "high" },
            cancellationToken).ConfigureAwait(false);
        // The SDK returns the image as binary data; `ToArray` copies it into the byte array handed
        // back to the caller.
        var imageBytes = result.Value.ImageBytes.ToArray();
        AiTaskContext.Current?.ReportProgress($"Image generation completed; received {imageBytes.Length:N0} bytes.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", $"Image generation completed; returned {imageBytes.Length:N0} image bytes.");
        Log.Debug("AI image response from {Provider}/{ModelId}: {ImageBytes} bytes", Key, modelId, imageBytes.Length);
        return imageBytes;
    }

    /// <summary>
    /// Sends model, prompt, size, quality and the reference image as multipart form fields. The
    /// image field is labeled PNG with the file name origin.png and goes through the shared static
    /// client.
    /// </summary>
    private async Task<byte[]> EditImageAsync(
        string apiKey,
        string modelId,
        string prompt,
        string aspectRatio,
        byte[] referenceImageBytes,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiEndpoint}/images/edits")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", apiKey) },
            Content = new MultipartFormDataContent
            {
                { new StringContent(modelId), "model" },
                { new StringContent(prompt), "prompt" },
                { new StringContent(GetEditSize(modelId, aspectRatio)), "size" },
                { new StringContent("high"), "quality" },
                {
                    new ByteArrayContent(referenceImageBytes)
                    {
                        Headers = { ContentType = new MediaTypeHeaderValue("image/png") }
                    },
                    "image",
                    "origin.png"
                }
            }
        };

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"OpenAI image edit returned {(int)response.StatusCode}: {ReadApiError(responseBody)}",
                null,
                response.StatusCode);
        }

        using var document = JsonDocument.Parse(responseBody);
        // Only the first entry's `b64_json` string is used; any further entries in `data` are
        // ignored.
        var base64 = document.RootElement.TryGetProperty("data", out var data) &&
            data.ValueKind == JsonValueKind.Array &&
            data.GetArrayLength() > 0 &&
            data[0].TryGetProperty("b64_json", out var encoded) &&
            encoded.ValueKind == JsonValueKind.String
                ? encoded.GetString()
                : null;
        // A missing or blank value throws `InvalidOperationException`, and malformed base64 throws
        // `FormatException` from the decoder.
        return string.IsNullOrWhiteSpace(base64)
            ? throw new InvalidOperationException("OpenAI image edit returned no base64 image data.")
            : Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Maps a "width:height" ratio to a size string for the edits endpoint. For dall-e-3, a ratio
    /// below 0.9 gives portrait and above 1.1 gives landscape, so "3:4" (0.75) gives 1024x1792 and
    /// "0.95:1" gives 1024x1024. Other models count as square only within 0.02 of 1, so "3:4" gives
    /// 1024x1536 and "16:9" (about 1.78) gives 1536x1024.
    /// </summary>
    private static string GetEditSize(string modelId, string aspectRatio)
    {
        // Entries are trimmed, so "16 : 9" parses. Invariant-culture float parsing accepts "1.5:1"
        // but rejects "1,5:1", and three parts, non-numbers or a zero side throw.
        var components = aspectRatio.Split(':', StringSplitOptions.TrimEntries);
        if (components.Length != 2 ||
            !double.TryParse(components[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) ||
            !double.TryParse(components[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height) ||
            width <= 0 || height <= 0)
        {
            throw new ArgumentException("Aspect ratio must be expressed as positive width:height values.", nameof(aspectRatio));
        }

        var ratio = width / height;
        if (modelId.Equals("dall-e-3", StringComparison.OrdinalIgnoreCase))
        {
            return ratio < 0.9 ? "1024x1792" : ratio > 1.1 ? "1792x1024" : "1024x1024";
        }

        return Math.Abs(ratio - 1) < 0.02 ? "1024x1024" : ratio < 1 ? "1024x1536" : "1536x1024";
    }

    /// <summary>
    /// Reduces an error body to its `error.message` string, or to a fixed sentence when the body is
    /// not JSON or has no such field.
    /// </summary>
    private static string ReadApiError(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                return message.GetString()!;
            }
        }
        catch (JsonException)
        {
            return "The provider returned an unreadable error response.";
        }

        return "No error details were returned.";
    }

    /// <summary>
    /// Generation counterpart of `GetEditSize`, returning SDK size values. For dall-e-3, any ratio
    /// below 1 counts as portrait, so "0.95:1" yields 1024x1792 here but 1024x1024 from
    /// `GetEditSize`.
    /// </summary>
    private static GeneratedImageSize GetSupportedSize(string modelId, string aspectRatio)
    {
        var ratio = ParseAspectRatio(aspectRatio);
        var portrait = ratio < 1;
        if (modelId.Equals("dall-e-3", StringComparison.OrdinalIgnoreCase))
        {
            return portrait ? GeneratedImageSize.W1024xH1792 :
                ratio > 1.1 ? GeneratedImageSize.W1792xH1024 : GeneratedImageSize.W1024xH1024;
        }

        // The non-square sizes for other models are built from explicit dimensions, 1024x1536 for
        // portrait and 1536x1024 for landscape.
        return Math.Abs(ratio - 1) < 0.02
            ? GeneratedImageSize.W1024xH1024
            : portrait ? new GeneratedImageSize(1024, 1536) : new GeneratedImageSize(1536, 1024);
    }

    /// <summary>
    /// Returns width divided by height, e.g. "16:9" gives about 1.78. Zero or negative sides are
    /// rejected, which also rules out division by zero.
    /// </summary>
    private static double ParseAspectRatio(string aspectRatio)
    {
        var components = aspectRatio.Split(':', StringSplitOptions.TrimEntries);
        if (components.Length != 2 ||
            !double.TryParse(components[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) ||
            !double.TryParse(components[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height) ||
            width <= 0 || height <= 0)
        {
            throw new ArgumentException("Aspect ratio must be expressed as positive width:height values.", nameof(aspectRatio));
        }

        return width / height;
    }

    /// <summary>
    /// Order matters. Image-model prefixes are checked first, so "gpt-image-1" is
    /// `ImageGeneration`. Next, excluded keywords win over chat prefixes, so "gpt-4o-audio-preview"
    /// and "text-embedding-3-small" are `None`. Ids outside the chat prefixes are also `None`.
    /// Remaining ids get `TextGeneration`, with `ImageInput` added for the listed families:
    /// "gpt-4o-mini" gets both, while "gpt-3.5-turbo" and "chatgpt-4o-latest" get text only.
    /// </summary>
    private static AiModelCapability ClassifyOpenAiModel(string id)
    {
        // Lowercasing makes every prefix and keyword test case-insensitive.
        var normalized = id.ToLowerInvariant();
        if (normalized.StartsWith("gpt-image-", StringComparison.Ordinal) || normalized.StartsWith("dall-e-", StringComparison.Ordinal))
        {
            return AiModelCapability.ImageGeneration;
        }

        if (normalized.Contains("embed", StringComparison.Ordinal) ||
            normalized.Contains("moderation", StringComparison.Ordinal) ||
            normalized.Contains("whisper", StringComparison.Ordinal) ||
            normalized.Contains("transcribe", StringComparison.Ordinal) ||
            normalized.Contains("audio", StringComparison.Ordinal) ||
            normalized.Contains("tts", StringComparison.Ordinal))
        {
            return AiModelCapability.None;
        }

        if (!(normalized.StartsWith("gpt-", StringComparison.Ordinal) ||
            normalized.StartsWith("chatgpt-", StringComparison.Ordinal) ||
            normalized.StartsWith("o1", StringComparison.Ordinal) ||
            normalized.StartsWith("o3", StringComparison.Ordinal) ||
            normalized.StartsWith("o4", StringComparison.Ordinal)))
        {
            return AiModelCapability.None;
        }

        var capability = AiModelCapability.TextGeneration;
        if (normalized.StartsWith("gpt-4o", StringComparison.Ordinal) ||
            normalized.StartsWith("gpt-4.1", StringComparison.Ordinal) ||
            normalized.StartsWith("gpt-5", StringComparison.Ordinal) ||
            normalized.StartsWith("o1", StringComparison.Ordinal) ||
            normalized.StartsWith("o3", StringComparison.Ordinal) ||
            normalized.StartsWith("o4", StringComparison.Ordinal))
        {
            // Capabilities combine as flags, so vision-capable chat models carry both bits.
            capability |= AiModelCapability.ImageInput;
        }

        return capability;
    }
}
