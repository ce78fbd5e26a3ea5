/*
 * Makes sure the authlib-injector JAR exists in the app's libraries folder and returns its path,
 * downloading it when needed. A static semaphore lets only one caller check and download at a
 * time. A later caller therefore finds the file the earlier one wrote. A download reads the latest
 * GitHub release metadata and picks the first asset whose name ends in .jar. It requires that
 * asset's URL to be HTTPS on github.com under the repository's release download path. It then
 * buffers the whole file in memory, checks its size and its SHA-256 when the release gives a
 * digest, and writes it through a temporary file.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace AlvaLia.App.Services;

public sealed class AuthlibInjectorService
{
    private const string ReleaseApi = "https://api.github.com/repos/yushijinhun/authlib-injector/releases/latest";
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(45) };
    private static readonly SemaphoreSlim DownloadLock = new(1, 1);

    public async Task<string> EnsureInstalledAsync(CancellationToken cancellationToken = default)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaLia");
        var directory = Path.Combine(root, "libraries");
        var path = Path.Combine(directory, "authlib-injector.jar");
        // The existence check happens inside the lock, so a caller that waited here sees the file
        // the previous holder just finished.
        await DownloadLock.WaitAsync(cancellationToken);
        try
        {
            // A file of 100,000 bytes or less is treated as incomplete and downloaded again.
            if (File.Exists(path) && new FileInfo(path).Length > 100_000) return path;

            using var request = new HttpRequestMessage(HttpMethod.Get, ReleaseApi);
            // The GitHub API rejects requests that have no User-Agent header.
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("AlvaLia", "0.1"));
            using var releaseResponse = await Client.SendAsync(request, cancellationToken);
            releaseResponse.EnsureSuccessStatusCode();
            var releaseJson = await releaseResponse.Content.ReadAsStringAsync(cancellationToken);
            using var release = JsonDocument.Parse(releaseJson);
            var asset = release.RootElement.GetProperty("assets").EnumerateArray()
                .FirstOrDefault(x => x.GetProperty("name").GetString()?.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) == true);
            // FirstOrDefault over JsonElement returns a default element, whose ValueKind is
            // Undefined, when no asset name ends in .jar.
            if (asset.ValueKind == JsonValueKind.Undefined) throw new InvalidOperationException("В последнем релизе authlib-injector не найден JAR-файл.");
            if (!Uri.TryCreate(asset.GetProperty("browser_download_url").GetString(), UriKind.Absolute, out var downloadUri) ||
                downloadUri.Scheme != Uri.UriSchemeHttps || downloadUri.Host != "github.com" ||
                !downloadUri.AbsolutePath.StartsWith("/yushijinhun/authlib-injector/releases/download/", StringComparison.Ordinal))
                throw new InvalidOperationException("Источник authlib-injector не совпал с официальным репозиторием.");

            using var assetResponse = await Client.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            assetResponse.EnsureSuccessStatusCode();
            using var download = await assetResponse.Content.ReadAsStreamAsync(cancellationToken);
            using var output = new MemoryStream();
            await download.CopyToAsync(output, cancellationToken);
            // Sizes from 100,000 to 20,000,000 bytes are accepted; anything outside that range
            // fails before the file is hashed or written.
            if (output.Length is < 100_000 or > 20_000_000) throw new InvalidOperationException("Размер authlib-injector.jar выглядит некорректно.");
            var bytes = output.ToArray();
            // The hash is checked only when the asset has a digest starting with "sha256:".
            // digestText[7..] removes that seven-character prefix, and the uppercase hex from
            // Convert.ToHexString is compared ignoring case.
            if (asset.TryGetProperty("digest", out var digestValue) && digestValue.GetString() is { } digestText && digestText.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
            {
                var actual = Convert.ToHexString(SHA256.HashData(bytes));
                if (!actual.Equals(digestText[7..], StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Контрольная сумма authlib-injector не совпала.");
            }

            Directory.CreateDirectory(directory);
            // Because the bytes go to the .download file first and then move over the target, an
            // interrupted write cannot leave a truncated JAR at the path that the length check
            // trusts.
            var temp = path + ".download"; await File.WriteAllBytesAsync(temp, bytes, cancellationToken); File.Move(temp, path, true);
            return path;
        }
        finally
        {
            // Releasing in finally frees the lock after errors and cancellation too, so later
            // callers are not blocked.
            DownloadLock.Release();
        }
    }
}
