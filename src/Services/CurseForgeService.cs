/*
 * Data records for a CurseForge project's listing fields and for an installed file's name,
 * dependencies and target directory.
 */
namespace AlvaLia.App.Services;

public sealed record CurseForgeProject(int Id, string Slug, string Title, string Description, long Downloads, string ProjectType);
public sealed record CurseForgeInstallResult(string FileName, IReadOnlyList<string> Dependencies, string TargetDirectory);
