/*
 * Fetches the Minecraft version manifest over HTTP and returns its entries as id and type pairs,
 * keeping only releases unless snapshots are requested.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace AlvaLia.App.Services;

public sealed record MinecraftVersion(string Id, string Type);

public sealed class MinecraftVersionService
{
    private const string ManifestUrl = "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json";
    /// <summary>
    /// One static client is shared by all calls, and each request is cancelled after 20 seconds.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<IReadOnlyList<MinecraftVersion>> GetVersionsAsync(bool includeSnapshots = false, CancellationToken cancellationToken = default)
    {
        using var response = await Client.GetAsync(ManifestUrl, cancellationToken);
        response.EnsureSuccessStatusCode();

        var manifest = await response.Content.ReadFromJsonAsync<VersionManifest>(cancellationToken)
                       ?? throw new InvalidOperationException("Список версий Minecraft пуст.");

        // With includeSnapshots false, only entries whose Type equals "release" exactly are kept;
        // ToArray runs the query before returning.
        return manifest.Versions
            .Where(v => includeSnapshots || v.Type == "release")
            .Select(v => new MinecraftVersion(v.Id, v.Type))
            .ToArray();
    }

    private sealed record VersionManifest(List<VersionEntry> Versions);
    private sealed record VersionEntry(string Id, string Type);
}
