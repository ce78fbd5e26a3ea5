/*
 * Keeps the launcher's saved accounts as an indented JSON list in a file under the user's
 * application data folder. No list is cached between calls: each public method reads the whole
 * file through GetAccounts, changes the list in memory and writes all of it back through Persist.
 * New saves go to the front of the list. SaveAccount and SetActiveAccount clear the active flag on
 * the other entries when one account becomes active.
 */
using System.IO;
using System.Text.Json;

namespace AlvaLia.App.Services;

public sealed record SavedAccount(string Id, string Username, string Type, string? Uuid = null, string? AccessToken = null, long ExpiresAt = 0, bool IsActive = false);

public sealed class AccountManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    public AccountManager() { _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaLia", "saved-accounts.json"); }

    public List<SavedAccount> GetAccounts()
    {
        if (!File.Exists(_filePath)) return [];
        // A missing or malformed file gives an empty list, so the next save overwrites it; a read
        // error is thrown, so the saved accounts are not overwritten.
        try { return JsonSerializer.Deserialize<List<SavedAccount>>(File.ReadAllText(_filePath)) ?? []; }
        catch (JsonException) { return []; }
    }

    public void SaveAccount(SavedAccount account)
    {
        // An entry counts as the same account if its Id matches ignoring case, or if its Username
        // matches ignoring case and its Type matches. && binds tighter than ||, so Type only
        // narrows the username test: Ids "A1" and "a1" always collide, whatever their Type.
        var accounts = GetAccounts(); accounts.RemoveAll(x => x.Id.Equals(account.Id, StringComparison.OrdinalIgnoreCase) || x.Username.Equals(account.Username, StringComparison.OrdinalIgnoreCase) && x.Type == account.Type);
        if (account.IsActive) for (var i = 0; i < accounts.Count; i++) accounts[i] = accounts[i] with { IsActive = false };
        // Inserting at index 0 puts the newest save first, which is the entry GetActiveAccount
        // falls back to.
        accounts.Insert(0, account); Persist(accounts);
    }

    public void SetActiveAccount(string id) { var accounts = GetAccounts(); for (var i = 0; i < accounts.Count; i++) accounts[i] = accounts[i] with { IsActive = accounts[i].Id.Equals(id, StringComparison.OrdinalIgnoreCase) }; Persist(accounts); }
    /// <summary>
    /// With no active entry this returns the first account, and on an empty list it returns null.
    /// </summary>
    public SavedAccount? GetActiveAccount() { var accounts = GetAccounts(); return accounts.FirstOrDefault(x => x.IsActive) ?? accounts.FirstOrDefault(); }

    public void RemoveAccount(string id)
    {
        var accounts = GetAccounts(); accounts.RemoveAll(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        // When the removed account was the active one, the first remaining account takes over as
        // active.
        if (accounts.Count > 0 && !accounts.Any(x => x.IsActive)) accounts[0] = accounts[0] with { IsActive = true };
        Persist(accounts);
    }

    /// <summary>
    /// The directory is created on every write, so the first save works on a machine where the
    /// folder does not exist yet.
    /// </summary>
    private void Persist(List<SavedAccount> accounts) { Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!); File.WriteAllText(_filePath, JsonSerializer.Serialize(accounts, JsonOptions)); }
}
