/*
 * Checks how API keys, endpoints and model groups are read from the shared provider vault, and how
 * the image processor shrinks tall images. Each vault test rewrites the shared vault first through
 * SaveSharedVault. Provider names go through aliases before lookup: ChatGPT shares OpenAI's keys
 * and Imagen shares Gemini's.
 */
using Providers.AI.Images;
using Providers.AI.Providers;
using SkiaSharp;

namespace Providers.AI.Tests;

public sealed class KeyStoreAndEndpointTests
{
    /// <summary>
    /// Starts from the saved document with every key and key selection cleared, lets the test add
    /// its own, then saves and reloads the settings. Provider and endpoint entries stay as saved,
    /// so only keys are reset between tests.
    /// </summary>
    private static IAiProviderSettings SaveSharedVault(Action<AiProviderVaultDocument> change)
    {
        var vault = new AiProviderVaultService();
        var document = vault.LoadDocument();
        document.Keys.Clear();
        document.SelectedKeys.Clear();
        change(document);
        vault.SaveDocument(document);
        return vault.Load();
    }

    [Fact]
    public void KeyStoreResolvesAliasesAndPrefersTheSelectedKey()
    {
        // With zeta selected for OpenAI, both OpenAI and ChatGPT resolve to sk-zeta. The listing
        // for "chatgpt" (lower case) merges keys saved under either name and sorts them: Alpha,
        // old, zeta.
        var settings = SaveSharedVault(document =>
        {
            document.Keys.Add(new AiProviderVaultKey { ProviderId = "OpenAI", Name = "zeta", Value = "sk-zeta" });
            document.Keys.Add(new AiProviderVaultKey { ProviderId = "OpenAI", Name = "Alpha", Value = "sk-alpha" });
            document.Keys.Add(new AiProviderVaultKey { ProviderId = "ChatGPT", Name = "old", Value = "sk-old" });
            document.Keys.Add(new AiProviderVaultKey { ProviderId = "Imagen", Name = "img", Value = "imagen-key" });
            document.SelectedKeys["OpenAI"] = "zeta";
        });

        Assert.Equal("sk-zeta", AiProviderKeyStore.GetApiKey(settings, "ChatGPT"));
        Assert.Equal("sk-zeta", AiProviderKeyStore.GetApiKey(settings, "OpenAI"));
        // A key saved under Imagen is returned when asking for Gemini.
        Assert.Equal("imagen-key", AiProviderKeyStore.GetApiKey(settings, "Gemini"));
        Assert.Equal(new[] { "Alpha", "old", "zeta" }, AiProviderKeyStore.GetAvailableKeyNames(settings, "chatgpt"));
        // A provider with no saved key yields an empty string rather than an exception.
        Assert.Equal(string.Empty, AiProviderKeyStore.GetApiKey(settings, "Groq"));

        // A selection set on the loaded settings under the alias name overrides the vault's zeta
        // selection. The name "alpha" still finds the key saved as "Alpha".
        settings.SelectedProviderApiKeys["ChatGPT"] = "alpha";
        Assert.Equal("sk-alpha", AiProviderKeyStore.GetApiKey(settings, "ChatGPT"));
        // SupportsProvider is expected true for Imagen and false for OpenAI and for an
        // unrecognised name, even though OpenAI keys resolve above.
        Assert.True(AiProviderKeyStore.SupportsProvider("Imagen"));
        Assert.False(AiProviderKeyStore.SupportsProvider("OpenAI"));
        Assert.False(AiProviderKeyStore.SupportsProvider("Midjourney"));
    }

    [Fact]
    public void EndpointsComeFromTheVaultElseTheDefault()
    {
        // Groq gets its own API endpoint and an empty models endpoint, and Mistral's entry is
        // removed, so each kind of missing value can be checked for fallback.
        SaveSharedVault(document =>
        {
            var groq = document.Providers.Single(provider => provider.Id == "Groq");
            groq.Endpoint = "http://127.0.0.1:9/groq/v1";
            groq.ModelsEndpoint = "";
            document.Providers.RemoveAll(provider => provider.Id == "Mistral");
        });
        // The definition is read after the save, so it reflects the vault at that moment.
        var groqDefinition = AiProviderRegistry.Get(AiProviderKey.Groq);

        Assert.Equal("http://127.0.0.1:9/groq/v1", groqDefinition.ApiEndpoint);
        // An empty models endpoint counts as unset, so Groq's built-in models URL is used.
        Assert.Equal("https://api.groq.com/openai/v1/models", groqDefinition.ModelsEndpoint);
        Assert.Equal("https://api.mistral.ai/v1", AiProviderRegistry.Get(AiProviderKey.Mistral).ApiEndpoint);
        // With Mistral gone from the vault, GetApiEndpoint returns whatever fallback the caller
        // passes, while the registry shows its built-in endpoint.
        Assert.Equal("fallback", AiProviderVaultEndpoints.GetApiEndpoint(AiProviderKey.Mistral, "fallback"));
    }

    [Fact]
    public void ModelGroupsFollowTheStrongestCapabilityAndAliases()
    {
        // When several capability flags are set, image generation outranks image input, which
        // outranks text, and no flags gives Other.
        Assert.Equal(AiModelGroup.ImageGeneration, AiModelGroups.GetGroup(AiModelCapability.ImageGeneration | AiModelCapability.TextGeneration));
        Assert.Equal(AiModelGroup.ImageInput, AiModelGroups.GetGroup(AiModelCapability.TextGeneration | AiModelCapability.ImageInput));
        Assert.Equal(AiModelGroup.TextGeneration, AiModelGroups.GetGroup(AiModelCapability.TextGeneration));
        Assert.Equal(AiModelGroup.Other, AiModelGroups.GetGroup(AiModelCapability.None));
        // MatchesGroup is looser than GetGroup: a text-plus-image-input model still matches
        // TextGeneration, a text model does not match Other, and a model with no capabilities
        // does.
        Assert.True(AiModelGroups.MatchesGroup(AiModelCapability.TextGeneration | AiModelCapability.ImageInput, AiModelGroup.TextGeneration));
        Assert.False(AiModelGroups.MatchesGroup(AiModelCapability.TextGeneration, AiModelGroup.Other));
        Assert.True(AiModelGroups.MatchesGroup(AiModelCapability.None, AiModelGroup.Other));

        // Names resolve case-insensitively and through aliases. The digits "42" are refused like
        // the unknown name LocalLab.
        Assert.True(AiModelGroups.TryResolveRuntimeProvider("chatgpt", out var openAi));
        Assert.Equal(AiProviderKey.OpenAI, openAi);
        Assert.True(AiModelGroups.TryResolveRuntimeProvider("Imagen", out var gemini));
        Assert.Equal(AiProviderKey.Gemini, gemini);
        Assert.True(AiModelGroups.TryResolveRuntimeProvider("huggingface", out var huggingFace));
        Assert.Equal(AiProviderKey.HuggingFace, huggingFace);
        Assert.False(AiModelGroups.TryResolveRuntimeProvider("42", out _));
        Assert.False(AiModelGroups.TryResolveRuntimeProvider("LocalLab", out _));
    }

    [Fact]
    public void ImageProcessorScalesTallImagesToPngAndRefusesOtherBytes()
    {
        // A 600x2048 JPEG is expected back as a 300x1024 PNG: the height is capped at 1024 and the
        // width is halved by the same factor. A 30x20 image already under the cap keeps its size.
        using var tall = new SKBitmap(600, 2048);
        tall.Erase(SKColors.OrangeRed);
        using var encoded = SKImage.FromBitmap(tall).Encode(SKEncodedImageFormat.Jpeg, 90);
        using var small = new SKBitmap(30, 20);
        using var smallPng = SKImage.FromBitmap(small).Encode(SKEncodedImageFormat.Png, 100);
        var processor = new AiImageProcessor();

        using var resized = SKBitmap.Decode(processor.ResizeToMaximumHeightPng(encoded.ToArray()));
        using var kept = SKBitmap.Decode(processor.ResizeToMaximumHeightPng(smallPng.ToArray()));

        Assert.Equal((300, 1024), (resized.Width, resized.Height));
        Assert.Equal((30, 20), (kept.Width, kept.Height));
        // Output is PNG even for JPEG input; these four bytes open the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, processor.ResizeToMaximumHeightPng(encoded.ToArray())[..4]);
        // Undecodable bytes and an empty array both raise InvalidDataException.
        Assert.Throws<InvalidDataException>(() => processor.ResizeToMaximumHeightPng("not an image"u8.ToArray()));
        Assert.Throws<InvalidDataException>(() => processor.ResizeToMaximumHeightPng([]));
    }
}
