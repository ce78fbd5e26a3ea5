// Stand-in for the outside servers that the launcher calls by address: Mojang's version manifest,
// Modrinth's API and CDN, and GitHub's authlib-injector release, served over TLS under their real
// host names with a CA made at start and reached through a CONNECT relay of its own; and the
// SolroMex cloud API on plain http. Everything is kept in memory.
// Usage: StubWeb <folder holding client.jar and authlib-injector.jar> <state folder>
// It writes ca.pem and ports (RELAY_PORT, CLOUD_PORT) into the state folder once it answers.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var jars = args[0];
var state = args[1];
var (caPem, certificate) = CreateCertificates(["launchermeta.mojang.com", "api.modrinth.com", "cdn.modrinth.com", "api.github.com", "github.com"]);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate));
    kestrel.Listen(IPAddress.Loopback, 0);
});
var app = builder.Build();

// Mojang: the manifest, each version's JSON and one client jar for every version.
var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")),
    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
var clientJar = File.ReadAllBytes(Path.Combine(jars, "client.jar"));
var clientSha1 = Hex(SHA1.HashData(clientJar));
var mojang = app.MapGroup("").RequireHost("launchermeta.mojang.com");
// Each manifest entry here holds only id, type and url; Mojang's manifest also has a latest block
// and, for each version, times and a SHA-1.
mojang.MapGet("/mc/game/version_manifest_v2.json", () => new
{
    versions = catalog.Versions.Select(v => new { id = v.Id, type = v.Type, url = $"https://launchermeta.mojang.com/v1/packages/{v.Id}.json" })
});
// Every version JSON names the same client jar and a fixed main class, with no libraries, asset
// index or arguments, unlike Mojang's, which differ per version and list all of these.
mojang.MapGet("/v1/packages/{id}.json", (string id) => catalog.Versions.FirstOrDefault(v => v.Id == id) is { } version
    ? Results.Json(new
    {
        id, type = version.Type, mainClass = "StubGame",
        downloads = new { client = new { url = $"https://launchermeta.mojang.com/v1/objects/{id}/client.jar", sha1 = clientSha1, size = clientJar.Length } }
    })
    : Results.NotFound());
mojang.MapGet("/v1/objects/{id}/client.jar", () => Results.Bytes(clientJar, "application/java-archive"));

// Modrinth: every file is built at start, modpacks last since they list the other files.
var files = new Dictionary<string, byte[]>();
var versions = catalog.Projects.SelectMany(p => p.Versions.Select(v => (Project: p, Version: v))).ToArray();
foreach (var (project, version) in versions.OrderBy(x => x.Version.PackFiles is not null))
{
    files[version.Id] = version.PackFiles is null
        ? Zip([(project.Slug + ".txt", Encoding.UTF8.GetBytes(project.Title))])
        : Zip([("modrinth.index.json", JsonSerializer.SerializeToUtf8Bytes(new
            {
                formatVersion = 1, game = "minecraft", versionId = version.Id, name = project.Title,
                files = version.PackFiles.Select(id => versions.First(x => x.Version.Id == id))
                    .Select(x => new { path = "mods/" + x.Version.Filename, hashes = Hashes(x.Version.Id), downloads = new[] { CdnUrl(x.Project, x.Version) }, fileSize = files[x.Version.Id].Length }),
                dependencies = new Dictionary<string, string> { ["minecraft"] = version.GameVersions[0] }
            })),
            .. (version.Overrides ?? []).Select(o => ("overrides/" + o.Key, Encoding.UTF8.GetBytes(o.Value)))]);
}

var modrinth = app.MapGroup("/v2").RequireHost("api.modrinth.com");
// Search takes no offset and returns only hits, unlike Modrinth's API, which pages with offset and
// also reports total_hits, offset and limit; facets other than project_type, categories and
// versions match nothing here.
modrinth.MapGet("/search", (string? query, string? facets, int? limit) =>
{
    // Facets are AND of OR groups, e.g. [["project_type:mod"],["categories:fabric"]].
    var groups = JsonSerializer.Deserialize<string[][]>(facets ?? "[]")!;
    var hits = catalog.Projects
        .Where(p => string.IsNullOrWhiteSpace(query) || new[] { p.Title, p.Slug, p.Description }.Any(t => t.Contains(query, StringComparison.OrdinalIgnoreCase)))
        .Where(p => groups.All(group => group.Any(facet => Matches(p, facet))))
        .Take(limit ?? 10)
        .Select(p => new { project_id = p.Id, slug = p.Slug, title = p.Title, description = p.Description, downloads = p.Downloads, project_type = p.ProjectType });
    return new { hits };
});
modrinth.MapGet("/project/{idOrSlug}/version", (string idOrSlug, string? game_versions, string? loaders) =>
{
    var project = catalog.Projects.FirstOrDefault(p => p.Id == idOrSlug || p.Slug == idOrSlug);
    if (project is null) return Results.NotFound();
    var gameFilter = game_versions is null ? null : JsonSerializer.Deserialize<string[]>(game_versions);
    var loaderFilter = loaders is null ? null : JsonSerializer.Deserialize<string[]>(loaders);
    return Results.Json(project.Versions
        .Where(v => (gameFilter is null || v.GameVersions.Intersect(gameFilter).Any()) && (loaderFilter is null || v.Loaders.Intersect(loaderFilter).Any()))
        .Select(v => VersionJson(project, v)));
});
modrinth.MapGet("/version/{id}", (string id) => versions.FirstOrDefault(x => x.Version.Id == id) is { Project: not null } found
    ? Results.Json(VersionJson(found.Project, found.Version))
    : Results.NotFound());
app.MapGet("/data/{project}/versions/{version}/{file}", (string version) =>
    files.TryGetValue(version, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound()).RequireHost("cdn.modrinth.com");

// GitHub: the latest authlib-injector release with one jar and its digest.
var agentJar = File.ReadAllBytes(Path.Combine(jars, "authlib-injector.jar"));
app.MapGet("/repos/yushijinhun/authlib-injector/releases/latest", () => new
{
    tag_name = "v1.2.5",
    assets = new[] { new { name = "authlib-injector-1.2.5.jar", browser_download_url = "https://github.com/yushijinhun/authlib-injector/releases/download/v1.2.5/authlib-injector-1.2.5.jar", digest = "sha256:" + Hex(SHA256.HashData(agentJar)) } }
}).RequireHost("api.github.com");
// The jar is served directly here, whereas GitHub answers a release download with a redirect to
// another host.
app.MapGet("/yushijinhun/authlib-injector/releases/download/{tag}/{file}", () => Results.Bytes(agentJar, "application/java-archive")).RequireHost("github.com");

// SolroMex cloud API under a sub-path: accounts by email, bearer tokens and uploaded cosmetics.
var cloud = app.MapGroup("/api");
var accounts = new ConcurrentDictionary<string, Credentials>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, string>();
var cosmetics = new ConcurrentDictionary<string, byte[]>();
cloud.MapPost("/v1/auth/register", (Credentials body) =>
{
    if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrWhiteSpace(body.Password))
        return Error(400, "Укажите email, ник и пароль.");
    return accounts.TryAdd(body.Email, body) ? SignIn(body.Email) : Error(409, "Этот email уже зарегистрирован.");
});
cloud.MapPost("/v1/auth/login", (Credentials body) =>
    accounts.TryGetValue(body.Email ?? "", out var account) && account.Password == body.Password ? SignIn(account.Email!) : Error(401, "Неверный email или пароль."));
cloud.MapPost("/v1/auth/logout", (HttpRequest request) =>
    tokens.TryRemove(BearerToken(request), out _) ? Results.NoContent() : Error(401, "Нужен действующий токен."));
cloud.MapPut("/v1/cosmetics/{kind}", async (string kind, HttpRequest request) =>
{
    if (kind is not ("skin" or "cape")) return Results.NotFound();
    if (!tokens.TryGetValue(BearerToken(request), out var email)) return Error(401, "Нужен действующий токен.");
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    cosmetics[email + "/" + kind] = body.ToArray();
    return Results.NoContent();
});

await app.StartAsync();
var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Select(a => new Uri(a)).ToArray();
var relay = new TcpListener(IPAddress.Loopback, 0);
relay.Start();
_ = RelayAsync(relay, addresses.First(a => a.Scheme == "https").Port);
File.WriteAllText(Path.Combine(state, "ca.pem"), caPem);
File.WriteAllText(Path.Combine(state, "ports.tmp"), $"RELAY_PORT={((IPEndPoint)relay.LocalEndpoint).Port}\nCLOUD_PORT={addresses.First(a => a.Scheme == "http").Port}\n");
File.Move(Path.Combine(state, "ports.tmp"), Path.Combine(state, "ports"));
await app.WaitForShutdownAsync();

IResult SignIn(string email)
{
    var token = Hex(RandomNumberGenerator.GetBytes(24));
    tokens[token] = email;
    return Results.Json(new { accessToken = token, account = new { username = accounts[email].Username } });
}

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

static string BearerToken(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ") ? value["Bearer ".Length..] : "";

static bool Matches(Project project, string facet) => facet.Split(':', 2) switch
{
    ["project_type", var type] => project.ProjectType == type,
    ["categories", var category] => project.Categories.Contains(category),
    ["versions", var game] => project.Versions.Any(v => v.GameVersions.Contains(game)),
    _ => false
};

string CdnUrl(Project project, ProjectVersion version) => $"https://cdn.modrinth.com/data/{project.Id}/versions/{version.Id}/{version.Filename}";

object Hashes(string versionId) => new { sha1 = Hex(SHA1.HashData(files[versionId])), sha512 = Hex(SHA512.HashData(files[versionId])) };

// version_id is always null in these dependencies, while Modrinth's dependency entries may name a
// specific version.
object VersionJson(Project project, ProjectVersion version) => new
{
    id = version.Id, project_id = project.Id, name = project.Title + " 1.0", version_number = "1.0",
    game_versions = version.GameVersions, loaders = version.Loaders,
    dependencies = (version.Dependencies ?? []).Select(d => new { project_id = d.ProjectId, version_id = (string?)null, dependency_type = d.DependencyType }),
    files = new[] { new { url = CdnUrl(project, version), filename = version.Filename, primary = true, size = files[version.Id].Length, hashes = Hashes(version.Id) } }
};

static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

static byte[] Zip(IEnumerable<(string Name, byte[] Data)> entries)
{
    using var output = new MemoryStream();
    using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
        foreach (var (name, data) in entries)
        {
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(data);
        }
    return output.ToArray();
}

// Passes each CONNECT tunnel, whatever host it names, to the HTTPS endpoint.
static async Task RelayAsync(TcpListener listener, int httpsPort)
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using var _ = client;
            using var upstream = new TcpClient();
            var stream = client.GetStream();
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                var next = stream.ReadByte();
                if (next < 0) return;
                header.Append((char)next);
            }
            if (!header.ToString().StartsWith("CONNECT "))
            {
                await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                return;
            }
            await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
            await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            var tunnel = upstream.GetStream();
            await Task.WhenAny(stream.CopyToAsync(tunnel), tunnel.CopyToAsync(stream));
        });
    }
}

static (string CaPem, X509Certificate2 Server) CreateCertificates(string[] hosts)
{
    var now = DateTimeOffset.UtcNow;
    using var caKey = RSA.Create(2048);
    var caRequest = new CertificateRequest("CN=AlvaLia stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
    using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));

    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + hosts[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    foreach (var host in hosts) names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    using var signed = request.Create(ca, now.AddDays(-1), now.AddDays(30), RandomNumberGenerator.GetBytes(16));
    using var withKey = signed.CopyWithPrivateKey(key);
    return (ca.ExportCertificatePem(), X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null));
}

sealed record Catalog(List<GameVersion> Versions, List<Project> Projects);
sealed record GameVersion(string Id, string Type);
sealed record Project(string Id, string Slug, string Title, string Description, long Downloads, string ProjectType, List<string> Categories, List<ProjectVersion> Versions);
sealed record ProjectVersion(string Id, List<string> GameVersions, List<string> Loaders, string Filename, List<Dependency>? Dependencies, List<string>? PackFiles, Dictionary<string, string>? Overrides);
sealed record Dependency(string ProjectId, string DependencyType);
sealed record Credentials(string? Email, string? Username, string? Password);
