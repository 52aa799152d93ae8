/*
 * Holds provider credentials and defaults: three single-key properties plus string-keyed maps for
 * keys, selected keys, default text, vision and image models, and default providers.
 */
namespace Providers.AI;

public interface IAiProviderSettings
{
    string OpenAiApiKey { get; set; }

    string GeminiApiKey { get; set; }

    string GroqApiKey { get; set; }

    /// <summary>
    /// Two-level map: each outer key holds its own dictionary of named string values.
    /// </summary>
    Dictionary<string, Dictionary<string, string>> ProviderApiKeys { get; set; }

    Dictionary<string, string> SelectedProviderApiKeys { get; set; }

    Dictionary<string, string> DefaultTextModels { get; set; }

    Dictionary<string, string> DefaultVisionModels { get; set; }

    Dictionary<string, string> DefaultImageModels { get; set; }

    Dictionary<string, string> DefaultProviders { get; set; }
}
