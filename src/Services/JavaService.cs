/*
 * Finds installed Java runtimes on Windows and learns each one's major version by running it. It
 * also suggests a JVM heap size from available memory. DetectInstalledJavas starts its list with
 * an automatic-choice entry. It then checks JAVA_HOME and the immediate subfolders of fixed
 * install roots for bin\javaw.exe, probing every new path with ProbeJavaVersion. JvmTuning is a
 * separate set of static values read from GC memory info and the processor count.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Text.RegularExpressions;

namespace AlvaLia.App.Services;

public sealed record JavaRuntimeInfo(string Name, string Path, int MajorVersion, bool IsAuto = false);

public sealed class JavaService
{
    public IReadOnlyList<JavaRuntimeInfo> DetectInstalledJavas()
    {
        // This entry has an empty path and version 0. LaunchAsync ignores a blank or missing Java
        // path, so choosing it leaves runtime selection to CmlLib.
        var list = new List<JavaRuntimeInfo>
        {
            new JavaRuntimeInfo("Автоматический выбор (рекомендуется)", "", 0, IsAuto: true)
        };

        // Case-insensitive, so a JAVA_HOME that lies under one of the search roots is listed only
        // once.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Environment Variable JAVA_HOME
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(javaHome))
        {
            // JAVA_HOME is expected to point at the runtime folder itself, with the executable in
            // its bin subfolder.
            var javawPath = Path.Combine(javaHome, "bin", "javaw.exe");
            if (File.Exists(javawPath) && seenPaths.Add(javawPath))
            {
                var ver = ProbeJavaVersion(javawPath);
                list.Add(new JavaRuntimeInfo($"JAVA_HOME (Java {ver})", javawPath, ver));
            }
        }

        // 2. Standard System-wide JDK/JRE installation paths
        var searchRoots = new[]
        {
            @"C:\Program Files\Java",
            @"C:\Program Files\Eclipse Adoptium",
            @"C:\Program Files\Microsoft",
            @"C:\Program Files\BellSoft",
            @"C:\Program Files\Amazon Corretto",
            @"C:\Program Files\Zulu",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Eclipse Adoptium")
        };

        foreach (var root in searchRoots)
        {
            // Missing roots are skipped. Only one level of subfolders is searched, e.g.
            // root\jdk-17\bin\javaw.exe.
            if (!Directory.Exists(root)) continue;

            try
            {
                var subDirs = Directory.GetDirectories(root);
                foreach (var sub in subDirs)
                {
                    var javawPath = Path.Combine(sub, "bin", "javaw.exe");
                    if (File.Exists(javawPath) && seenPaths.Add(javawPath))
                    {
                        var ver = ProbeJavaVersion(javawPath);
                        // The subfolder name labels the entry, e.g. "jdk-17 (Java 17)".
                        var displayName = Path.GetFileName(sub);
                        list.Add(new JavaRuntimeInfo($"{displayName} (Java {ver})", javawPath, ver));
                    }
                }
            }
            catch
            {
                // Ignore permission-denied directories
            }
        }

        return list;
    }

    public static int ProbeJavaVersion(string javawPath)
    {
        try
        {
            // Runs the sibling java.exe when it exists, otherwise the given javaw.exe.
            var javaExePath = javawPath.Replace("javaw.exe", "java.exe", StringComparison.OrdinalIgnoreCase);
            if (!File.Exists(javaExePath))
            {
                javaExePath = javawPath;
            }

            // -version prints its banner to standard error, which is the only stream redirected.
            var psi = new ProcessStartInfo
            {
                FileName = javaExePath,
                Arguments = "-version",
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var probe = Process.Start(psi);
            if (probe != null)
            {
                string output = probe.StandardError.ReadToEnd();
                // ReadToEnd already blocks until the process closes stderr; the 1.5 s wait only
                // bounds the remaining exit delay.
                probe.WaitForExit(1500);

                // Handles both schemes: version "1.8.0_392" skips the optional "1." and captures
                // 8, while version "17.0.2" captures 17.
                var match = Regex.Match(output, @"version\s+""(1\.)?(\d+)");
                if (match.Success && int.TryParse(match.Groups[2].Value, out var ver))
                {
                    return ver;
                }
            }
        }
        catch
        {
            // Ignore probing exceptions
        }

        // Reached when the process fails to start, returns null, or its output has no version
        // pattern.
        return 17; // Default fallback to Java 17 LTS for modern Minecraft
    }
}

public static class JvmTuning
{
    /// <summary>
    /// Takes available memory in MB, subtracts 2048, halves it and clamps the result to 2048–8192.
    /// At 16384 MB this gives 7168, at 4096 MB it gives 1024, raised to 2048, and at 32768 MB it
    /// gives 15360, capped at 8192.
    /// </summary>
    public static int RecommendedHeapMb => Math.Clamp(((int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024) - 2048) / 2, 2048, 8192);
    /// <summary>
    /// Display text built from the logical processor count.
    /// </summary>
    public static string HardwareSummary => $"{Environment.ProcessorCount} логических потоков";
}
