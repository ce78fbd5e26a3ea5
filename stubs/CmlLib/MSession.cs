// Stand-in for CmlLib.Core's session type: only the members the launcher calls.
using System.Security.Cryptography;
using System.Text;

namespace CmlLib.Core.Auth;

public sealed class MSession(string? username, string? accessToken, string? uuid)
{
    public string? Username { get; } = username;
    public string? AccessToken { get; } = accessToken;
    public string? UUID { get; } = uuid;

    /// <summary>
    /// The UUID is the name-based (MD5, version 3) UUID of "OfflinePlayer:name", so one name
    /// always gives one UUID.
    /// </summary>
    public static MSession CreateOfflineSession(string username)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        return new MSession(username, "access_token", Convert.ToHexStringLower(hash));
    }
}
