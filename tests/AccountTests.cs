/*
 * These tests check the two local account stores in the application-data folder, which TestHome
 * places under its temporary HOME. The offline profile is one nickname with a 32-digit lowercase
 * hex UUID, kept in offline-profile.json. The account list lives in saved-accounts.json. Tests
 * that need an empty list delete that file first, and the unreadable-file tests overwrite it.
 * Because these tests share one file, they rely on TestHome's assembly setting, which runs tests
 * one at a time.
 */
using AlvaLia.App.Services;

namespace AlvaLia.Tests;

public sealed class AccountTests
{
    /// <summary>
    /// This path is resolved once for the class. The first test confirms that the store writes
    /// offline-profile.json into this folder.
    /// </summary>
    private static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaLia");

    [Fact]
    public async Task OfflineProfileIsSavedWithItsUuidAndLoadedBack()
    {
        var store = new OfflineProfileStore();
        var first = await store.SaveAsync("Steve_01");
        // The second save of the same nickname must give a profile equal to the first, Uuid
        // included, so the id stays stable for a name.
        var again = await store.SaveAsync("Steve_01");

        Assert.Equal(first, again);
        Assert.Matches("^[0-9a-f]{32}$", first.Uuid);
        Assert.Equal(first, await store.LoadAsync());
        Assert.True(File.Exists(Path.Combine(AppData, "offline-profile.json")));
    }

    /// <summary>
    /// The cases are 2 characters, a space, non-Latin letters, and 17 characters (one past the
    /// limit). Each must throw ArgumentException with the 3–16 range in its message.
    /// </summary>
    [Theory]
    [InlineData("ab")]
    [InlineData("name with space")]
    [InlineData("Ник")]
    [InlineData("a_name_of_17_char")]
    public async Task OfflineProfileRejectsBadNicknames(string name)
    {
        var error = await Assert.ThrowsAsync<ArgumentException>(() => new OfflineProfileStore().SaveAsync(name));
        Assert.Contains("3–16", error.Message);
    }

    [Fact]
    public async Task MalformedOfflineProfileLoadsAsNone()
    {
        Directory.CreateDirectory(AppData);
        // The truncated JSON must make LoadAsync return null instead of throwing.
        await File.WriteAllTextAsync(Path.Combine(AppData, "offline-profile.json"), "{ not json");
        Assert.Null(await new OfflineProfileStore().LoadAsync());
    }

    [Fact]
    public void AccountsAreAddedMadeActiveAndRemoved()
    {
        // File.Delete does nothing when the file is absent, so this starts from an empty list even
        // on the first run.
        File.Delete(Path.Combine(AppData, "saved-accounts.json"));
        var accounts = new AccountManager();
        Assert.Null(accounts.GetActiveAccount());

        accounts.SaveAccount(new SavedAccount("a", "Alex", "offline", IsActive: true));
        // After id, name and type, the positional arguments are a UUID and a token. The offline
        // account above leaves them out.
        accounts.SaveAccount(new SavedAccount("b", "Steve", "microsoft", "uuid", "token"));
        // Saving an account that is not flagged active leaves the active one as it is.
        Assert.Equal("a", accounts.GetActiveAccount()!.Id);

        // "B" finds "b", so ids are matched without regard to case. Making one account active
        // clears the flag on every other, as the Single check confirms.
        accounts.SetActiveAccount("B");
        Assert.Equal("b", accounts.GetActiveAccount()!.Id);
        Assert.Single(accounts.GetAccounts(), x => x.IsActive);

        // Removing the active account promotes the next one.
        accounts.RemoveAccount("b");
        var left = Assert.Single(accounts.GetAccounts());
        Assert.True(left.IsActive);
        Assert.Equal("a", left.Id);
    }

    [Fact]
    public void SavingAnAccountReplacesTheSameIdOrTheSameNameAndType()
    {
        File.Delete(Path.Combine(AppData, "saved-accounts.json"));
        var accounts = new AccountManager();
        accounts.SaveAccount(new SavedAccount("one", "Alex", "offline"));
        // "ONE" differs from "one" only in case, so it replaces that entry rather than being
        // added.
        accounts.SaveAccount(new SavedAccount("ONE", "Renamed", "offline"));
        // "alex" matches "Alex" in name but not in type, so it is kept as a separate entry.
        accounts.SaveAccount(new SavedAccount("two", "alex", "microsoft"));
        accounts.SaveAccount(new SavedAccount("three", "RENAMED", "offline", IsActive: true));

        // "three" replaced "ONE" (same name and type), which had replaced "one" (same id);
        // "two" stays beside it because its type differs.
        Assert.Equal(["three", "two"], accounts.GetAccounts().Select(x => x.Id));
        Assert.Equal("three", accounts.GetActiveAccount()!.Id);
    }

    [Fact]
    public void UnreadableAccountsFileGivesAnEmptyList()
    {
        Directory.CreateDirectory(AppData);
        // The content "[oops" cannot be parsed, and the manager must return an empty list instead
        // of throwing.
        File.WriteAllText(Path.Combine(AppData, "saved-accounts.json"), "[oops");
        Assert.Empty(new AccountManager().GetAccounts());
    }
}
