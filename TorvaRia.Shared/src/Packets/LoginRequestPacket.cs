using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>Client → Server: submit credentials to log in.</summary>
public struct LoginRequestPacket
{
    /// <summary>Header — PacketType.LoginRequest.</summary>
    public PacketHeader Header { get; set; }
    /// <summary>Account name.</summary>
    public string Username { get; set; }
    /// <summary>Account password.</summary>
    public string Password { get; set; }
    /// <summary>Whether the login should be remembered.</summary>
    public bool RememberMe { get; set; }

    /// <summary>
    /// Parameterless construction or default leaves Header zeroed and both strings null; only this
    /// constructor sets the LoginRequest type.
    /// </summary>
    public LoginRequestPacket(string username, string password, bool rememberMe = false)
    {
        Header     = new PacketHeader(PacketType.LoginRequest);
        Username   = username;
        Password   = password;
        RememberMe = rememberMe;
    }
}
