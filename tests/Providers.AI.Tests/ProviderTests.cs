/*
 * Calls each AiProviderRegistry definition directly against the fixture server and checks model
 * listing and capability mapping, text replies in each wire format, image generation and editing,
 * and Gemini video. It also checks missing-key and unknown-model errors, plus
 * AiModelCatalogService caching and model resolution. Each test reimports the vault and passes the
 * returned settings to the definitions. Png and SizeOf are also used by OrchestratorTests to build
 * reference images and measure results.
 */
using System.ClientModel;
using System.Net;
using System.Text;
using System.Text.Json;
using Providers.AI.Providers;
using SkiaSharp;

namespace Providers.AI.Tests;

public sealed class ProviderTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// At 300x200, image-input replies end with "300x200 image".
    /// </summary>
    private static readonly byte[] ReferencePng = Png(300, 200);

    /// <summary>
    /// Encodes a solid teal bitmap of the given size as PNG.
    /// </summary>
    internal static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Teal);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>
    /// Decodes image bytes to read the dimensions a provider returned.
    /// </summary>
    internal static (int Width, int Height) SizeOf(byte[] png)
    {
        using var bitmap = SKBitmap.Decode(png);
        return (bitmap.Width, bitmap.Height);
    }

    /// <summary>
    /// Sends a fixed system prompt and a request for a post about "Autumn leaves". With json set,
    /// it appends a demand for a JSON object with caption and feeling. The image is attached when
    /// given.
    /// </summary>
    private static Task<string> AskAsync(IAiProviderSettings settings, AiProviderKey provider, string model, bool json = false, byte[]? image = null)
        => AiProviderRegistry.Get(provider).GenerateResponseAsync(
            settings, model, "Be brief.", "Write a post about: Autumn leaves" + (json ? "\nReturn only a JSON object with caption and feeling." : string.Empty), json, image);

    [Fact]
    public async Task ModelListsAreReadInEachProvidersShape()
    {
        var settings = standIn.ImportVault();

        // Fails the test if listing reported an error, then maps each model id to its
        // capabilities. ToDictionary throws on duplicate ids.
        async Task<Dictionary<string, AiModelCapability>> ListAsync(AiProviderKey provider)
        {
            var entry = await AiProviderRegistry.Get(provider).GetModelsAsync(standIn.Http, settings);
            Assert.Null(entry.Error);
            return entry.Models.ToDictionary(model => model.Id, model => model.Capabilities);
        }

        var openAi = await ListAsync(AiProviderKey.OpenAI);
        Assert.Equal(AiModelCapability.TextGeneration | AiModelCapability.ImageInput, openAi["gpt-4o"]);
        Assert.Equal(AiModelCapability.ImageGeneration, openAi["gpt-image-1"]);
        // The same id can map differently by provider: claude-sonnet-4-5 gets no capabilities in
        // OpenAI's list but TextGeneration in Anthropic's.
        Assert.Equal(AiModelCapability.None, openAi["claude-sonnet-4-5"]);
        var groq = await ListAsync(AiProviderKey.Groq);
        Assert.Equal(AiModelCapability.TextGeneration, groq["llama-3.3-70b-versatile"]);
        Assert.Equal(AiModelCapability.ImageGeneration, groq["imagen-4.0-generate-001"]);
        Assert.Equal(AiModelCapability.TextGeneration, (await ListAsync(AiProviderKey.Anthropic))["claude-sonnet-4-5"]);
        var gemini = await ListAsync(AiProviderKey.Gemini);
        Assert.Equal(AiModelCapability.TextGeneration | AiModelCapability.ImageInput, gemini["gemini-2.5-flash"]);
        Assert.Equal(AiModelCapability.ImageGeneration, gemini["gemini-2.5-flash-image"]);
        Assert.Equal(AiModelCapability.ImageGeneration, gemini["imagen-4.0-generate-001"]);
        Assert.Equal(AiModelCapability.None, gemini["veo-3.1-generate-preview"]);

        // A handler returning a fixed Cohere-shaped body checks the mapping on its own. Ids come
        // from "name", the embed model gets no capabilities, and the vision model gets text plus
        // image input. Comparing sequences also fixes the order: embed-v4.0 comes first, although
        // the body lists it second.
        using var cohereHttp = new HttpClient(new FixedResponseHandler("""{"models":[{"name":"command-a-vision"},{"name":"embed-v4.0"}]}"""));
        var cohere = await AiProviderRegistry.Get(AiProviderKey.Cohere).GetModelsAsync(cohereHttp, settings);
        Assert.Equal(
            new[] { ("embed-v4.0", AiModelCapability.None), ("command-a-vision", AiModelCapability.TextGeneration | AiModelCapability.ImageInput) },
            cohere.Models.Select(model => (model.Id, model.Capabilities)));
    }

    [Fact]
    public async Task ModelListsWithoutKeyOrCatalogCarryAnError()
    {
        // Without a key, listing returns an empty model list and an error message instead of
        // throwing.
        var settings = standIn.ImportVault(document => document.Keys.RemoveAll(key => key.ProviderId is "Mistral" or "Gemini" or "Anthropic"));

        foreach (var provider in new[] { AiProviderKey.Mistral, AiProviderKey.Gemini, AiProviderKey.Anthropic })
        {
            var entry = await AiProviderRegistry.Get(provider).GetModelsAsync(standIn.Http, settings);
            Assert.Empty(entry.Models);
            Assert.Contains("API key is not configured", entry.Error);
        }

        // Copilot reports that it has no catalog, and Ollama still lists models.
        Assert.Contains("does not publish a model catalog", (await AiProviderRegistry.Get(AiProviderKey.Copilot).GetModelsAsync(standIn.Http, settings)).Error);
        Assert.NotEmpty((await AiProviderRegistry.Get(AiProviderKey.Ollama).GetModelsAsync(standIn.Http, settings)).Models);
        // A 404 from the models endpoint propagates as HttpRequestException carrying the status,
        // unlike the missing-key case. The older settings object is reused, yet the new endpoint
        // takes effect, so the endpoint is read from the saved vault.
        standIn.ImportVault(document => document.Providers.Single(provider => provider.Id == "Groq").ModelsEndpoint = standIn.Address + "/missing");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => AiProviderRegistry.Get(AiProviderKey.Groq).GetModelsAsync(standIn.Http, settings));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public async Task EveryTextAdapterAnswersInItsOwnWireFormat()
    {
        var settings = standIn.ImportVault();

        // Each reply names the route it arrived on (responses, messages, generateContent,
        // chat/completions), which confirms the request format each adapter uses.
        Assert.Contains("gpt-4o answers \"Autumn leaves\" through responses", await AskAsync(settings, AiProviderKey.OpenAI, "gpt-4o"));
        Assert.Contains("claude-sonnet-4-5 answers \"Autumn leaves\" through messages", await AskAsync(settings, AiProviderKey.Anthropic, "claude-sonnet-4-5"));
        Assert.Contains("gemini-2.5-flash answers \"Autumn leaves\" through generateContent", await AskAsync(settings, AiProviderKey.Gemini, "gemini-2.5-flash"));
        Assert.Contains("llama-3.3-70b-versatile answers \"Autumn leaves\" through chat/completions", await AskAsync(settings, AiProviderKey.Mistral, "llama-3.3-70b-versatile"));

        // Groq and Cohere answer in JSON mode with a parsable caption field.
        foreach (var provider in new[] { AiProviderKey.Groq, AiProviderKey.Cohere })
        {
            using var json = JsonDocument.Parse(await AskAsync(settings, provider, "llama-3.3-70b-versatile", json: true));
            Assert.Equal("caption for Autumn leaves (llama-3.3-70b-versatile)", json.RootElement.GetProperty("caption").GetString());
        }

        // DeepSeek is paired with gpt-4o here. The feeling field reporting the image size shows
        // the image was carried in each provider's format.
        foreach (var (provider, model) in new[] { (AiProviderKey.OpenAI, "gpt-4o"), (AiProviderKey.Anthropic, "claude-sonnet-4-5"), (AiProviderKey.Gemini, "gemini-2.5-flash"), (AiProviderKey.DeepSeek, "gpt-4o") })
        {
            using var json = JsonDocument.Parse(await AskAsync(settings, provider, model, json: true, image: ReferencePng));
            Assert.EndsWith("with the attached 300x200 image", json.RootElement.GetProperty("feeling").GetString());
        }
    }

    [Fact]
    public async Task OllamaAnswersWithoutAnyKey()
    {
        // With every key removed, Ollama lists no key names yet still answers.
        var settings = standIn.ImportVault(document => document.Keys.Clear());

        Assert.Empty(AiProviderKeyStore.GetAvailableKeyNames(settings, "Ollama"));
        Assert.Contains("answers \"Autumn leaves\"", await AskAsync(settings, AiProviderKey.Ollama, "llama-3.3-70b-versatile"));
    }

    [Fact]
    public async Task ImagesAreGeneratedAndEditedAtTheRequestedShape()
    {
        var settings = standIn.ImportVault();
        var openAi = AiProviderRegistry.Get(AiProviderKey.OpenAI);
        var gemini = AiProviderRegistry.Get(AiProviderKey.Gemini);

        // OpenAI returns 1536x1024 for 3:2 and 1024x1536 for 2:3 when editing a reference image.
        // Gemini's flash image model returns 1024x576 for 16:9 (1024 × 9 / 16 = 576).
        Assert.Equal((1536, 1024), SizeOf(await openAi.GenerateImageAsync(settings, "gpt-image-1", "a fox", "3:2")));
        Assert.Equal((1024, 1536), SizeOf(await openAi.GenerateImageAsync(settings, "gpt-image-1", "a fox", "2:3", default, ReferencePng)));
        Assert.Equal((1024, 768), SizeOf(await gemini.GenerateImageAsync(settings, "imagen-4.0-generate-001", "a fox", "3:2")));
        Assert.Equal((1024, 576), SizeOf(await gemini.GenerateImageAsync(settings, "gemini-2.5-flash-image", "a fox", "16:9", default, ReferencePng)));
        // Groq has no image generation and throws NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => AiProviderRegistry.Get(AiProviderKey.Groq).GenerateImageAsync(settings, "gpt-image-1", "a fox", "1:1"));
    }

    [Fact]
    public async Task GeminiVideoIsPolledAndDownloaded()
    {
        var settings = standIn.ImportVault();

        var video = Encoding.UTF8.GetString(await new GeminiProviderDefinition().GenerateVideoAsync(settings, "waves at dusk", ReferencePng, "9:16", "6s", "1080p"));

        Assert.Contains("model: veo-3.1-generate-preview", video);
        Assert.Contains("prompt: waves at dusk", video);
        Assert.Contains("aspectRatio: 9:16\ndurationSeconds: 6\nresolution: 1080p", video);
        Assert.Contains($"image bytes: {ReferencePng.Length}", video);
        await Assert.ThrowsAsync<ArgumentException>(() => new GeminiProviderDefinition().GenerateVideoAsync(settings, "waves", ReferencePng, "9:16", "long", "720p"));
    }

    [Fact]
    public async Task MissingKeyFailsBeforeAnyRequestAndUnknownModelCarriesTheProvidersError()
    {
        // Four keys are removed and every endpoint is made unreachable, so an error naming the
        // provider's key shows the check happens before any request is sent.
        var settings = standIn.ImportVault(document =>
        {
            document.Keys.RemoveAll(key => key.ProviderId is "OpenAI" or "Groq" or "Gemini" or "Anthropic");
            document.Providers.ForEach(provider => provider.Endpoint = "http://127.0.0.1:9/unreachable");
        });

        foreach (var (provider, name) in new[] { (AiProviderKey.OpenAI, "OpenAI"), (AiProviderKey.Groq, "Groq"), (AiProviderKey.Gemini, "Gemini"), (AiProviderKey.Anthropic, "Anthropic") })
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AskAsync(settings, provider, "gpt-4o"));
            Assert.Contains($"Add", error.Message);
            Assert.Contains($"{name} API key", error.Message);
        }

        // Image generation checks the key the same way.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AiProviderRegistry.Get(AiProviderKey.OpenAI).GenerateImageAsync(settings, "gpt-image-1", "a fox", "1:1"));

        // The reimport restores keys and endpoints, so unknown models surface each provider's own
        // error text. Groq's error arrives as ClientResultException from the System.ClientModel
        // pipeline, and Anthropic's is checked by its 404 status.
        settings = standIn.ImportVault();
        Assert.Contains("The model `gpt-9` does not exist", (await Assert.ThrowsAsync<HttpRequestException>(() => AskAsync(settings, AiProviderKey.OpenAI, "gpt-9"))).Message);
        Assert.Contains("models/gemini-9 is not found", (await Assert.ThrowsAsync<HttpRequestException>(() => AskAsync(settings, AiProviderKey.Gemini, "gemini-9"))).Message);
        Assert.Contains("The model `gpt-9` does not exist", (await Assert.ThrowsAsync<ClientResultException>(() => AskAsync(settings, AiProviderKey.Groq, "gpt-9"))).Message);
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<HttpRequestException>(() => AskAsync(settings, AiProviderKey.Anthropic, "claude-9"))).StatusCode);
    }

    [Fact]
    public async Task CatalogKeepsFailuresPerProviderUntilRefreshed()
    {
        var vault = new AiProviderVaultService();
        // Mistral's models endpoint answers 404 for the first listing. The catalog keeps that
        // result across a vault reimport until forceRefresh reads the repaired endpoint.
        standIn.ImportVault(document => document.Providers.Single(provider => provider.Id == "Mistral").ModelsEndpoint = standIn.Address + "/missing");
        var catalog = new AiModelCatalogService(vault, standIn.Http);

        var first = await catalog.GetCatalogAsync();
        standIn.ImportVault();
        var kept = await catalog.GetCatalogAsync();
        var refreshed = await catalog.GetCatalogAsync(forceRefresh: true);

        // There is one entry per registry definition, in registry order, and Mistral's failure
        // does not stop Groq from listing.
        Assert.Equal(AiProviderRegistry.All.Select(definition => definition.Key), first.Providers.Select(entry => entry.Provider));
        Assert.Contains("HTTP 404", first.Providers.Single(entry => entry.Provider == AiProviderKey.Mistral).Error);
        Assert.NotEmpty(first.Providers.Single(entry => entry.Provider == AiProviderKey.Groq).Models);
        // The second call returns the same cached instance without fetching again.
        Assert.Same(first, kept);
        Assert.Null(refreshed.Providers.Single(entry => entry.Provider == AiProviderKey.Mistral).Error);
    }

    [Fact]
    public async Task ModelResolutionPrefersDefaultsThenTheNewestCapableCatalogModel()
    {
        var vault = new AiProviderVaultService();
        // Only ChatGPT keeps a default text model and no image defaults remain, so the other
        // resolutions fall back to the catalog.
        standIn.ImportVault(document =>
        {
            document.DefaultTextModels.Clear();
            document.DefaultTextModels["ChatGPT"] = "gpt-4o-mini";
            document.DefaultImageModels.Clear();
            document.Keys.RemoveAll(key => key.ProviderId == "Anthropic");
        });
        var catalog = new AiModelCatalogService(vault, standIn.Http);

        // The ChatGPT default applies to OpenAI through the alias. Groq, with no default, picks
        // gpt-4o from its catalog rather than llama-3.3-70b-versatile.
        Assert.Equal("gpt-4o-mini", await catalog.ResolveModelAsync(AiProviderKey.OpenAI, AiModelCapability.TextGeneration));
        Assert.Equal("gpt-4o", await catalog.ResolveModelAsync(AiProviderKey.Groq, AiModelCapability.TextGeneration));
        Assert.Equal("gpt-image-1", await catalog.ResolveModelAsync(AiProviderKey.OpenAI, AiModelCapability.ImageGeneration));
        Assert.Equal("gemini-2.5-flash", await catalog.ResolveModelAsync(AiProviderKey.Gemini, AiModelCapability.ImageInput));
        // Without an Anthropic key, resolution throws with a message naming the capability asked
        // for and the key error from the listing.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.ResolveModelAsync(AiProviderKey.Anthropic, AiModelCapability.TextGeneration));
        Assert.Contains("TextGeneration", error.Message);
        Assert.Contains("Anthropic API key is not configured", error.Message);
    }

    /// <summary>
    /// Answers every request with 200 and the same body whatever the URL, so a test can set a
    /// listing's content directly.
    /// </summary>
    private sealed class FixedResponseHandler(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
}
