using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Providers.AI.Providers;

namespace Providers.AI.Tests;

public sealed class VaultTests
{
    private static AiProviderVaultService NewVault() => new(TestEnvironment.NewFolder());

    private static AiProviderVaultDocument WithKey(AiProviderVaultService vault, string providerId, string name, string value)
    {
        var document = vault.LoadDocument();
        document.Keys.Add(new AiProviderVaultKey { ProviderId = providerId, Name = name, Value = value });
        document.SelectedKeys[providerId] = name;
        vault.SaveDocument(document);
        return document;
    }

    [Fact]
    public void FirstLoadCreatesEncryptedDocumentWithEveryRegistryProvider()
    {
        var vault = NewVault();

        var document = vault.LoadDocument();

        Assert.True(File.Exists(vault.VaultPath));
        Assert.Equal(
            AiProviderRegistry.All.Select(definition => definition.Key.ToString()).Order(),
            document.Providers.Select(provider => provider.Id).Order());
        var ollama = document.Providers.Single(provider => provider.Id == "Ollama");
        Assert.Equal("http://localhost:11434/v1", ollama.Endpoint);
        Assert.Equal("Local / no key", ollama.AuthenticationMode);
        Assert.Equal("https://api.cohere.com/v1/models?endpoint=chat", document.Providers.Single(provider => provider.Id == "Cohere").ModelsEndpoint);
        Assert.DoesNotContain("Providers", Encoding.UTF8.GetString(File.ReadAllBytes(vault.VaultPath)));
    }

    [Fact]
    public void SavedDocumentAndDefaultsAreLoadedBack()
    {
        var vault = NewVault();
        WithKey(vault, "Groq", "work", "gsk-123");
        var settings = vault.Load();
        settings.DefaultTextModels["Groq"] = "llama-3.3-70b";
        settings.DefaultImageModels["Imagen"] = "imagen-4.0-generate-001";
        settings.DefaultProviders["Text"] = "Groq";

        vault.SaveDefaults(settings);
        var loaded = new AiProviderVaultService(Path.GetDirectoryName(vault.VaultPath)).Load();

        Assert.Equal("gsk-123", loaded.GroqApiKey);
        Assert.Equal("gsk-123", loaded.ProviderApiKeys["groq"]["WORK"]);
        Assert.Equal("work", loaded.SelectedProviderApiKeys["Groq"]);
        Assert.Equal("llama-3.3-70b", loaded.DefaultTextModels["groq"]);
        Assert.Equal("imagen-4.0-generate-001", loaded.DefaultImageModels["Imagen"]);
        Assert.Equal("Groq", loaded.DefaultProviders["Text"]);
        Assert.Throws<NotSupportedException>(() => vault.Save(loaded));
    }

    [Fact]
    public void InvalidDocumentIsRefused()
    {
        var vault = NewVault();
        var document = vault.LoadDocument();
        document.Keys.Add(new AiProviderVaultKey { ProviderId = "Groq", Name = "a", Value = "1" });
        document.Keys.Add(new AiProviderVaultKey { ProviderId = "groq", Name = "A", Value = "2" });

        var error = Assert.Throws<InvalidDataException>(() => vault.SaveDocument(document));

        Assert.Contains("duplicate provider/key name", error.Message);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("correct horse battery")]
    public void ExportThenImportRestoresKeys(string? password)
    {
        var source = NewVault();
        WithKey(source, "Anthropic", "main", "sk-ant-1");
        var file = Path.Combine(TestEnvironment.NewFolder(), "export.json");

        source.Export(file, password);
        var target = NewVault();
        target.Import(file, password);

        Assert.Equal(password is null, File.ReadAllText(file).Contains("sk-ant-1"));
        var key = Assert.Single(target.LoadDocument().Keys);
        Assert.Equal(("Anthropic", "main", "sk-ant-1"), (key.ProviderId, key.Name, key.Value));
    }

    [Fact]
    public void EncryptedExportRefusesWrongMissingAndShortPasswords()
    {
        var source = NewVault();
        WithKey(source, "Groq", "k", "secret");
        var file = Path.Combine(TestEnvironment.NewFolder(), "export.json");
        source.Export(file, "first password");
        var target = NewVault();

        Assert.ThrowsAny<CryptographicException>(() => target.Import(file, "other password"));
        Assert.Throws<InvalidDataException>(() => target.Import(file));
        Assert.Throws<ArgumentException>(() => target.Import(file, "short"));
        Assert.Throws<ArgumentException>(() => source.Export(file + ".2", "short"));
        Assert.Empty(target.LoadDocument().Keys);
    }

    [Fact]
    public void ProviderInventoryImportAddsEndpointModelsAndProtectedKey()
    {
        var vault = NewVault();
        var protectedKey = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("gsk-inventory"), null, DataProtectionScope.CurrentUser));
        var file = Path.Combine(TestEnvironment.NewFolder(), "inventory.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            providers = new object[]
            {
                new
                {
                    name = "Groq",
                    endpointUrl = "http://127.0.0.1:9/openai/v1",
                    models = new object[] { "llama-3.2-90b-vision", new { id = "whisper-large-v3" }, new { id = "dall-e-3" } },
                    keys = new[] { new { name = "inventory", encryptedValue = "dpapi-currentuser:" + protectedKey } }
                },
                new { name = "LocalLab", endpointUrl = "", models = Array.Empty<object>(), keys = Array.Empty<object>() }
            }
        }));

        vault.Import(file);
        var document = vault.LoadDocument();

        Assert.Equal("http://127.0.0.1:9/openai/v1", document.Providers.Single(provider => provider.Id == "Groq").Endpoint);
        Assert.Contains(document.Providers, provider => provider.Id == "LocalLab");
        var models = document.Models.Where(model => model.ProviderId == "Groq").ToDictionary(model => model.Id, model => model.Capabilities);
        Assert.Equal(AiModelCapability.TextGeneration | AiModelCapability.ImageInput, models["llama-3.2-90b-vision"]);
        Assert.Equal(AiModelCapability.None, models["whisper-large-v3"]);
        Assert.Equal(AiModelCapability.ImageGeneration, models["dall-e-3"]);
        Assert.Equal("gsk-inventory", document.Keys.Single(key => key.ProviderId == "Groq").Value);
        Assert.Equal("inventory", document.SelectedKeys["Groq"]);
    }

    [Fact]
    public void ProviderInventoryRefusesKeysNotProtectedForThisUser()
    {
        var vault = NewVault();
        var file = Path.Combine(TestEnvironment.NewFolder(), "inventory.json");
        File.WriteAllText(file, """{"providers":[{"name":"Groq","keys":[{"name":"plain","encryptedValue":"gsk-plain"}]}]}""");

        Assert.Throws<InvalidDataException>(() => vault.Import(file));

        File.WriteAllText(file, """{"providers":[{"name":"Groq","keys":[{"name":"other","encryptedValue":"dpapi-currentuser:""" +
            Convert.ToBase64String(new byte[40]) + "\"}]}]}");
        Assert.ThrowsAny<CryptographicException>(() => vault.Import(file));
    }

    [Fact]
    public void FacePageVaultImportBringsKeysSelectionAndDefaultModels()
    {
        var vault = NewVault();
        var legacy = JsonSerializer.SerializeToUtf8Bytes(new
        {
            openAiApiKey = "sk-legacy",
            geminiApiKey = "",
            providerApiKeys = new Dictionary<string, Dictionary<string, string>>
            {
                ["ChatGPT"] = new() { ["personal"] = "sk-personal", ["empty"] = "" },
                ["Mistral"] = new() { ["m"] = "mistral-key" }
            },
            selectedProviderApiKeys = new Dictionary<string, string> { ["ChatGPT"] = "personal", ["Mistral"] = "missing" },
            defaultTextModels = new Dictionary<string, string> { ["ChatGPT"] = "gpt-4o" },
            defaultVisionModels = new Dictionary<string, string> { ["ChatGPT"] = "gpt-4o" },
            defaultImageModels = new Dictionary<string, string> { ["Imagen"] = "imagen-4.0-generate-001" }
        });
        var file = Path.Combine(TestEnvironment.NewFolder(), "vault.dat");
        File.WriteAllBytes(file, ProtectedData.Protect(legacy, null, DataProtectionScope.CurrentUser));

        var imported = vault.ImportFacePageVault(file);
        var document = vault.LoadDocument();

        Assert.Equal(3, imported);
        Assert.Equal(
            new[] { "OpenAI/FacePage OpenAI key/sk-legacy", "OpenAI/personal/sk-personal", "Mistral/m/mistral-key" }.Order(),
            document.Keys.Select(key => $"{key.ProviderId}/{key.Name}/{key.Value}").Order());
        Assert.Equal("personal", document.SelectedKeys["OpenAI"]);
        Assert.DoesNotContain(document.Providers, provider => provider.Id == "ChatGPT");
        Assert.Equal("m", document.SelectedKeys["Mistral"]);
        Assert.Equal(AiModelCapability.TextGeneration | AiModelCapability.ImageInput, document.Models.Single(model => model.Id == "gpt-4o").Capabilities);
        Assert.Equal("Gemini", document.Models.Single(model => model.Id == "imagen-4.0-generate-001").ProviderId);
        Assert.Throws<FileNotFoundException>(() => vault.ImportFacePageVault(file + ".missing"));
        File.WriteAllBytes(file, legacy);
        Assert.Contains("cannot be opened", Assert.Throws<InvalidDataException>(() => vault.ImportFacePageVault(file)).Message);
    }

    [Fact]
    public void VaultOfAnotherUserKeyCannotBeOpened()
    {
        var vault = NewVault();
        vault.LoadDocument();
        var bytes = File.ReadAllBytes(vault.VaultPath);
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(vault.VaultPath, bytes);

        Assert.Contains("cannot be opened by this", Assert.Throws<InvalidDataException>(() => vault.LoadDocument()).Message);
    }
}
