// Stand-in for Microsoft sign-in (CmlLib.Core.Auth.Microsoft and XboxAuthNet.Game), which can't be
// had here: it contacts nobody and signs in the machine's user with a new random token.
using System.Text.RegularExpressions;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft.Sessions;
using XboxAuthNet.Game.Accounts;

namespace XboxAuthNet.Game.Accounts
{
    public sealed class SessionStorage : Dictionary<string, object>;

    public class XboxGameAccount(SessionStorage sessionStorage)
    {
        public SessionStorage SessionStorage { get; } = sessionStorage;
    }

    /// <summary>Keeps signed-in accounts in memory only.</summary>
    public sealed class InMemoryXboxGameAccountManager(Func<SessionStorage, XboxGameAccount> convertor)
    {
        public List<XboxGameAccount> Accounts { get; } = [];

        public XboxGameAccount NewAccount(SessionStorage storage)
        {
            var account = convertor(storage);
            Accounts.Add(account);
            return account;
        }
    }
}

namespace CmlLib.Core.Auth.Microsoft.Sessions
{
    public sealed class JEGameAccount(SessionStorage sessionStorage) : XboxGameAccount(sessionStorage)
    {
        public MSession Session => (MSession)SessionStorage["session"];

        public static JEGameAccount FromSessionStorage(SessionStorage sessionStorage) => new(sessionStorage);
    }
}

namespace CmlLib.Core.Auth.Microsoft
{
    public sealed class JELoginHandlerBuilder
    {
        private InMemoryXboxGameAccountManager? _accountManager;

        public JELoginHandlerBuilder WithAccountManager(InMemoryXboxGameAccountManager accountManager)
        {
            _accountManager = accountManager;
            return this;
        }

        public JELoginHandler Build() => new(_accountManager ?? new InMemoryXboxGameAccountManager(JEGameAccount.FromSessionStorage));
    }

    public sealed class JELoginHandler(InMemoryXboxGameAccountManager accountManager)
    {
        public Task<MSession> AuthenticateInteractively()
        {
            // The machine's user name, cut to the game's 3 to 16 letters, digits or underscores.
            var name = Regex.Replace(Environment.UserName, "[^A-Za-z0-9_]", "_").PadRight(3, '_');
            name = name[..Math.Min(16, name.Length)];
            var offline = MSession.CreateOfflineSession(name);
            // The UUID is the offline UUID of the name, unlike a real Microsoft sign-in, which
            // returns the account's Minecraft profile UUID.
            var session = new MSession(name, Guid.NewGuid().ToString("N"), offline.UUID);
            var account = (JEGameAccount)accountManager.NewAccount(new SessionStorage { ["session"] = session });
            return Task.FromResult(account.Session);
        }
    }
}
