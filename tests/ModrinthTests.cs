/*
 * These tests check ModrinthService search and install. Search is filtered by project type, loader
 * and game version. Installs go under root, into a folder named for the version and lowercased
 * loader, then into a subfolder per project type. Mods bring their required dependency but not the
 * optional one. Modpacks are saved under modpacks, have their overrides unpacked, and have their
 * listed files downloaded.
 */
using AlvaLia.App.Services;

namespace AlvaLia.Tests;

/// <summary>Runs under stubs/run.sh: Modrinth's API and CDN come from the stand-in.</summary>
public sealed class ModrinthTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test has its own service.
    /// </summary>
    private readonly ModrinthService _modrinth = new();

    /// <summary>
    /// The helper searches with Fabric 1.21.1 and asserts exactly one hit, which it returns.
    /// </summary>
    private async Task<ModrinthProject> FindAsync(string query, string projectType) =>
        Assert.Single(await _modrinth.SearchAsync(query, projectType, "Fabric", "1.21.1"));

    [Fact]
    public async Task SearchIsNarrowedByTypeLoaderAndVersion()
    {
        // "chunks" is also in Forge Tools, a Forge mod for 1.20.1.
        Assert.Equal(["fast-chunks"], (await _modrinth.SearchAsync("chunks", "mod", "Fabric", "1.21.1")).Select(p => p.Slug));
        Assert.Equal(["forge-tools"], (await _modrinth.SearchAsync("chunks", "mod", "Forge", "1.20.1")).Select(p => p.Slug));
        // An empty query lists every resource pack that matches the loader and version.
        Assert.Equal(["soft-light"], (await _modrinth.SearchAsync("", "resourcepack", "Fabric", "1.21.1")).Select(p => p.Slug));
    }

    [Fact]
    public async Task ModIsInstalledWithItsRequiredDependency()
    {
        var root = TestHome.NewFolder();
        var project = await FindAsync("Fast Chunks", "mod");
        // A mod cannot be installed for Vanilla, which fails with InvalidOperationException before
        // anything is written.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _modrinth.InstallAsync(project, "mod", "Vanilla", "1.21.1", root));

        var result = await _modrinth.InstallAsync(project, "mod", "Fabric", "1.21.1", root);

        Assert.Equal("fast-chunks-1.0.jar", result.FileName);
        // Dependencies reports "corelib1", while the file written for that dependency is
        // core-lib-1.0.jar.
        Assert.Equal(["corelib1"], result.Dependencies);
        // The target folder is "1.21.1-fabric/mods": the version, a dash, the lowercased loader,
        // then the folder for mods.
        Assert.Equal(Path.Combine(root, "1.21.1-fabric", "mods"), result.TargetDirectory);
        // The optional dependency is left out.
        Assert.Equal(["core-lib-1.0.jar", "fast-chunks-1.0.jar"], Directory.GetFiles(result.TargetDirectory).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData("Soft Light", "resourcepack", "resourcepacks", "soft-light-1.0.zip")]
    [InlineData("Sky Shader", "shader", "shaderpacks", "sky-shader-1.0.zip")]
    public async Task PacksGoToTheirFolders(string query, string projectType, string folder, string fileName)
    {
        var root = TestHome.NewFolder();
        var result = await _modrinth.InstallAsync(await FindAsync(query, projectType), projectType, "Fabric", "1.21.1", root);
        // Resource packs go to resourcepacks, and shaders go to shaderpacks.
        Assert.True(File.Exists(Path.Combine(root, "1.21.1-fabric", folder, fileName)));
        Assert.Equal(fileName, result.FileName);
    }

    [Fact]
    public async Task ModpackUnpacksItsOverridesAndFetchesItsFiles()
    {
        var root = TestHome.NewFolder();
        var result = await _modrinth.InstallAsync(await FindAsync("Adventure", "modpack"), "modpack", "Fabric", "1.21.1", root);

        var instance = Path.Combine(root, "1.21.1-fabric");
        // The modpack file itself is kept under modpacks, using the name InstallAsync returns.
        Assert.True(File.Exists(Path.Combine(instance, "modpacks", result.FileName)));
        // This config file comes from the pack's overrides, copied with its content unchanged.
        Assert.Equal("difficulty=hard", File.ReadAllText(Path.Combine(instance, "config", "adventure.txt")));
        // The pack's file list brings the same two mods as a direct install with its dependency.
        Assert.Equal(["core-lib-1.0.jar", "fast-chunks-1.0.jar"], Directory.GetFiles(Path.Combine(instance, "mods")).Select(Path.GetFileName).Order());
    }
}
