/*
 * Keeps one cached catalog of every registered provider's models and picks the model id a request
 * should use. GetCatalogAsync builds the catalog by asking each provider definition in
 * AiProviderRegistry for its models in parallel. A single-slot semaphore makes concurrent callers
 * wait for one build instead of starting several. A provider whose listing fails contributes an
 * empty entry that carries the error text, so one failing provider does not hide the others.
 * ResolveModelAsync first looks for a configured default in the settings store and only falls back
 * to the catalog when no default matches.
 */
using Providers.AI.Providers;
using Serilog;

namespace Providers.AI;

/// <summary>
/// Lists every registered provider's models and resolves the model a request should use.
/// </summary>
public sealed class AiModelCatalogService
{
    private readonly IAiProviderSettingsStore settingsStore;
    private readonly HttpClient httpClient;
    /// <summary>
    /// Held across the whole build, so a second caller that waits here gets the catalog the first
    /// caller just stored instead of querying every provider again.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private AiProviderCatalog? catalog;

    public AiModelCatalogService(IAiProviderSettingsStore settingsStore, HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(httpClient);
        this.settingsStore = settingsStore;
        this.httpClient = httpClient;
    }

    /// <summary>Returns the kept catalog, or asks every provider for its models when there is none or a refresh is requested.</summary>
    public async Task<AiProviderCatalog> GetCatalogAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With forceRefresh the providers are queried again even when a catalog exists; the
            // stored catalog is replaced only after every provider has answered.
            if (catalog is not null && !forceRefresh)
            {
                return catalog;
            }

            var settings = settingsStore.Load();
            // Task.WhenAll returns the entries in registry order, whatever order the providers
            // finish in.
            var entries = await Task.WhenAll(AiProviderRegistry.All.Select(async definition =>
            {
                try
                {
                    // Cancellation is excluded from the catch below, so a cancelled build throws
                    // instead of storing a catalog made of error entries.
                    return await definition.GetModelsAsync(httpClient, settings, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Log.Debug(exception, "Listing models for {Provider} failed", definition.Key);
                    return new AiProviderCatalogEntry(definition.Key, Array.Empty<AiProviderModel>(), exception.Message);
                }
            })).ConfigureAwait(false);
            catalog = new AiProviderCatalog(entries);
            return catalog;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Returns the vault's default model for the capability, else the provider's newest catalog model that has it.</summary>
    public async Task<string> ResolveModelAsync(
        AiProviderKey provider,
        AiModelCapability capability,
        CancellationToken cancellationToken = default)
    {
        var settings = settingsStore.Load();
        // Only these three single capabilities have defaults; any other value, including a
        // combination of flags, gives null and goes straight to the catalog.
        var defaults = capability switch
        {
            AiModelCapability.TextGeneration => settings.DefaultTextModels,
            AiModelCapability.ImageInput => settings.DefaultVisionModels,
            AiModelCapability.ImageGeneration => settings.DefaultImageModels,
            _ => null
        };
        // A default counts when its key maps to this provider through AiModelGroups; a key spelled
        // exactly like the provider sorts first, and the sort is stable, so other matching keys
        // keep dictionary order. Example: keys "Gemini" and another group key that also maps to
        // Gemini both match, and the "Gemini" value wins. Blank values are skipped, and the chosen
        // value is trimmed.
        var configured = (defaults ?? new Dictionary<string, string>())
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value)
                && AiModelGroups.TryResolveRuntimeProvider(pair.Key, out var key)
                && key == provider)
            .OrderByDescending(pair => string.Equals(pair.Key, provider.ToString(), StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Value.Trim())
            .FirstOrDefault();
        if (configured is not null)
        {
            return configured;
        }

        var entry = (await GetCatalogAsync(false, cancellationToken).ConfigureAwait(false)).Providers
            .FirstOrDefault(item => item.Provider == provider);
        // HasFlag means a model listed as TextGeneration plus ImageInput qualifies for either. The
        // newest CreatedUtc wins, and a model with no date counts as 0, so it ranks after every
        // dated model.
        var model = entry?.Models
            .Where(item => item.Capabilities.HasFlag(capability))
            .OrderByDescending(item => item.CreatedUtc ?? 0)
            .FirstOrDefault();
        if (model is not null)
        {
            Log.Debug("Resolved {Provider} {Capability} model {ModelId} from the catalog", provider, capability, model.Id);
            return model.Id;
        }

        // Any listing error stored for the provider is added to the message to explain why the
        // catalog had no suitable model.
        throw new InvalidOperationException(
            $"No {capability} model is available for {provider}. Choose a default model in the Providers manager." +
            (string.IsNullOrWhiteSpace(entry?.Error) ? string.Empty : " " + entry.Error));
    }
}
