// Stand-in for CmlLib's loader installers. The loaders' own servers can't be had here, so each
// writes a version profile that names the loader and inherits the game version.
using CmlLib.Core;

namespace CmlLib.Core.ModLoaders.FabricMC
{
    public sealed class FabricInstaller
    {
        public FabricInstaller(HttpClient httpClient) { }

        public Task<string> Install(string gameVersion, MinecraftPath path) => path.WriteLoaderProfileAsync($"fabric-loader-{gameVersion}", gameVersion);
    }
}

namespace CmlLib.Core.ModLoaders.QuiltMC
{
    public sealed class QuiltInstaller
    {
        public QuiltInstaller(HttpClient httpClient) { }

        public Task<string> Install(string gameVersion, MinecraftPath path) => path.WriteLoaderProfileAsync($"quilt-loader-{gameVersion}", gameVersion);
    }
}

namespace CmlLib.Core.Installer.Forge
{
    public sealed class ForgeInstallOptions;

    public sealed class ForgeInstaller(MinecraftLauncher launcher)
    {
        public Task<string> Install(string gameVersion, ForgeInstallOptions options) => launcher.MinecraftPath.WriteLoaderProfileAsync($"{gameVersion}-forge", gameVersion);
    }
}

namespace CmlLib.Core.Installer.NeoForge
{
    public sealed class NeoForgeInstaller(MinecraftLauncher launcher)
    {
        public Task<string> Install(string gameVersion) => launcher.MinecraftPath.WriteLoaderProfileAsync($"neoforge-{gameVersion}", gameVersion);
    }
}
