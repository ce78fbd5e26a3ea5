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
        // GetFolderPath gives "" for a folder that does not exist, as it would not on a real machine.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName);
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("alvalia-").FullName;
}
