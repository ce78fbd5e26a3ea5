/*
 * Keeps game instances as subfolders of one root directory, each optionally described by an
 * instance.json metadata file. GetInstances rebuilds the list from disk on every call: it prefers
 * the metadata, falls back to parsing the folder name, counts mod jars and sorts newest first.
 * CreateInstance makes the folder, a mods subfolder and the metadata. TouchInstance rewrites only
 * LastPlayed in that same file, and DeleteInstance removes the folder. Nothing is cached besides
 * the root path, so the folder tree is the only source of truth.
 */
using System.IO;
using System.Text.Json;

namespace AlvaLia.App.Services;

/// <summary>
/// In both places that build this record, Id is the folder name, not the Id stored inside
/// instance.json.
/// </summary>
public sealed record GameInstanceInfo(
    string Id,
    string Name,
    string Version,
    string Loader,
    string FolderPath,
    int ModsCount,
    bool IsInstalled,
    DateTime LastPlayed);

/// <summary>
/// Shape of instance.json. Property names are written as declared and read back with default
/// case-sensitive matching, so renaming a property leaves the values in existing files unread.
/// </summary>
public sealed class InstanceMetadata
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Loader { get; set; } = "vanilla";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastPlayed { get; set; } = DateTime.UtcNow;
}

public sealed class InstanceManager
{
    private readonly string _instancesRoot;
    /// <summary>
    /// Shared by every write so instance.json comes out indented; reads use the default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public InstanceManager(string instancesRoot)
    {
        _instancesRoot = instancesRoot;
        // Created up front so listing and creation work on a first run with no folder yet.
        Directory.CreateDirectory(_instancesRoot);
    }

    public IReadOnlyList<GameInstanceInfo> GetInstances()
    {
        // Created again here, so listing still works if the root was removed after construction;
        // an empty root yields an empty list.
        Directory.CreateDirectory(_instancesRoot);
        var dirs = Directory.GetDirectories(_instancesRoot);
        var list = new List<GameInstanceInfo>();

        foreach (var dir in dirs)
        {
            var folderName = Path.GetFileName(dir);
            var metaPath = Path.Combine(dir, "instance.json");

            string name = folderName;
            string version = "Unknown";
            string loader = "vanilla";
            // Sort key used when no metadata supplies one.
            DateTime lastPlayed = Directory.GetLastWriteTimeUtc(dir);

            if (File.Exists(metaPath))
            {
                try
                {
                    var json = File.ReadAllText(metaPath);
                    var meta = JsonSerializer.Deserialize<InstanceMetadata>(json);
                    if (meta != null)
                    {
                        // A blank stored name falls back to the folder name; version, loader and
                        // date are taken exactly as stored.
                        name = string.IsNullOrWhiteSpace(meta.Name) ? folderName : meta.Name;
                        version = meta.Version;
                        loader = meta.Loader;
                        lastPlayed = meta.LastPlayed;
                    }
                }
                catch
                {
                    // Corrupt metadata file, keep folder-based defaults
                }
            }
            else
            {
                // Fallback parser for standard folders (e.g. "1.21.1-fabric")
                var parts = folderName.Split('-', 2);
                // Example: "1.21.1-fabric" splits into "1.21.1" and "fabric", giving version
                // 1.21.1, loader fabric and name "1.21.1 (Fabric)". This matches the folders
                // MinecraftService.GetInstanceRoot creates.
                if (parts.Length == 2 && parts[1].Length > 0)
                {
                    version = parts[0];
                    loader = parts[1];
                    name = $"{version} ({char.ToUpperInvariant(loader[0])}{loader[1..]})";
                }
                else
                {
                    // With no hyphen, or with nothing after it, the whole folder name becomes the
                    // version and the loader stays vanilla, so "1.20" gives version and name
                    // "1.20".
                    version = folderName;
                }
            }

            var modsPath = Path.Combine(dir, "mods");
            // Counts only .jar files directly inside mods; files in subfolders are ignored.
            int modsCount = Directory.Exists(modsPath)
                ? Directory.GetFiles(modsPath, "*.jar", SearchOption.TopDirectoryOnly).Length
                : 0;

            // Any one of these marks the folder as installed; CreateInstance always makes mods, so
            // new instances report as installed.
            bool isInstalled = Directory.Exists(Path.Combine(dir, "versions")) ||
                               Directory.Exists(modsPath) ||
                               File.Exists(Path.Combine(dir, "options.txt"));

            list.Add(new GameInstanceInfo(
                folderName,
                name,
                version,
                loader.ToLowerInvariant(),
                dir,
                modsCount,
                isInstalled,
                lastPlayed));
        }

        // Newest first; LastPlayed comes from metadata or from the folder's write time, both UTC.
        return list.OrderByDescending(x => x.LastPlayed).ToArray();
    }

    public GameInstanceInfo CreateInstance(string name, string version, string loader)
    {
        var cleanLoader = loader.Trim().ToLowerInvariant();
        var invalidChars = Path.GetInvalidFileNameChars();
        // Invalid file-name characters, spaces and slashes become underscores, and edge
        // underscores are trimmed, so " My Pack " becomes "My_Pack". A name of only spaces trims
        // to empty and becomes "custom".
        var safeName = new string(name.Select(c => invalidChars.Contains(c) || c == ' ' || c == '/' || c == '\\' ? '_' : c).ToArray()).Trim('_');
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "custom";
        }

        // The folder name doubles as the instance id, e.g. "My Pack", "1.21.1", " Fabric " gives
        // My_Pack-1.21.1-fabric.
        var id = $"{safeName}-{version}-{cleanLoader}";
        var dirPath = Path.Combine(_instancesRoot, id);

        int counter = 1;
        // On a clash a counter goes after the name: My_Pack-1-1.21.1-fabric, then
        // My_Pack-2-1.21.1-fabric, until a free folder name is found.
        while (Directory.Exists(dirPath))
        {
            id = $"{safeName}-{counter}-{version}-{cleanLoader}";
            dirPath = Path.Combine(_instancesRoot, id);
            counter++;
        }

        Directory.CreateDirectory(dirPath);
        Directory.CreateDirectory(Path.Combine(dirPath, "mods"));

        var meta = new InstanceMetadata
        {
            Id = id,
            Name = name.Trim(),
            Version = version,
            Loader = cleanLoader,
            CreatedAt = DateTime.UtcNow,
            LastPlayed = DateTime.UtcNow
        };

        File.WriteAllText(Path.Combine(dirPath, "instance.json"), JsonSerializer.Serialize(meta, JsonOptions));

        // Zero mods and installed match what GetInstances would report for this fresh folder with
        // its empty mods subfolder.
        return new GameInstanceInfo(id, meta.Name, meta.Version, meta.Loader, dirPath, 0, IsInstalled: true, meta.LastPlayed);
    }

    public void TouchInstance(string instancePath)
    {
        var metaPath = Path.Combine(instancePath, "instance.json");
        // Folders without instance.json, such as those named only by version and loader, are left
        // alone, so they keep sorting by the folder's write time.
        if (File.Exists(metaPath))
        {
            try
            {
                // Read-modify-write keeps every other stored field; an unreadable file is left
                // unchanged.
                var meta = JsonSerializer.Deserialize<InstanceMetadata>(File.ReadAllText(metaPath));
                if (meta != null)
                {
                    meta.LastPlayed = DateTime.UtcNow;
                    File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, JsonOptions));
                }
            }
            catch
            {
                // Ignore
            }
        }
    }

    public void DeleteInstance(string folderPath)
    {
        // Removes the whole tree including mods and saves; a path that does not exist is a no-op.
        if (Directory.Exists(folderPath))
        {
            Directory.Delete(folderPath, recursive: true);
        }
    }
}
