using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvaLia.Tests;

/// <summary>Points HOME and the application-data folder at a new temporary folder for the whole run.</summary>
internal static class TestHome
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("alvalia-tests-").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("alvalia-").FullName;
}
