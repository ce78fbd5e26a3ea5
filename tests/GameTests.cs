/*
 * These tests launch the game through MinecraftService and read back its log. The launched program
 * echoes the player, version id, game folder, options language, maximum heap and any agent, so the
 * assertions check what the launcher passed. They also cover listing versions, downloading
 * authlib-injector, signing in with a Microsoft account, and repairing an instance. Each launch
 * waits on the exit callback for up to two minutes.
 */
using System.IO.Compression;
using AlvaLia.App.Services;
using CmlLib.Core.Auth;

namespace AlvaLia.Tests;

/// <summary>Runs under stubs/run.sh: the game, its versions and authlib-injector come from the stand-ins.</summary>
public sealed class GameTests
{
    /// <summary>
    /// Every launch uses a 1536 MB heap with string deduplication. A nonzero exit code fails the
    /// test, and the whole log is shown as the failure message.
    /// </summary>
    private static async Task<string> LaunchAndWaitAsync(MinecraftService minecraft, string version, string loader, MSession session,
        string? authlibInjectorPath = null, string? customInstanceRoot = null, string? gameLanguage = null)
    {
        var exited = new TaskCompletionSource<int>();
        await minecraft.LaunchAsync(version, loader, session, 1536, stringDeduplication: true, authlibInjectorPath,
            customInstanceRoot, gameLanguage, onProcessExited: exited.SetResult);
        var code = await exited.Task.WaitAsync(TimeSpan.FromMinutes(2));
        Assert.True(code == 0, minecraft.Logs.GetFullLogText());
        return minecraft.Logs.GetFullLogText();
    }

    [Fact]
    public async Task VersionsListReleasesOrAlsoSnapshots()
    {
        var versions = new MinecraftVersionService();
        // By default only releases are listed, in this order. Passing includeSnapshots adds
        // entries such as "24w14a" typed "snapshot".
        Assert.Equal(["1.21.1", "1.20.1"], (await versions.GetVersionsAsync()).Select(v => v.Id));
        Assert.Contains(new MinecraftVersion("24w14a", "snapshot"), await versions.GetVersionsAsync(includeSnapshots: true));
    }

    [Fact]
    public async Task FabricInstanceLaunchesWithItsSettingsAndTouchesTheInstance()
    {
        var minecraft = new MinecraftService();
        var instance = minecraft.Instances.CreateInstance("Launch", "1.21.1", "fabric");
        var session = MSession.CreateOfflineSession("Tester");

        // The loader is given as "Fabric" while the instance was created with "fabric". The
        // launched version id is fabric-loader-1.21.1, and the language "ru" reaches the options
        // as ru_ru.
        var log = await LaunchAndWaitAsync(minecraft, "1.21.1", "Fabric", session, customInstanceRoot: instance.FolderPath, gameLanguage: "ru");

        Assert.Contains($"Player: Tester {session.UUID}\n", log);
        Assert.Contains("Version: fabric-loader-1.21.1\n", log);
        Assert.Contains($"Game dir: {instance.FolderPath}\n", log);
        Assert.Contains("Options lang:ru_ru\n", log);
        Assert.Contains("Max heap: 1536 MB\n", log);
        Assert.EndsWith("Игра завершилась с кодом 0\n", log);
        // Launching with customInstanceRoot touches the matching instance, so its LastPlayed is
        // later than at creation.
        Assert.True(minecraft.Instances.GetInstances().Single(x => x.Id == instance.Id).LastPlayed > instance.LastPlayed);
    }

    [Fact]
    public async Task ElyBySkinsPassTheDownloadedAuthlibInjectorAsAnAgent()
    {
        var jar = await new AuthlibInjectorService().EnsureInstalledAsync();
        // The size check confirms that a full jar was written, not an empty file.
        Assert.True(new FileInfo(jar).Length > 100_000);

        var log = await LaunchAndWaitAsync(new MinecraftService(), "1.20.1", "Vanilla", MSession.CreateOfflineSession("Tester"), authlibInjectorPath: jar);

        Assert.Contains("Agent: ely.by\n", log);
        Assert.Contains("Version: 1.20.1\n", log);
    }

    [Fact]
    public async Task MicrosoftSessionLaunchesTheGame()
    {
        var session = await new MicrosoftAccountService().SignInAsync();
        // The signed-in username must be 3 to 16 letters, digits or underscores.
        Assert.Matches("^[A-Za-z0-9_]{3,16}$", session.Username);

        var log = await LaunchAndWaitAsync(new MinecraftService(), "1.21.1", "NeoForge", session);

        Assert.Contains($"Player: {session.Username} {session.UUID}\n", log);
        Assert.Contains("Version: neoforge-1.21.1\n", log);
    }

    [Fact]
    public async Task RepairCleansModsAndReinstallsTheGame()
    {
        var minecraft = new MinecraftService();
        // The first repair installs the game, so there is a client jar to delete before the repair
        // under test.
        var root = minecraft.GetInstanceRoot("1.21.1", "quilt");
        await minecraft.RepairInstanceAsync(root, "1.21.1", "quilt");
        var clientJar = Path.Combine(root, "versions", "1.21.1", "1.21.1.jar");
        File.Delete(clientJar);
        Directory.CreateDirectory(Path.Combine(root, "saves"));
        File.WriteAllText(Path.Combine(root, "saves", "level.tmp"), "partial");
        var mods = Directory.CreateDirectory(Path.Combine(root, "mods")).FullName;
        // The mods folder gets three jars: an empty one, one that is not a zip, and a valid zip.
        // The empty and non-zip jars are the 2 broken files counted in the message. The empty jar
        // is removed, the non-zip jar is renamed with a .broken suffix, and good.jar is kept.
        File.WriteAllBytes(Path.Combine(mods, "empty.jar"), []);
        File.WriteAllText(Path.Combine(mods, "corrupt.jar"), "not a zip");
        using (var good = ZipFile.Open(Path.Combine(mods, "good.jar"), ZipArchiveMode.Create)) good.CreateEntry("a.txt");
        var progress = new List<string>();

        var message = await minecraft.RepairInstanceAsync(root, "1.21.1", "quilt", progress.Add);

        // level.tmp in saves is the single temporary file cleaned.
        Assert.Contains("Очищено временных файлов: 1", message);
        Assert.Contains("исправлено/удалено битых: 2", message);
        Assert.Equal(["corrupt.jar.broken", "good.jar"], Directory.GetFiles(mods).Select(Path.GetFileName).Order());
        Assert.False(File.Exists(Path.Combine(root, "saves", "level.tmp")));
        Assert.True(File.Exists(clientJar));
        // The repair restores both the deleted client jar and the Quilt loader's version json.
        Assert.True(File.Exists(Path.Combine(root, "versions", "quilt-loader-1.21.1", "quilt-loader-1.21.1.json")));
        // The last progress report is the success line.
        Assert.Equal("Сборка успешно починена!", progress[^1]);
    }
}
