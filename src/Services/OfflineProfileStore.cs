/*
 * Validates an offline player name, takes a UUID from CmlLib's offline session for that name, and
 * persists both as indented JSON under the user's roaming application-data folder. LoadAsync reads
 * the same file back and yields null when it is missing or not valid JSON.
 */
using System.IO;
using CmlLib.Core.Auth;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlvaLia.App.Services;

public sealed record OfflineProfile(string Username, string Uuid);

public sealed class OfflineProfileStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AlvaLia", "offline-profile.json");

    public async Task<OfflineProfile> SaveAsync(string username)
    {
        // Only 3 to 16 ASCII letters, digits or underscores pass; anything else throws before a
        // file is touched.
        if (!Regex.IsMatch(username, "^[A-Za-z0-9_]{3,16}$"))
            throw new ArgumentException("Ник должен содержать 3–16 символов: латинские буквы, цифры и _.");
        var session = MSession.CreateOfflineSession(username);
        var profile = new OfflineProfile(username, session.UUID ?? throw new InvalidOperationException("Не удалось создать UUID профиля."));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Each save overwrites the single stored profile.
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
        return profile;
    }

    public async Task<OfflineProfile?> LoadAsync()
    {
        if (!File.Exists(_path)) return null;
        try { return JsonSerializer.Deserialize<OfflineProfile>(await File.ReadAllTextAsync(_path)); }
        catch (JsonException) { return null; }
    }
}
