namespace AlvaLia.App;

/// <summary>
/// Единое представление мода из разных площадок.
/// </summary>
public sealed record UnifiedModItem(
    string Id,
    string Slug,
    string Title,
    string Description,
    long Downloads,
    string ProjectType,
    string Platform,
    string PlatformColor,
    object RawProject);
