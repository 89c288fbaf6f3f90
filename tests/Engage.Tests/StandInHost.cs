using EngageService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Engage.Tests;

/// <summary>
/// Starts the stand-in service in-process once for all tests, and sets up the shared client on it.
/// </summary>
public static class StandInHost
{
    public const string EmbedSecret = "test-embed-secret";

    private static readonly Lazy<string> root = new(() =>
    {
        var app = StandIn.Create(new[] { "--urls", "http://127.0.0.1:0", "--EmbedSecret", EmbedSecret });
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    public static string Root => root.Value;

    public static SFBasicApiClient Setup(Action<SFApiClientConfig> configure = null)
    {
        var config = new SFApiClientConfig(Root);
        configure?.Invoke(config);
        SFBasicApi.Setup(config);
        return SFBasicApi.Client;
    }

    /// <summary>
    /// Sets up the shared client with its own HttpClient and the given bearer token source.
    /// </summary>
    public static SFBasicApiClient SetupSignedIn(Func<string> token, Func<Task<NotAuthorizedHandledInfo>> handleNotAuthenticated = null)
    {
        var http = new HttpClient();
        SFBasicApi.Setup(Root, () => Task.FromResult(token()), () => Task.FromResult(http), handleNotAuthenticated);
        return SFBasicApi.Client;
    }
}
