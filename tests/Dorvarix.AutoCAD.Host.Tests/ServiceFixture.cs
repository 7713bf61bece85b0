using Dorvarix.Cad.Catalog;
using Microsoft.AspNetCore.Builder;

namespace Dorvarix.AutoCAD.Host.Tests;

/// <summary>
/// The service stand-in on loopback for one test class, with its catalogue key written where the
/// bundled key is looked up (two folders above the test output), and a session signed in through it.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    private readonly string root = Path.Combine(Path.GetTempPath(), $"dorvarix-host-{Guid.NewGuid():N}");
    private WebApplication app = null!;

    internal DorvarixCadSession Session { get; private set; } = null!;
    internal List<string> Reported { get; } = [];
    internal string State => Path.Combine(root, "state");

    public async Task InitializeAsync()
    {
        var key = Path.Combine(Path.GetDirectoryName(typeof(CadApiClient).Assembly.Location)!, "..", "..", "Resources", "signing", "catalog-public.pem");
        app = DorvarixService.ServiceApp.Build(["--urls", "http://127.0.0.1:0", "--catalog-public-key", key, "--state", State, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        Session = new DorvarixCadSession(new Uri(app.Urls.Single()), Path.Combine(root, "cache"));
        await Session.SignInAsync(Reported.Add, default);
    }

    public async Task DisposeAsync()
    {
        DorvarixCadSession.Current = null;
        await app.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }
}
