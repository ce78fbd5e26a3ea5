// Stand-in for CmlLib.Core's game path and launcher: installs a version's JSON and client jar from
// the version manifest and builds the Java process that starts it.
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core;

public sealed class MinecraftPath(string basePath)
{
    public string BasePath { get; } = basePath;

    internal string VersionFile(string id, string extension) => Path.Combine(BasePath, "versions", id, id + extension);

    /// <summary>Writes a loader's version profile that inherits the game version; returns its id.</summary>
    internal async Task<string> WriteLoaderProfileAsync(string id, string gameVersion)
    {
        var file = VersionFile(id, ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, new JsonObject { ["id"] = id, ["inheritsFrom"] = gameVersion, ["type"] = "release" }.ToJsonString());
        return id;
    }
}

public sealed class MinecraftLauncher(MinecraftPath path)
{
    private const string ManifestUrl = "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json";
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(5) };

    public MinecraftPath MinecraftPath { get; } = path;

    public async Task InstallAsync(string versionId)
    {
        var json = await LoadVersionAsync(versionId);
        if (json["inheritsFrom"]?.GetValue<string>() is { } parent) await InstallAsync(parent);
        if (json["downloads"]?["client"] is not { } client) return;

        // A missing jar, or one whose SHA-1 differs from the version JSON, is downloaded again.
        var jar = MinecraftPath.VersionFile(versionId, ".jar");
        var sha1 = client["sha1"]!.GetValue<string>();
        if (File.Exists(jar) && Convert.ToHexStringLower(SHA1.HashData(await File.ReadAllBytesAsync(jar))) == sha1) return;
        var bytes = await Client.GetByteArrayAsync(client["url"]!.GetValue<string>());
        if (Convert.ToHexStringLower(SHA1.HashData(bytes)) != sha1) throw new InvalidDataException($"SHA-1 клиента {versionId} не совпал.");
        await File.WriteAllBytesAsync(jar, bytes);
    }

    public async Task<Process> InstallAndBuildProcessAsync(string versionId, MLaunchOption option)
    {
        await InstallAsync(versionId);
        var classPath = new List<string>();
        string? mainClass = null;
        // Walks the version chain from the launched version up through inheritsFrom.
        for (string? id = versionId; id is not null;)
        {
            var json = await LoadVersionAsync(id);
            mainClass ??= json["mainClass"]?.GetValue<string>();
            var jar = MinecraftPath.VersionFile(id, ".jar");
            if (File.Exists(jar)) classPath.Add(jar);
            id = json["inheritsFrom"]?.GetValue<string>();
        }

        // With no Java path, this stub runs "java" from PATH, whereas CmlLib uses the Java runtime
        // that the version's JSON names.
        var start = new ProcessStartInfo
        {
            FileName = string.IsNullOrWhiteSpace(option.JavaPath) ? "java" : option.JavaPath,
            WorkingDirectory = MinecraftPath.BasePath
        };
        start.ArgumentList.Add($"-Xmx{option.MaximumRamMb}m");
        start.ArgumentList.Add($"-Xms{option.MinimumRamMb}m");
        foreach (var argument in option.ExtraJvmArguments) start.ArgumentList.Add(argument.Value);
        // Only the version jars go on the classpath, and the game arguments are a fixed list,
        // unlike CmlLib, which adds the version's libraries and builds the arguments from its
        // JSON.
        string[] game = ["-cp", string.Join(Path.PathSeparator, classPath),
            mainClass ?? throw new InvalidOperationException($"У версии {versionId} нет mainClass."),
            "--username", option.Session?.Username ?? "", "--uuid", option.Session?.UUID ?? "",
            "--accessToken", option.Session?.AccessToken ?? "", "--version", versionId, "--gameDir", MinecraftPath.BasePath];
        foreach (var argument in game) start.ArgumentList.Add(argument);
        return new Process { StartInfo = start };
    }

    /// <summary>Reads versions/id/id.json, downloading it through the version manifest when it is missing.</summary>
    private async Task<JsonNode> LoadVersionAsync(string versionId)
    {
        var file = MinecraftPath.VersionFile(versionId, ".json");
        if (!File.Exists(file))
        {
            using var manifest = JsonDocument.Parse(await Client.GetStringAsync(ManifestUrl));
            var entry = manifest.RootElement.GetProperty("versions").EnumerateArray()
                .FirstOrDefault(v => v.GetProperty("id").GetString() == versionId);
            if (entry.ValueKind == JsonValueKind.Undefined) throw new InvalidOperationException($"Версия {versionId} не найдена.");
            var text = await Client.GetStringAsync(entry.GetProperty("url").GetString());
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, text);
        }
        return JsonNode.Parse(await File.ReadAllTextAsync(file))!;
    }
}
