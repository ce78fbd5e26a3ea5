// Stand-in for CmlLib.Core's launch options: only the members the launcher sets.
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder;

public sealed record MArgument(string Value);

public sealed class MLaunchOption
{
    public MSession? Session { get; set; }
    public int MaximumRamMb { get; set; }
    public int MinimumRamMb { get; set; }
    public string? GameLauncherName { get; set; }
    public string? GameLauncherVersion { get; set; }
    public string? JavaPath { get; set; }
    public IEnumerable<MArgument> ExtraJvmArguments { get; set; } = [];
}
