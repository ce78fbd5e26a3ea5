/*
 * Client for an account HTTP API. Login and register post JSON and keep the returned token and
 * username on this instance. Skin and cape uploads and logout then send that token as a Bearer
 * header. So LoginAsync or RegisterAsync must succeed before UploadPngAsync. Each instance holds
 * its own login state, while all instances share one static HttpClient. Every request builds its
 * URL from NormalizeBaseUrl.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AlvaLia.App.Services;

public sealed class CloudAccountService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The fixed eight-byte signature that the PNG format puts at the start of every PNG file.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public string? AccessToken { get; private set; }
    public string? Username { get; private set; }

    public Task<string> LoginAsync(string baseUrl, string email, string password, CancellationToken cancellationToken = default) =>
        AuthenticateAsync(baseUrl, "v1/auth/login", new { email, password }, cancellationToken);

    public Task<string> RegisterAsync(string baseUrl, string email, string username, string password, CancellationToken cancellationToken = default) =>
        AuthenticateAsync(baseUrl, "v1/auth/register", new { email, username, password }, cancellationToken);

    private async Task<string> AuthenticateAsync<T>(string baseUrl, string path, T payload, CancellationToken cancellationToken)
    {
        var normalized = NormalizeBaseUrl(baseUrl);
        using var response = await Client.PostAsJsonAsync(new Uri(normalized, path), payload, cancellationToken);
        // The body is parsed before the status check, so an error response whose body is not JSON
        // throws JsonException instead of the HTTP message below.
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(json.RootElement.TryGetProperty("error", out var error) ? error.GetString() : $"Cloud API вернул HTTP {(int)response.StatusCode}.");
        // Both properties are assigned before the check below, so a response that fails it still
        // replaces the earlier token and username.
        AccessToken = json.RootElement.GetProperty("accessToken").GetString();
        Username = json.RootElement.GetProperty("account").GetProperty("username").GetString();
        if (string.IsNullOrWhiteSpace(AccessToken) || string.IsNullOrWhiteSpace(Username)) throw new InvalidOperationException("Cloud API вернул неполный ответ аккаунта.");
        return Username;
    }

    public async Task UploadPngAsync(string baseUrl, string kind, string filePath, CancellationToken cancellationToken = default)
    {
        if (kind is not ("skin" or "cape")) throw new ArgumentOutOfRangeException(nameof(kind));
        if (string.IsNullOrWhiteSpace(AccessToken)) throw new InvalidOperationException("Сначала войдите в SolroMex.");
        // The accepted size runs from 8 bytes, enough for the signature, up to 4 × 1024 × 1024 =
        // 4,194,304 bytes.
        var file = new FileInfo(filePath); if (!file.Exists || file.Length is < 8 or > 4 * 1024 * 1024) throw new InvalidOperationException("Выберите PNG размером до 4 МБ.");
        await using var input = File.OpenRead(filePath);
        var signature = new byte[PngSignature.Length];
        // A single ReadAsync may return fewer than eight bytes, and a short read is reported as
        // not PNG.
        if (await input.ReadAsync(signature, cancellationToken) != PngSignature.Length || !signature.SequenceEqual(PngSignature)) throw new InvalidOperationException("Файл не является PNG.");
        // Rewinding sends the whole file, signature included, as the request body.
        input.Position = 0;
        using var content = new StreamContent(input); content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        using var request = new HttpRequestMessage(HttpMethod.Put, new Uri(NormalizeBaseUrl(baseUrl), "v1/cosmetics/" + kind)) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await Client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode) { var body = await response.Content.ReadAsStringAsync(cancellationToken); throw new InvalidOperationException($"Не удалось загрузить косметику (HTTP {(int)response.StatusCode}): {body}"); }
    }

    public async Task LogoutAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        // Without a token this does nothing and sends no request.
        if (string.IsNullOrWhiteSpace(AccessToken)) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(NormalizeBaseUrl(baseUrl), "v1/auth/logout")); request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        // The token is cleared only after a success status; a failed logout throws and the account
        // stays signed in locally.
        using var response = await Client.SendAsync(request, cancellationToken); response.EnsureSuccessStatusCode(); AccessToken = null; Username = null;
    }

    private static Uri NormalizeBaseUrl(string value)
    {
        // Plain HTTP is allowed only for loopback hosts; any other host must use HTTPS.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback)) throw new ArgumentException("Укажите HTTPS URL API SolroMex.");
        return new Uri(uri.ToString().TrimEnd('/') + "/", UriKind.Absolute);
    }
}
