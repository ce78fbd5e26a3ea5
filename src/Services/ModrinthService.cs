/*
 * Searches the Modrinth v2 API and installs projects into per-version instance folders under a
 * caller-given root. InstallAsync works out the target folder. InstallProjectAsync then picks a
 * matching version through GetVersionsAsync, recurses into required mod dependencies, and streams
 * the chosen file to a temporary name before moving it into place. For modpacks the downloaded
 * .mrpack goes to ExtractModpackAsync, which copies its overrides and fetches the files its index
 * lists. All requests share one static HttpClient. Downloads are capped at MaxDownloadBytes and
 * compared with a metadata hash when one is present.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
namespace AlvaLia.App.Services;

public sealed class ModrinthService
{
    /// <summary>
    /// 512 MiB, or 536,870,912 bytes, which still fits in an int. It is checked twice: against the
    /// declared Content-Length and again against the running byte count while streaming.
    /// </summary>
    private const int MaxDownloadBytes = 512 * 1024 * 1024;
    /// <summary>
    /// Shared by every call so connections are reused. The base address lets API calls pass
    /// relative paths such as "search?..."; downloads pass absolute URIs, which ignore it.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient() => new()
    {
        BaseAddress = new Uri("https://api.modrinth.com/v2/"),
        Timeout = TimeSpan.FromMinutes(5),
        DefaultRequestHeaders = { UserAgent = { new System.Net.Http.Headers.ProductInfoHeaderValue("AlvaLia", "0.2.0") } }
    };

    /// <summary>
    /// Returns at most 30 hits ranked by relevance, each mapped to a ModrinthProject. Missing
    /// string fields fall back to empty, "Untitled" or "mod". A non-success status throws from
    /// EnsureSuccessStatusCode.
    /// </summary>
    public async Task<IReadOnlyList<ModrinthProject>> SearchAsync(string query, string projectType, string loader, string gameVersion, CancellationToken cancellationToken = default)
    {
        var facets = new List<string[]> { new[] { "project_type:" + projectType } };
        // The loader is added as a category facet only for mods. For example, "mod", "Fabric",
        // "1.20.1" serialises to [["project_type:mod"],["categories:fabric"],["versions:1.20.1"]],
        // one inner array per facet.
        if (projectType == "mod" && loader is not "Any" and not "vanilla" and not "Vanilla") facets.Add(new[] { "categories:" + loader.ToLowerInvariant() });
        if (!string.IsNullOrWhiteSpace(gameVersion)) facets.Add(new[] { "versions:" + gameVersion });
        var url = $"search?query={Uri.EscapeDataString(query)}&facets={Uri.EscapeDataString(JsonSerializer.Serialize(facets))}&limit=30&index=relevance";
        using var response = await Client.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken));
        return doc.RootElement.GetProperty("hits").EnumerateArray().Select(hit => new ModrinthProject(
            hit.GetProperty("project_id").GetString() ?? "", hit.GetProperty("slug").GetString() ?? "",
            hit.GetProperty("title").GetString() ?? "Untitled", hit.GetProperty("description").GetString() ?? "",
            hit.GetProperty("downloads").GetInt64(), hit.GetProperty("project_type").GetString() ?? "mod")).ToArray();
    }

    public async Task<ModrinthInstallResult> InstallAsync(ModrinthProject project, string projectType, string loader, string gameVersion, string instancesRoot, CancellationToken cancellationToken = default)
    {
        // Only these four types have a target subfolder below, so anything else is rejected before
        // any folder is created.
        if (projectType is not ("mod" or "modpack" or "resourcepack" or "shader")) throw new ArgumentOutOfRangeException(nameof(projectType));
        if (projectType == "mod" && loader is "Vanilla" or "Any") throw new InvalidOperationException("Для модов выберите Fabric, Forge, NeoForge или Quilt. Сначала установите профиль с этим загрузчиком.");
        // The instance folder name joins version and lower-cased loader, so "1.20.1" and "Fabric"
        // give "1.20.1-fabric". SafeSegment replaces path separators and invalid file-name
        // characters with underscores.
        var instance = Path.Combine(instancesRoot, SafeSegment(gameVersion + "-" + loader.ToLowerInvariant()));
        // The default arm is reached only by "modpack", since the guard above admits no other
        // value.
        var subdir = projectType switch { "mod" => "mods", "resourcepack" => "resourcepacks", "shader" => "shaderpacks", _ => "modpacks" };
        var target = Path.Combine(instance, subdir);
        Directory.CreateDirectory(target);
        // The set is shared by the whole recursive install. It stops a project reached twice
        // through dependencies from being fetched again and ends dependency cycles.
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dependencies = new List<string>();
        var primary = await InstallProjectAsync(project.ProjectId, null, projectType, loader, gameVersion, target, installed, dependencies, cancellationToken);
        // primary is the saved file name, so extraction runs only when the modpack was delivered
        // as an .mrpack archive. It unpacks into the instance root rather than the modpacks
        // subfolder.
        if (projectType == "modpack" && primary.EndsWith(".mrpack", StringComparison.OrdinalIgnoreCase))
            await ExtractModpackAsync(Path.Combine(target, primary), instance, cancellationToken);
        return new ModrinthInstallResult(primary, dependencies, target);
    }

    /// <summary>Распаковывает overrides/ из .mrpack в корень инстанса. Скачивает модлист, которого нет локально.</summary>
    public static async Task ExtractModpackAsync(string mrpackPath, string instanceRoot, CancellationToken ct = default)
    {
        // A missing archive or an archive without modrinth.index.json returns silently instead of
        // throwing.
        if (!File.Exists(mrpackPath)) return;
        using var archive = ZipFile.OpenRead(mrpackPath);
        var indexEntry = archive.GetEntry("modrinth.index.json");
        if (indexEntry is null) return;
        using var indexStream = indexEntry.Open();
        using var doc = await JsonDocument.ParseAsync(indexStream, cancellationToken: ct);
        var root = doc.RootElement;

        // overrides/ лежат в корне инстанса
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped, so folders are created only on
            // demand from file paths.
            if (!entry.FullName.StartsWith("overrides/", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrWhiteSpace(entry.Name)) continue;
            var rel = entry.FullName["overrides/".Length..];
            var dest = Path.Combine(instanceRoot, rel.Replace('/', Path.DirectorySeparatorChar));
            // Entries whose relative path would resolve outside the instance root, for example
            // through "..", are skipped instead of written.
            if (!IsInsideRoot(instanceRoot, dest)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }

        if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in files.EnumerateArray())
            {
                var path = f.GetProperty("path").GetString();
                if (string.IsNullOrWhiteSpace(path)) continue;
                // Only the first non-empty download URL is used, and it must be absolute HTTPS.
                // Entries with no URL, no path or no sha512/sha1 hash are skipped.
                var urls = f.GetProperty("downloads").EnumerateArray()
                    .Select(x => x.GetString()).Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToArray();
                if (urls.Length == 0) continue;
                var fileDest = Path.Combine(instanceRoot, path.Replace('/', Path.DirectorySeparatorChar));
                if (!IsInsideRoot(instanceRoot, fileDest)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(fileDest)!);
                // A file already on disk is kept as is, so running the extraction again only
                // fetches what is missing.
                if (File.Exists(fileDest)) continue;
                if (!Uri.TryCreate(urls[0], UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) continue;
                string? expectedHash = null; var isSha512 = true;
                if (f.TryGetProperty("hashes", out var hashes) && hashes.ValueKind == JsonValueKind.Object)
                {
                    // sha512 is preferred; sha1 is used only when sha512 is absent, and isSha512
                    // records which algorithm to recompute.
                    if (hashes.TryGetProperty("sha512", out var h512)) expectedHash = h512.GetString();
                    else if (hashes.TryGetProperty("sha1", out var h1)) { expectedHash = h1.GetString(); isSha512 = false; }
                }
                if (string.IsNullOrWhiteSpace(expectedHash)) continue;
                using var res = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                if (res.IsSuccessStatusCode)
                {
                    // A null Content-Length makes this lifted comparison false, so size is then
                    // enforced only by the streaming count below.
                    if (res.Content.Headers.ContentLength > MaxDownloadBytes) throw new InvalidOperationException("Файл превышает лимит 512 МБ.");
                    await using var src = await res.Content.ReadAsStreamAsync(ct);
                    // The temporary file sits in the destination folder, so the final File.Move
                    // stays on the same volume. The finally block removes it if the size limit,
                    // the hash check or cancellation aborts the copy.
                    var temp = Path.Combine(Path.GetDirectoryName(fileDest)!, $".{Guid.NewGuid():N}.download");
                    try
                    {
                        await using (var dst = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            var buffer = new byte[81920]; long total = 0; int read;
                            while ((read = await src.ReadAsync(buffer.AsMemory(), ct)) > 0)
                            {
                                total += read; if (total > MaxDownloadBytes) throw new InvalidOperationException("Файл превышает лимит 512 МБ.");
                                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                            }
                        }
                        await using (var input = File.OpenRead(temp))
                        {
                            var actual = Convert.ToHexString(isSha512
                                ? await System.Security.Cryptography.SHA512.HashDataAsync(input, ct)
                                : await System.Security.Cryptography.SHA1.HashDataAsync(input, ct));
                            // Convert.ToHexString yields upper-case hex, so the comparison ignores
                            // case to accept lower-case hashes from the index.
                            if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Хэш файла модпака не совпал с индексом.");
                        }
                        File.Move(temp, fileDest, overwrite: true);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
            }
        }
    }

    private static async Task<string> InstallProjectAsync(string projectId, string? exactVersionId, string projectType, string loader, string gameVersion, string target, HashSet<string> installed, List<string> dependencies, CancellationToken ct)
    {
        // Returns the project id instead of a file name when the project was already handled
        // earlier in this install.
        if (!installed.Add(projectId)) return projectId;
        // The loader filter is applied only to mods; resource packs, shaders and modpacks are
        // matched by game version alone.
        var versions = await GetVersionsAsync(projectId, exactVersionId, projectType == "mod" ? loader : null, gameVersion, ct);
        var version = versions.FirstOrDefault();
        if (version.ValueKind == JsonValueKind.Undefined) throw new InvalidOperationException($"Для {projectId} нет версии под Minecraft {gameVersion} / {loader}.");
        // A pinned dependency version is fetched through the version endpoint, which takes no
        // filters. Its loaders and game_versions are therefore checked here by hand.
        if (projectType == "mod" && exactVersionId is not null)
        {
            var loaders = version.GetProperty("loaders").EnumerateArray().Select(x => x.GetString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var gameVersions = version.GetProperty("game_versions").EnumerateArray().Select(x => x.GetString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!gameVersions.Contains(gameVersion) || (loader is not "Any" and not "vanilla" && !loaders.Contains(loader.ToLowerInvariant())))
                throw new InvalidOperationException($"Обязательная версия зависимости несовместима с Minecraft {gameVersion} / {loader}.");
        }
        if (projectType == "mod")
        {
            foreach (var dependency in version.GetProperty("dependencies").EnumerateArray())
            {
                var type = dependency.GetProperty("dependency_type").GetString();
                var depProject = dependency.TryGetProperty("project_id", out var projectProp) ? projectProp.GetString() : null;
                var depVersion = dependency.TryGetProperty("version_id", out var versionProp) ? versionProp.GetString() : null;
                if (type != "required") continue;
                // The project id is preferred as both the recursion key and the record in
                // dependencies. Only when it is absent is the version id used. Optional,
                // incompatible and embedded dependencies are skipped by the type check above.
                var next = !string.IsNullOrWhiteSpace(depProject) ? depProject : depVersion;
                if (string.IsNullOrWhiteSpace(next)) continue;
                if (!installed.Contains(next)) dependencies.Add(next);
                // Dependencies are downloaded before the dependent's own file, so a failure in any
                // required dependency aborts the install before that file is written.
                await InstallProjectAsync(next, depVersion, "mod", loader, gameVersion, target, installed, dependencies, ct);
            }
        }
        var files = version.GetProperty("files").EnumerateArray().ToArray();
        // The file flagged primary wins; otherwise the first listed file is taken.
        var file = files.FirstOrDefault(f => f.TryGetProperty("primary", out var p) && p.GetBoolean());
        if (file.ValueKind == JsonValueKind.Undefined && files.Length > 0) file = files[0];
        if (file.ValueKind == JsonValueKind.Undefined) throw new InvalidOperationException("Modrinth не вернул файл версии.");
        // SafeFileName strips any directory part the API might send, so the file always lands
        // directly in target.
        var name = SafeFileName(file.GetProperty("filename").GetString() ?? "download.bin");
        if (!Uri.TryCreate(file.GetProperty("url").GetString() ?? throw new InvalidOperationException("В ответе нет URL файла."), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "cdn.modrinth.com") throw new InvalidOperationException("Отклонён небезопасный URL загрузки.");
        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var finalUri = response.RequestMessage?.RequestUri;
        // RequestMessage.RequestUri reflects the request after any redirects the handler followed.
        // This re-applies the HTTPS and cdn.modrinth.com rule to where the bytes actually came
        // from.
        if (finalUri is null || finalUri.Scheme != Uri.UriSchemeHttps || finalUri.Host != "cdn.modrinth.com") throw new InvalidOperationException("Modrinth перенаправил загрузку на неизвестный источник.");
        if (response.Content.Headers.ContentLength > MaxDownloadBytes) throw new InvalidOperationException("Файл превышает лимит 512 МБ.");
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        var temp = Path.Combine(target, $".{Guid.NewGuid():N}.download");
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920]; long total = 0; int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    total += read; if (total > MaxDownloadBytes) throw new InvalidOperationException("Файл превышает лимит 512 МБ.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            // The digest is verified only when the file metadata carries a sha512 entry.
            // FixedTimeEquals compares the raw bytes decoded from its hex string.
            if (file.TryGetProperty("hashes", out var hashes) && hashes.TryGetProperty("sha512", out var expected))
            {
                await using var input = File.OpenRead(temp);
                var actual = await System.Security.Cryptography.SHA512.HashDataAsync(input, ct);
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expected.GetString() ?? ""))) throw new InvalidDataException("Хэш скачанного файла не совпал с Modrinth.");
            }
            var finalPath = Path.Combine(target, name);
            // A file with the same name already in target is replaced.
            File.Move(temp, finalPath, overwrite: true);
            return name;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static async Task<JsonElement[]> GetVersionsAsync(string projectId, string? exactVersionId, string? loader, string gameVersion, CancellationToken ct)
    {
        var query = "game_versions=" + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { gameVersion }));
        if (!string.IsNullOrWhiteSpace(loader) && loader is not "Any" and not "vanilla") query += "&loaders=" + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { loader.ToLowerInvariant() }));
        var url = exactVersionId is null ? $"project/{Uri.EscapeDataString(projectId)}/version?{query}" : $"version/{Uri.EscapeDataString(exactVersionId)}";
        using var response = await Client.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct));
        // Elements are cloned because the JsonDocument is disposed when the method returns. A
        // single-version response is wrapped in a one-element array so callers handle both
        // endpoints alike.
        return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().Select(x => x.Clone()).ToArray() : new[] { doc.RootElement.Clone() };
    }

    private static string SafeSegment(string value) => string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' ? '_' : c));
    private static string SafeFileName(string value)
    {
        // Backslashes become slashes first so GetFileName drops directory parts on every platform:
        // "a\\b/../x.jar" yields "x.jar".
        var name = Path.GetFileName(value.Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(name) || name is "." or "..") throw new InvalidDataException("Некорректное имя файла от каталога.");
        return name;
    }

    private static bool IsInsideRoot(string root, string path)
    {
        // The trailing separator stops a sibling such as "/inst2/file" from matching a root of
        // "/inst". The comparison ignores case.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }
}
