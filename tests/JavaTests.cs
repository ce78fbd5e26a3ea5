/*
 * These tests check how JavaService detects runtimes. A fake JAVA_HOME holds a shell script that
 * prints a version banner, and a file that cannot be run must read as Java 17. They also bound
 * JvmTuning's recommended heap.
 */
using AlvaLia.App.Services;

namespace AlvaLia.Tests;

public sealed class JavaTests
{
    // The fake runtime is a shell script.
    [Theory, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    [InlineData("1.8.0_392", 8)]
    [InlineData("17.0.9", 17)]
    public void JavaHomeIsListedAfterTheAutoEntryWithItsProbedVersion(string banner, int major)
    {
        // The empty javaw.exe is the path that ends up listed, while java.exe next to it is the
        // file that gets run.
        var home = TestHome.NewFolder();
        var bin = Directory.CreateDirectory(Path.Combine(home, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "javaw.exe"), "");
        // java.exe is preferred for the probe; it prints the banner on stderr like a real runtime.
        var java = Path.Combine(bin, "java.exe");
        File.WriteAllText(java, $"#!/bin/sh\necho 'java version \"{banner}\"' >&2\n");
        // Without execute permission, the script could not run and the probe would fall back to
        // 17.
        File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // JAVA_HOME applies to the whole process, so it is cleared in finally to keep later tests
        // from seeing it.
        Environment.SetEnvironmentVariable("JAVA_HOME", home);
        try
        {
            var javas = new JavaService().DetectInstalledJavas();

            // The first entry is always the automatic choice, and its path is empty.
            Assert.True(javas[0].IsAuto);
            Assert.Equal("", javas[0].Path);
            var found = Assert.Single(javas, x => x.Path == Path.Combine(bin, "javaw.exe"));
            Assert.Equal(major, found.MajorVersion);
            // Banner "1.8.0_392" gives major version 8, and "17.0.9" gives 17. The label shows the
            // source and that major version.
            Assert.Equal($"JAVA_HOME (Java {major})", found.Name);
        }
        finally
        {
            Environment.SetEnvironmentVariable("JAVA_HOME", null);
        }
    }

    [Fact]
    public void UnreadableRuntimeCountsAsJava17()
    {
        var fake = Path.Combine(TestHome.NewFolder(), "javaw.exe");
        File.WriteAllText(fake, "");
        // An empty file cannot be run, so the probe returns 17.
        Assert.Equal(17, JavaService.ProbeJavaVersion(fake));
    }

    [Fact]
    public void RecommendedHeapStaysBetweenTwoAndEightGigabytes()
    {
        // The recommendation must fall between 2048 and 8192 MB. The summary must include the
        // processor count.
        Assert.InRange(JvmTuning.RecommendedHeapMb, 2048, 8192);
        Assert.Contains(Environment.ProcessorCount.ToString(), JvmTuning.HardwareSummary);
    }
}
