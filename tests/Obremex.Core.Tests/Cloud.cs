using Microsoft.AspNetCore.Builder;
using Obremex.Core.Data;
using Obremex.Core.Sync;

namespace Obremex.Core.Tests;

/// <summary>The stand-in cloud service on a free loopback port, fresh from seed.json for each test.</summary>
public sealed class Cloud : IAsyncLifetime
{
    public const string Slug = "lakeside", Code = "48213";
    private readonly string[] _args;
    private WebApplication? _app;

    public Cloud(params string[] args) => _args = args;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        TestEnv.Fresh();
        Db.Init();
        Db.DeleteAll();
        // Port 0 lets the OS pick a free port; extra arguments, such as --Updates <folder>, come
        // last.
        _app = CloudServer.Server.Build(["--urls", "http://127.0.0.1:0", .. _args]);
        await _app.StartAsync();
        // The bound address, with its chosen port, is known only once the app has started.
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }

    /// <summary>Pairs this till and downloads the reference, as SetupWindow does.</summary>
    public async Task SetUpTillAsync()
    {
        var (ok, secret, message) = await SyncService.PairAsync(Url, Slug, Code);
        Assert.True(ok, message);
        var s = AppSettings.Current;
        s.CloudUrl = Url;
        s.TenantSlug = Slug;
        s.Secret = secret;
        s.Save();
        Assert.True(await SyncService.PullReferenceAsync(), SyncService.LastError);
        s.SetupComplete = true;
        s.Save();
    }
}
