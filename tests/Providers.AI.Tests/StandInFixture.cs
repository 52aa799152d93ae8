using AiProviderStandIn;
using Microsoft.AspNetCore.Builder;

namespace Providers.AI.Tests;

/// <summary>
/// Runs the provider stand-in server in-process on a free loopback port and points the shared
/// vault at it through stubs/standin-vault.json.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? app;

    public string Address { get; private set; } = string.Empty;

    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        app = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        Address = app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        if (app is not null) await app.DisposeAsync();
    }

    /// <summary>Imports the stand-in vault export, then applies the test's own change to it.</summary>
    public IAiProviderSettings ImportVault(Action<AiProviderVaultDocument>? change = null)
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "standin-vault.json");
        File.WriteAllText(file, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "standin-vault.json")).Replace("http://127.0.0.1:5057", Address));
        var vault = new AiProviderVaultService();
        vault.Import(file);
        if (change is not null)
        {
            var document = vault.LoadDocument();
            change(document);
            vault.SaveDocument(document);
        }

        return vault.Load();
    }
}
