using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ObleLor.Launcher.Models;
using ObleLor.Shared;

namespace ObleLor.Launcher.Services;

/// <summary>
/// Reads the portal's JSON documents. Web defaults let the camelCase names of the server match the
/// models' properties.
/// </summary>
public sealed class LauncherApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Also used by TorrentUpdateService for the torrent file, so it carries the same user agent.
    /// </summary>
    public HttpClient Http { get; } = new();

    public LauncherApiClient()
    {
        Http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("ObleLor-Launcher", LauncherSelfUpdateService.DisplayVersion));
    }

    public Task<TorrentReleaseEnvelope?> GetReleaseAsync(string url, CancellationToken cancellationToken) =>
        Http.GetFromJsonAsync<TorrentReleaseEnvelope>(url, JsonOptions, cancellationToken);

    public Task<LauncherUpdateEnvelope?> GetLauncherUpdateAsync(string url, CancellationToken cancellationToken) =>
        Http.GetFromJsonAsync<LauncherUpdateEnvelope>(url, JsonOptions, cancellationToken);

    public Task<LauncherNewsResponse?> GetNewsAsync(string url, CancellationToken cancellationToken) =>
        Http.GetFromJsonAsync<LauncherNewsResponse>(url, JsonOptions, cancellationToken);

    public Task<RealmStatusResponse?> GetRealmStatusAsync(string url, CancellationToken cancellationToken) =>
        Http.GetFromJsonAsync<RealmStatusResponse>(url, JsonOptions, cancellationToken);

    public void Dispose() => Http.Dispose();
}
