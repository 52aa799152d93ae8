/*
 * Reads and writes provider settings as a pair: Load returns an instance and Save takes one.
 */
namespace Providers.AI;

public interface IAiProviderSettingsStore
{
    IAiProviderSettings Load();
    void Save(IAiProviderSettings settings);
}
