/*
 * Declares immutable records describing a Modrinth project and an install outcome: file name,
 * dependencies and target directory.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace AlvaLia.App.Services;

public sealed record ModrinthProject(
    string ProjectId,
    string Slug,
    string Title,
    string Description,
    long Downloads,
    string ProjectType);

public sealed record ModrinthInstallResult(
    string FileName,
    IReadOnlyList<string> Dependencies,
    string TargetDirectory);
