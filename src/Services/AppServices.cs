namespace ObneTix.App.Services;

/// <summary>The services the windows share, made once at start.</summary>
public sealed class AppServices : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public AppServices()
    {
        // API_BASE_URL points the app at another server, such as the stand-in on this machine.
        var baseUrl = Environment.GetEnvironmentVariable("API_BASE_URL");
        Api = new ApiClient(new Uri(string.IsNullOrWhiteSpace(baseUrl) ? "http://localhost:5080/" : baseUrl.TrimEnd('/') + "/"), _http);
        TokenStore = new TokenStore(AppPaths.Token);
        Api.Token = TokenStore.Load();
        Updates = new UpdateService(Api, AppPaths.Updates, typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    }

    public ApiClient Api { get; }
    public TokenStore TokenStore { get; }
    public UpdateService Updates { get; }

    public void Dispose() => _http.Dispose();
}
