// Plain stand-in for the OpenAI, OpenAI-compatible, Anthropic and Gemini services, none of which can
// be reached from this machine. One server answers for every provider: it routes by the end of the
// request path, whatever comes before it, and answers each API in its own wire format with text and
// images computed from the request. Keys are not checked. Start it with
//   dotnet run --project stubs/AiProviderStandIn -- --urls http://127.0.0.1:5057 [--models id1,id2,...]
// and import stubs/standin-vault.json into the provider vault to point every provider at it.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace AiProviderStandIn;

public static class StandInServer
{
    public static readonly string[] DefaultModels =
    [
        "gpt-4o",
        "gpt-image-1",
        "claude-sonnet-4-5",
        "gemini-2.5-flash",
        "gemini-2.5-flash-image",
        "imagen-4.0-generate-001",
        "veo-3.1-generate-preview",
        "llama-3.3-70b-versatile"
    ];

    private enum Shape { OpenAi, Anthropic, Gemini }

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>Builds the server; pass --urls to choose where it listens (port 0 picks a free one).</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var models = (app.Configuration["models"] ?? string.Join(',', DefaultModels))
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var videos = new ConcurrentDictionary<string, byte[]>();
        app.Map("/{**path}", (Delegate)((HttpContext context) => HandleAsync(context, models, videos)));
        return app;
    }

    private static async Task<IResult> HandleAsync(HttpContext context, string[] models, ConcurrentDictionary<string, byte[]> videos)
    {
        var request = context.Request;
        var path = request.Path.Value ?? string.Empty;
        if (HttpMethods.IsGet(request.Method))
        {
            // Every GET path ending in /models gets this same list, whatever provider prefix comes
            // before it. The one body carries both the data array that OpenAI and Anthropic
            // clients read and the models array that Gemini clients read, where each real service
            // sends only its own.
            if (path.EndsWith("/models", StringComparison.Ordinal)) return ListModels(models);
            var operation = Regex.Match(path, @"/operations/([^/]+)$");
            // A video operation is reported done on its first poll, unlike the real Gemini API,
            // where a predictLongRunning operation stays running for a while. An unknown id falls
            // through to the download match below and gets 404.
            if (operation.Success && videos.ContainsKey(operation.Groups[1].Value))
            {
                var id = operation.Groups[1].Value;
                var uri = $"{request.Scheme}://{request.Host}/v1beta/files/{id}:download?alt=media";
                return Results.Json(new
                {
                    name = path.TrimStart('/'),
                    done = true,
                    response = new { generateVideoResponse = new { generatedSamples = new[] { new { video = new { uri } } } } }
                });
            }

            var download = Regex.Match(path, @"/files/([^/]+):download$");
            return download.Success && videos.TryGetValue(download.Groups[1].Value, out var video)
                ? Results.Bytes(video, "video/mp4")
                : Results.NotFound();
        }

        if (!HttpMethods.IsPost(request.Method)) return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);

        if (path.EndsWith("/images/edits", StringComparison.Ordinal))
        {
            var form = await request.ReadFormAsync();
            var editModel = form["model"].ToString();
            if (!models.Contains(editModel)) return ModelNotFound(Shape.OpenAi, editModel);
            var source = form.Files.GetFile("image");
            using var sourceBytes = new MemoryStream();
            if (source is not null) await source.CopyToAsync(sourceBytes);
            var (width, height) = ParseSize(form["size"].ToString());
            // The edit never touches the source pixels. It draws a plain fill whose colour comes
            // from the prompt plus the SHA-256 of the uploaded file, where the real endpoint
            // returns an edited picture.
            var edited = DrawPng(width, height, form["prompt"] + "\n" + Convert.ToBase64String(SHA256.HashData(sourceBytes.ToArray())));
            return Results.Json(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { new { b64_json = Convert.ToBase64String(edited) } } });
        }

        var body = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
        var gemini = Regex.Match(path, @"/models/([^/:]+):(\w+)$");
        var shape = gemini.Success ? Shape.Gemini : path.EndsWith("/messages", StringComparison.Ordinal) ? Shape.Anthropic : Shape.OpenAi;
        var model = gemini.Success ? gemini.Groups[1].Value : body["model"]?.GetValue<string>() ?? string.Empty;
        if (!models.Contains(model)) return ModelNotFound(shape, model);

        if (gemini.Success)
        {
            return gemini.Groups[2].Value switch
            {
                "generateContent" => GeminiGenerateContent(model, body),
                "predict" => GeminiPredict(body),
                "predictLongRunning" => GeminiStartVideo(model, body, videos),
                _ => Results.NotFound()
            };
        }

        if (path.EndsWith("/responses", StringComparison.Ordinal)) return OpenAiResponses(model, body);
        if (path.EndsWith("/chat/completions", StringComparison.Ordinal)) return ChatCompletions(model, body);
        if (path.EndsWith("/messages", StringComparison.Ordinal)) return AnthropicMessages(model, body);
        if (path.EndsWith("/images/generations", StringComparison.Ordinal))
        {
            var (width, height) = ParseSize(body["size"]?.GetValue<string>() ?? "1024x1024");
            // One image comes back whatever n asks for, unlike the real images API.
            var image = DrawPng(width, height, body["prompt"]?.GetValue<string>() ?? string.Empty);
            return Results.Json(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { new { b64_json = Convert.ToBase64String(image) } } });
        }

        return Results.NotFound();
    }

    private static IResult ListModels(string[] models)
    {
        // The creation times are made up: each model is one day older than the one listed before
        // it. With the default list, gpt-4o gets now and gpt-image-1 gets now minus 86400 seconds.
        var newest = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The first listed model is the newest.
        var created = models.Select((id, index) => (id, created: newest - index * 86400L)).ToArray();
        return Results.Json(new
        {
            @object = "list",
            data = created.Select(model => new
            {
                id = model.id,
                @object = "model",
                created = model.created,
                owned_by = "stand-in",
                display_name = model.id,
                created_at = DateTimeOffset.FromUnixTimeSeconds(model.created).ToString("O", CultureInfo.InvariantCulture)
            }),
            models = models.Select(id => new
            {
                name = "models/" + id,
                displayName = id,
                description = $"Stand-in model {id}.",
                supportedGenerationMethods = new[] { "generateContent", "predict", "predictLongRunning" }
            })
        });
    }

    private static IResult OpenAiResponses(string model, JsonNode body)
    {
        var system = body["instructions"]?.GetValue<string>() ?? string.Empty;
        var input = body["input"];
        string user;
        string? image = null;
        if (input is JsonArray items)
        {
            var parts = items.SelectMany(item => item?["content"] as JsonArray ?? []).ToArray();
            user = string.Join("\n", parts.Where(part => (string?)part?["type"] == "input_text").Select(part => (string?)part?["text"]));
            image = parts.Where(part => (string?)part?["type"] == "input_image").Select(part => (string?)part?["image_url"]).FirstOrDefault();
        }
        else
        {
            user = input?.GetValue<string>() ?? string.Empty;
        }

        var text = Reply("responses", model, system, user, image);
        return Results.Json(new
        {
            id = "resp_" + Guid.NewGuid().ToString("N"),
            @object = "response",
            created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            status = "completed",
            model,
            output = new[]
            {
                new
                {
                    type = "message",
                    id = "msg_" + Guid.NewGuid().ToString("N"),
                    status = "completed",
                    role = "assistant",
                    content = new[] { new { type = "output_text", text, annotations = Array.Empty<object>() } }
                }
            }
        });
    }

    private static IResult ChatCompletions(string model, JsonNode body)
    {
        var messages = body["messages"] as JsonArray ?? [];
        string Text(string role) => string.Join("\n", messages
            .Where(message => (string?)message?["role"] == role)
            .SelectMany(message => message?["content"] is JsonArray parts
                ? parts.Where(part => (string?)part?["type"] == "text").Select(part => (string?)part?["text"])
                : [(string?)message?["content"]]));
        var image = messages
            .SelectMany(message => message?["content"] as JsonArray ?? [])
            .Where(part => (string?)part?["type"] == "image_url")
            .Select(part => (string?)part?["image_url"]?["url"])
            .FirstOrDefault();
        // Tokens are not counted. prompt_tokens is always 0 and completion_tokens is the reply
        // length divided by 4, so a 42-character reply gives 10.
        var text = Reply("chat/completions", model, Text("system"), Text("user"), image);
        return Results.Json(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model,
            choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = "stop" } },
            usage = new { prompt_tokens = 0, completion_tokens = text.Length / 4, total_tokens = text.Length / 4 }
        });
    }

    private static IResult AnthropicMessages(string model, JsonNode body)
    {
        var parts = (body["messages"] as JsonArray ?? []).SelectMany(message => message?["content"] as JsonArray ?? []).ToArray();
        var user = string.Join("\n", parts.Where(part => (string?)part?["type"] == "text").Select(part => (string?)part?["text"]));
        var image = parts.Where(part => (string?)part?["type"] == "image").Select(part => (string?)part?["source"]?["data"]).FirstOrDefault();
        var text = Reply("messages", model, body["system"]?.GetValue<string>() ?? string.Empty, user, image);
        return Results.Json(new
        {
            id = "msg_" + Guid.NewGuid().ToString("N"),
            type = "message",
            role = "assistant",
            model,
            content = new[] { new { type = "text", text } },
            stop_reason = "end_turn",
            usage = new { input_tokens = user.Length / 4, output_tokens = text.Length / 4 }
        });
    }

    private static IResult GeminiGenerateContent(string model, JsonNode body)
    {
        var parts = (body["contents"] as JsonArray ?? []).SelectMany(content => content?["parts"] as JsonArray ?? []).ToArray();
        var user = string.Join("\n", parts.Select(part => (string?)part?["text"]).Where(text => text is not null));
        var image = parts.Select(part => (string?)part?["inlineData"]?["data"]).FirstOrDefault(data => data is not null);
        var wantsImage = (body["generationConfig"]?["responseModalities"] as JsonArray ?? []).Any(modality => (string?)modality == "IMAGE");
        object[] reply = wantsImage
            ? [
                new { text = $"{model} drew an image for: {FirstLine(user)}" },
                new
                {
                    inlineData = new
                    {
                        mimeType = "image/png",
                        data = Convert.ToBase64String(DrawPng(AspectSize(body["generationConfig"]?["imageConfig"]?["aspectRatio"]?.GetValue<string>()), user + image))
                    }
                }
            ]
            : [new { text = Reply("generateContent", model, (string?)body["systemInstruction"]?["parts"]?[0]?["text"] ?? string.Empty, user, image) }];
        return Results.Json(new
        {
            candidates = new[] { new { content = new { role = "model", parts = reply }, finishReason = "STOP", index = 0 } },
            modelVersion = model
        });
    }

    private static IResult GeminiPredict(JsonNode body)
    {
        var prompt = (string?)body["instances"]?[0]?["prompt"] ?? string.Empty;
        var image = DrawPng(AspectSize((string?)body["parameters"]?["aspectRatio"]), prompt);
        return Results.Json(new { predictions = new[] { new { bytesBase64Encoded = Convert.ToBase64String(image), mimeType = "image/png" } } });
    }

    private static IResult GeminiStartVideo(string model, JsonNode body, ConcurrentDictionary<string, byte[]> videos)
    {
        var instance = body["instances"]?[0];
        var parameters = body["parameters"];
        var id = Guid.NewGuid().ToString("N");
        // A small payload built from the request; it is not a playable video.
        videos[id] = Encoding.UTF8.GetBytes(
            $"STAND-IN VIDEO\nmodel: {model}\nprompt: {(string?)instance?["prompt"]}\n" +
            $"aspectRatio: {parameters?["aspectRatio"]}\ndurationSeconds: {parameters?["durationSeconds"]}\nresolution: {parameters?["resolution"]}\n" +
            $"image bytes: {Base64Length((string?)instance?["image"]?["bytesBase64Encoded"])}\naudio bytes: {Base64Length((string?)instance?["audio"]?["bytesBase64Encoded"])}\n");
        return Results.Json(new { name = $"models/{model}/operations/{id}" });
    }

    private static IResult ModelNotFound(Shape shape, string model)
    {
        object error = shape switch
        {
            Shape.Anthropic => new { type = "error", error = new { type = "not_found_error", message = $"model: {model}" } },
            Shape.Gemini => new { error = new { code = 404, message = $"models/{model} is not found for API version v1beta.", status = "NOT_FOUND" } },
            _ => new { error = new { message = $"The model `{model}` does not exist or you do not have access to it.", type = "invalid_request_error", param = "model", code = "model_not_found" } }
        };
        return Results.Json(error, statusCode: StatusCodes.Status404NotFound);
    }

    /// <summary>Computes the reply text from the request: the JSON the prompt asks for, else one paragraph.</summary>
    private static string Reply(string api, string model, string system, string user, string? image)
    {
        var request = system + "\n" + user;
        var topic = Regex.Match(user, @"(?:about: |Topic or direction: )([^\n]+)").Groups[1].Value.Trim();
        var subject = topic.Length > 0 ? topic : FirstLine(user);
        // A request such as "JSON object with caption, imagePrompt and feeling." gets back an
        // object with exactly those three keys. The split drops the commas and the "and", and each
        // value is made from the topic and the model.
        var fields = Regex.Match(request, @"(?:JSON object with|string fields) ([A-Za-z, ]+?)\.");
        if (fields.Success)
        {
            // A one-word topic, with no "User clarification:" yet in the request, makes the reply
            // ask a clarifying question and leave caption and imagePrompt empty.
            var asks = topic.Length > 0 && !topic.Contains(' ') && !request.Contains("User clarification:", StringComparison.Ordinal);
            var reply = new JsonObject();
            foreach (var field in Regex.Split(fields.Groups[1].Value, @",\s*(?:and\s+)?|\s+and\s+").Select(name => name.Trim()).Where(name => name.Length > 0))
            {
                reply[field] = field switch
                {
                    "clarifyingQuestion" => asks ? $"Which side of {topic} should the post be about?" : string.Empty,
                    "suggestedTopic" => string.Empty,
                    "caption" or "imagePrompt" when asks => string.Empty,
                    _ => $"{field} for {subject} ({model})" + (image is null ? string.Empty : $", with the attached {DescribeImage(image)}")
                };
            }

            return reply.ToJsonString();
        }

        if (request.Contains("JSON array", StringComparison.Ordinal))
        {
            return JsonSerializer.Serialize(Enumerable.Range(1, 3).Select(index => $"{subject} — idea {index} ({model})"));
        }

        return $"{model} answers \"{subject}\" through {api} in {user.Length:N0} characters of request" +
            (image is null ? "." : $", looking at the attached {DescribeImage(image)}.");
    }

    private static string FirstLine(string text)
    {
        var line = text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return line.Length > 120 ? line[..120] : line;
    }

    private static string DescribeImage(string image)
    {
        var base64 = image.StartsWith("data:", StringComparison.Ordinal) ? image[(image.IndexOf(',') + 1)..] : image;
        using var codec = SKCodec.Create(new SKMemoryStream(Convert.FromBase64String(base64)));
        return codec is null ? "unreadable image" : $"{codec.Info.Width}x{codec.Info.Height} image";
    }

    private static int Base64Length(string? base64) => base64 is null ? 0 : Convert.FromBase64String(base64).Length;

    private static (int Width, int Height) ParseSize(string size)
    {
        var parts = size.Split('x');
        // An unparsable or non-positive size gives 1024x1024 here, where the real OpenAI image
        // endpoints reject an unsupported size with an error.
        return parts.Length == 2 && int.TryParse(parts[0], out var width) && int.TryParse(parts[1], out var height) && width > 0 && height > 0
            ? (width, height)
            : (1024, 1024);
    }

    private static (int Width, int Height) AspectSize(string? aspectRatio)
    {
        var parts = (aspectRatio ?? "1:1").Split(':');
        var ratio = parts.Length == 2
            && double.TryParse(parts[0], CultureInfo.InvariantCulture, out var width)
            && double.TryParse(parts[1], CultureInfo.InvariantCulture, out var height)
            && width > 0 && height > 0
                ? width / height
                : 1;
        // The long side is always 1024 and the short side is rounded: 16:9 gives 1024x576 and 9:16
        // gives 576x1024.
        return ratio >= 1 ? (1024, (int)Math.Round(1024 / ratio)) : ((int)Math.Round(1024 * ratio), 1024);
    }

    private static byte[] DrawPng((int Width, int Height) size, string prompt) => DrawPng(size.Width, size.Height, prompt);

    /// <summary>A PNG of the size, filled with a colour taken from the prompt's hash.</summary>
    private static byte[] DrawPng(int width, int height, string prompt)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(prompt));
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(hash[0], hash[1], hash[2]));
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
