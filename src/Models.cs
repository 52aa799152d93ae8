/*
 * Holds data shapes for AI provider catalogs and for a stored vault of providers, models, keys and
 * per-purpose default selections. AiModelGroups maps capability flags to one picker group, tests a
 * model against a group and resolves provider id text to an AiProviderKey. The vault classes use
 * settable properties with non-null defaults, and their dictionaries are created with
 * case-insensitive keys. The remaining records carry the AI's generated post content and the RSS
 * article data handed to it.
 */
using System.Text.Json.Serialization;

namespace Providers.AI;

/// <summary>
/// Provider payload normalized into catalog metadata.
/// </summary>
public sealed record AiProviderModel(
    AiProviderKey Provider,
    string Id,
    string DisplayName,
    string Details,
    AiModelCapability Capabilities,
    long? CreatedUtc = null);

/// <summary>
/// Models and any metadata failure encountered for one provider.
/// </summary>
public sealed record AiProviderCatalogEntry(
    AiProviderKey Provider,
    IReadOnlyList<AiProviderModel> Models,
    string? Error = null);

/// <summary>
/// Immutable picker catalog for all configured providers.
/// </summary>
public sealed record AiProviderCatalog(IReadOnlyList<AiProviderCatalogEntry> Providers);

/// <summary>
/// A new document starts at schema version 1 with empty collections; the dictionaries map ids
/// case-insensitively, so "openai" and "OpenAI" are one key.
/// </summary>
public sealed class AiProviderVaultDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<AiProviderVaultProvider> Providers { get; set; } = new();
    public List<AiProviderVaultModel> Models { get; set; } = new();
    public List<AiProviderVaultKey> Keys { get; set; } = new();
    public Dictionary<string, string> SelectedKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultTextModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultVisionModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultImageModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultProviders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, AiTaskProviderSelection> TaskDefaults { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stored as text rather than as a level value.
    /// </summary>
    public string ManagerMinimumLogLevel { get; set; } = "Debug";
}

public sealed class AiTaskProviderSelection
{
    public string ProviderId { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
}

public sealed class AiProviderVaultProvider
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string ModelsEndpoint { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string AuthenticationMode { get; set; } = "API key";
    public string WebsiteUrl { get; set; } = string.Empty;
    public string LoginUrl { get; set; } = string.Empty;
    public string FreeUsageDetails { get; set; } = string.Empty;
    public string PaidUsageDetails { get; set; } = string.Empty;
    public bool SupportsFreeUsage { get; set; }
    public bool SupportsPaidUsage { get; set; }
    public string ApiCompatibility { get; set; } = "Unknown";
    public List<string> SourceUrls { get; set; } = new();
}

public sealed class AiProviderVaultModel
{
    public string ProviderId { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public AiModelCapability Capabilities { get; set; }
    public bool ChatEnabled { get; set; } = true;
    public bool IsObsolete { get; set; }
    public bool IsFavorite { get; set; }
    public DateTimeOffset? ProviderCreatedUtc { get; set; }
    public DateTimeOffset AddedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class AiProviderVaultKey
{
    /// <summary>
    /// A fresh key id is a Guid in "N" format, 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ProviderId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public static class AiModelGroups
{
    /// <summary>
    /// Picks one group by precedence: image generation, then image input, then text. For example,
    /// ImageInput plus TextGeneration gives ImageInput, and flags with none of the three give
    /// Other.
    /// </summary>
    public static AiModelGroup GetGroup(AiModelCapability capabilities)
    {
        if (capabilities.HasFlag(AiModelCapability.ImageGeneration))
        {
            return AiModelGroup.ImageGeneration;
        }
        if (capabilities.HasFlag(AiModelCapability.ImageInput))
        {
            return AiModelGroup.ImageInput;
        }
        return capabilities.HasFlag(AiModelCapability.TextGeneration)
            ? AiModelGroup.TextGeneration
            : AiModelGroup.Other;
    }

    /// <summary>
    /// Unlike GetGroup, a model can match several groups; ImageInput plus TextGeneration matches
    /// both TextGeneration and ImageInput. Any other group matches only capabilities equal to None.
    /// </summary>
    public static bool MatchesGroup(
        AiModelCapability capabilities,
        AiModelGroup group)
    {
        return group switch
        {
            AiModelGroup.TextGeneration => capabilities.HasFlag(AiModelCapability.TextGeneration),
            AiModelGroup.ImageInput => capabilities.HasFlag(AiModelCapability.ImageInput),
            AiModelGroup.ImageGeneration => capabilities.HasFlag(AiModelCapability.ImageGeneration),
            _ => capabilities == AiModelCapability.None
        };
    }

    /// <summary>
    /// "ChatGPT" maps to OpenAI and "Imagen" to Gemini, ignoring case; other text must parse as an
    /// enum name. IsDefined rejects numeric text such as "99" that Enum.TryParse turns into a value
    /// with no named member.
    /// </summary>
    public static bool TryResolveRuntimeProvider(
        string providerId,
        out AiProviderKey provider)
    {
        if (string.Equals(providerId, "ChatGPT", StringComparison.OrdinalIgnoreCase))
        {
            provider = AiProviderKey.OpenAI;
            return true;
        }
        if (string.Equals(providerId, "Imagen", StringComparison.OrdinalIgnoreCase))
        {
            provider = AiProviderKey.Gemini;
            return true;
        }

        return Enum.TryParse(providerId, ignoreCase: true, out provider)
            && Enum.IsDefined(provider);
    }
}

/// <summary>
/// Post text, image prompt, and follow-up details returned by the AI for one Facebook post.
/// </summary>
public sealed record GeneratedPostContent(
    string Caption,
    string ImagePrompt,
    string? ClarifyingQuestion,
    string Feeling,
    string SuggestedTopic);

/// <summary>
/// Editable suggestions for a post based on one RSS article.
/// </summary>
public sealed record RssArticlePostSuggestions(
    string EnglishTopic,
    string PostInstructions,
    string ImageInstructions);

/// <summary>
/// One feed article handed to the AI as untrusted source data.
/// </summary>
public sealed class AiArticle
{
    public string FeedName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string FeedDetails { get; set; } = string.Empty;
    /// <summary>
    /// These lists may be null, unlike the string properties, which default to empty.
    /// </summary>
    public IReadOnlyList<string>? Categories { get; set; }
    public IReadOnlyList<string>? ImageUrls { get; set; }
    public DateTimeOffset? PublishedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
