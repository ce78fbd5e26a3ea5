/*
 * Installs mod loaders through CmlLib and launches or repairs game instances stored under the
 * roaming application-data folder. LaunchAsync picks the instance folder and writes the language
 * into options.txt. It then installs the loader, builds JVM arguments and launch options, and has
 * CmlLib install files and build the process. Last, it updates last-played, redirects output and
 * starts the process with log capture. RepairInstanceAsync removes leftover temporary files,
 * deletes or renames unreadable mod jars, then reinstalls the loader and game files. Instances,
 * Java and Logs are exposed so callers share one of each.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.ModLoaders.FabricMC;
using CmlLib.Core.ModLoaders.QuiltMC;
using CmlLib.Core.ProcessBuilder;

namespace AlvaLia.App.Services;

public sealed class MinecraftService
{
    /// <summary>
    /// Given to InstanceManager as well, so launching and listing work on the same folder tree.
    /// </summary>
    public string InstancesRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaLia", "instances");

    public InstanceManager Instances { get; }
    public JavaService Java { get; } = new JavaService();
    public GameLogService Logs { get; } = new GameLogService();

    public MinecraftService()
    {
        Directory.CreateDirectory(InstancesRoot);
        Instances = new InstanceManager(InstancesRoot);
    }

    /// <summary>
    /// Example: "1.21.1" and "Fabric" give ...\instances\1.21.1-fabric, the folder form
    /// GetInstances parses when no instance.json exists.
    /// </summary>
    public string GetInstanceRoot(string version, string loader) =>
        Path.Combine(InstancesRoot, $"{version}-{loader.ToLowerInvariant()}");

    public async Task<Process> LaunchAsync(
        string version,
        string loader,
        MSession session,
        int ramMb,
        bool stringDeduplication,
        string? authlibInjectorPath = null,
        string? customInstanceRoot = null,
        string? gameLanguage = null,
        string? javaPath = null,
        Action<int>? onProcessExited = null)
    {
        // A custom root is used only when it is non-blank and already exists; otherwise the
        // default version-loader folder is used and created.
        var root = !string.IsNullOrWhiteSpace(customInstanceRoot) && Directory.Exists(customInstanceRoot) 
            ? customInstanceRoot 
            : GetInstanceRoot(version, loader);

        Directory.CreateDirectory(root);

        // Apply language setting by writing to options.txt before starting the game
        ConfigureLanguage(root, gameLanguage);

        var minecraftPath = new MinecraftPath(root);
        var launcher = new MinecraftLauncher(minecraftPath);
        // Returns the version id to start: the loader's generated id, or the plain version for
        // vanilla. An unknown loader throws here, after the folder and options.txt are already
        // written.
        var startVersion = await InstallLoaderAsync(version, loader, minecraftPath, launcher);

        var extraArgs = new List<MArgument>();

        // Register Ely.by authlib-injector as a native Java Agent if configured
        if (!string.IsNullOrWhiteSpace(authlibInjectorPath))
        {
            extraArgs.Add(new MArgument($"-javaagent:{authlibInjectorPath}=ely.by"));
        }

        // G1 is always requested; string deduplication is added only on request.
        extraArgs.AddRange([
            new MArgument("-XX:+UseG1GC"),
        ]);

        if (stringDeduplication)
        {
            extraArgs.Add(new MArgument("-XX:+UseStringDeduplication"));
        }

        var options = new MLaunchOption
        {
            Session = session,
            MaximumRamMb = ramMb,
            MinimumRamMb = Math.Min(1024, ramMb),
            GameLauncherName = "AlvaLia",
            GameLauncherVersion = "0.2.0",
            ExtraJvmArguments = extraArgs
        };

        // Override javaPath to user-selected runtime, or let CmlLib auto-select
        if (!string.IsNullOrWhiteSpace(javaPath) && File.Exists(javaPath))
        {
            options.JavaPath = javaPath;
        }

        // Cleared so each launch's log starts empty.
        Logs.Clear();
        Logs.Append($"Подготовка запуска {version} ({loader})...");
        Logs.Append($"Каталог инстанса: {root}");
        if (!string.IsNullOrWhiteSpace(javaPath))
        {
            Logs.Append($"Используется Java: {javaPath}");
        }

        // Downloads whatever the version needs and returns a configured Process that has not yet
        // been started.
        var process = await launcher.InstallAndBuildProcessAsync(startVersion, options);

        // Touch last played time 
        Instances.TouchInstance(root);

        // Ensure output streams are redirected before starting process
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        // .NET requires UseShellExecute to be false for stream redirection, and these settings
        // only take effect before Start.
        process.StartInfo.UseShellExecute = false;

        process.Start();
        Logs.AttachToProcess(process, onProcessExited);
        return process;
    }

    private static async Task<string> InstallLoaderAsync(string version, string loader, MinecraftPath path, MinecraftLauncher launcher)
    {
        // Fabric and Quilt install from the MinecraftPath, while Forge and NeoForge work through
        // the launcher. Matching is case-insensitive, so "Fabric" and "fabric" are treated the
        // same.
        return loader.ToLowerInvariant() switch
        {
            "fabric" => await new FabricInstaller(new HttpClient()).Install(version, path),
            "quilt" => await new QuiltInstaller(new HttpClient()).Install(version, path),
            "forge" => await InstallForgeAsync(version, launcher),
            "neoforge" => await new NeoForgeInstaller(launcher).Install(version),
            "vanilla" => version,
            _ => throw new ArgumentException($"Неизвестный загрузчик: {loader}")
        };
    }

    private static async Task<string> InstallForgeAsync(string version, MinecraftLauncher launcher)
    {
        var forge = new ForgeInstaller(launcher);
        // Returns the id of the installed Forge version, which is then started instead of the
        // plain game version.
        var installedVersion = await forge.Install(version, new ForgeInstallOptions());

        // Ensure the newly installed Forge version is also registered as an MVersion for the launcher
        await launcher.InstallAsync(installedVersion);
        return installedVersion;
    }

    public async Task<string> RepairInstanceAsync(string instanceRoot, string version, string loader, Action<string>? onProgress = null)
    {
        onProgress?.Invoke("Очистка повреждённых временных файлов...");

        // A missing folder is created so the repair can rebuild an instance from scratch.
        if (!Directory.Exists(instanceRoot))
        {
            Directory.CreateDirectory(instanceRoot);
        }

        // 1. Delete broken download files
        int deletedTempCount = 0;
        // Scans the whole instance tree, including libraries and saves. The extension check is
        // case-insensitive, and files that fail to delete are skipped without being counted.
        foreach (var file in Directory.GetFiles(instanceRoot, "*.*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".download" || ext == ".tmp" || ext == ".crdownload" || Path.GetFileName(file).StartsWith(".~"))
            {
                try
                {
                    File.Delete(file);
                    deletedTempCount++;
                }
                catch { }
            }
        }

        // 2. Check .jar files in mods folder and delete zero-byte or corrupted archives
        int repairedModsCount = 0;
        var modsFolder = Path.Combine(instanceRoot, "mods");
        if (Directory.Exists(modsFolder))
        {
            onProgress?.Invoke("Проверка модов на целостность...");
            // Only jars directly inside mods are checked.
            foreach (var jar in Directory.GetFiles(modsFolder, "*.jar"))
            {
                var fi = new FileInfo(jar);
                // Empty jars are deleted outright, and continue skips the archive check for them.
                if (fi.Length == 0)
                {
                    try
                    {
                        File.Delete(jar);
                        repairedModsCount++;
                    }
                    catch { }
                    continue;
                }

                try
                {
                    // Opening the archive and reading its entry list fails on a file that is not a
                    // readable zip, which sends it to the catch below.
                    using var archive = System.IO.Compression.ZipFile.OpenRead(jar);
                    _ = archive.Entries.FirstOrDefault();
                }
                catch
                {
                    try
                    {
                        // The broken jar is renamed rather than deleted. An older .broken copy is
                        // replaced first, since File.Move does not overwrite, and the new name no
                        // longer matches the *.jar pattern.
                        var backupPath = jar + ".broken";
                        if (File.Exists(backupPath)) File.Delete(backupPath);
                        File.Move(jar, backupPath);
                        repairedModsCount++;
                    }
                    catch { }
                }
            }
        }

        onProgress?.Invoke($"Восстановление ядра {loader} и официальных библиотек...");

        var path = new MinecraftPath(instanceRoot);
        var launcher = new MinecraftLauncher(path);

        var startVersion = await InstallLoaderAsync(version, loader, path, launcher);
        // Installs the files for the id the loader step returned, so missing or damaged libraries
        // and game files are downloaded again.
        await launcher.InstallAsync(startVersion);

        onProgress?.Invoke("Сборка успешно починена!");
        return $"Сборка починена успешно!\n• Очищено временных файлов: {deletedTempCount}\n• Проверены моды (исправлено/удалено битых: {repairedModsCount})\n• Загрузчик {loader} и библиотеки игры полностью переустановлены.";
    }

    private static void ConfigureLanguage(string instanceRoot, string? language)
    {
        // A blank language leaves options.txt untouched.
        if (string.IsNullOrWhiteSpace(language)) return;

        // Known aliases map to game locale codes, e.g. "RU" gives ru_ru and "english" gives en_us.
        // Anything else, such as "de_DE", is written exactly as given, without lowercasing.
        string normalized = language.ToLowerInvariant() switch
        {
            "ru" or "russian" or "русский" => "ru_ru",
            "en" or "english" or "английский" => "en_us",
            _ => language
        };

        var optionsFile = Path.Combine(instanceRoot, "options.txt");
        try
        {
            if (File.Exists(optionsFile))
            {
                var lines = File.ReadAllLines(optionsFile).ToList();
                bool updated = false;
                // Only the first "lang:" line, matched case-insensitively, is replaced; the line
                // is appended when none exists.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].StartsWith("lang:", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = $"lang:{normalized}";
                        updated = true;
                        break;
                    }
                }
                if (!updated)
                {
                    lines.Add($"lang:{normalized}");
                }
                File.WriteAllLines(optionsFile, lines);
            }
            else
            {
                // A new options.txt contains only the language line.
                File.WriteAllText(optionsFile, $"lang:{normalized}\n");
            }
        }
        catch
        {
            // Silently ignore file write errors
        }
    }
}
