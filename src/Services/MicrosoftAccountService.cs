/*
 * Wraps a CmlLib Java Edition login handler whose account manager keeps accounts in memory;
 * SignInAsync runs the interactive Microsoft sign-in and returns the resulting game session.
 */
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using CmlLib.Core.Auth.Microsoft.Sessions;
using XboxAuthNet.Game.Accounts;

namespace AlvaLia.App.Services;

public sealed class MicrosoftAccountService
{
    public Task<MSession> SignInAsync()
    {
        return _handler.AuthenticateInteractively();
    }

    private readonly JELoginHandler _handler;

    public MicrosoftAccountService()
    {
        _handler = new JELoginHandlerBuilder()
            .WithAccountManager(new InMemoryXboxGameAccountManager(JEGameAccount.FromSessionStorage))
            .Build();
    }
}
