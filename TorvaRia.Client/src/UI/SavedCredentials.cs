using System;
using TorvaRia.Client.Networking;
using Godot;

namespace TorvaRia.Client.UI;

// Automatic login. Persisting the current session token lets a player re-enter
// within its lifetime without typing their password again. The password field
// itself is never persisted. The file is encrypted with a key derived from the
// machine's unique id so it is only opaque at rest.

/// <summary>The login field values remembered between runs.</summary>
internal readonly record struct RememberedLogin(string Username, string Token,
    long ExpiresAtUnixSeconds, bool PasswordRemoved)
{
    /// <summary>
    /// Needs a non-empty token and an expiry strictly after now, so a missing expiry (0) is never
    /// usable.
    /// </summary>
    public bool HasUsableToken(long nowUnixSeconds) =>
        Token.Length > 0 && ExpiresAtUnixSeconds > nowUnixSeconds;
}

internal static class SavedCredentials
{
    // Probe-only: when the process runs with --script, it points at a temp file
    // so the process never reads or writes the player's real saved logins.
    // Empty for real runs, which use RealPath.
    static readonly string ProbePath = Array.IndexOf(OS.GetCmdlineArgs(), "--script") >= 0
            ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"dgw-probe-credentials-{System.Environment.ProcessId}.cfg")
            : string.Empty;

    const string Section = "login";
    const string RealPath = "user://torvaria_credentials.cfg";

    static string FilePath
    {
        get {
            // Non-public builds try a non-empty DGW_TEST_CREDENTIALS_PATH first, then the probe
            // file; public builds always use RealPath.
            if (!BuildInfo.IsPublic) { string t = System.Environment.GetEnvironmentVariable("DGW_TEST_CREDENTIALS_PATH"); if (t != null && t.Length > 0) return t; if (ProbePath.Length > 0) return ProbePath; }
            return RealPath;
        }
    }

    /// <summary>
    /// The key includes the machine id, so a file copied to another machine fails to decrypt and
    /// TryLoad returns false.
    /// </summary>
    static string Key => "dgw-login-v1:" + OS.GetUniqueId();

    /// <summary>Unix seconds now, for comparing against a saved token's expiry.</summary>
    public static long NowUnixSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Loads the remembered login, or false when nothing has been saved. Legacy
    /// files holding a password are resaved without the old password field.
    /// </summary>
    public static bool TryLoad(out RememberedLogin login)
    {
        login = default;
        if (!Godot.FileAccess.FileExists(FilePath))
        {
            return false;
        }
        ConfigFile cfg = new();
        // A file that fails to decrypt is left in place; the next SaveToken overwrites it.
        if (cfg.LoadEncryptedPass(FilePath, Key) != Error.Ok)
        {
            return false;
        }
        bool removedPassword = false;
        if (cfg.HasSectionKey(Section, "password"))
        {
            // Erase the raw value before returning.
            cfg.EraseSectionKey(Section, "password");
            // If the password cannot be stripped by resaving, the whole file is deleted rather
            // than kept with the password in it.
            removedPassword = cfg.SaveEncryptedPass(FilePath, Key) == Error.Ok;
            if (!removedPassword)
            {
                Clear();
                return false;
            }
            GD.Print("[UI] Credenziali ricordate: password tolta dal file (ora si ricorda il solo accesso).");
        }
        var username = (string)cfg.GetValue(Section, "username", "");
        login = new RememberedLogin(username,
            (string)cfg.GetValue(Section, "token", ""),
            (long)cfg.GetValue(Section, "token_expires", 0L),
            removedPassword);
        // With an empty username this returns false even though login has been filled from the
        // file.
        return username.Length > 0;
    }

    public static bool SaveToken(string username, string token, long expiresAtUnixSeconds)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(token))
            return false;
        // A fresh ConfigFile makes the save replace the whole file, dropping any other keys.
        ConfigFile cfg = new();
        cfg.SetValue(Section, "username", username);
        cfg.SetValue(Section, "token", token);
        cfg.SetValue(Section, "token_expires", expiresAtUnixSeconds);
        return cfg.SaveEncryptedPass(FilePath, Key) == Error.Ok;
    }

    /// <summary>Drops only the session token, keeping the username for the next login.</summary>
    public static void ClearToken()
    {
        // Resave the file with only the username.
        if (!TryLoad(out RememberedLogin saved))
            return;
        // The rewritten file has no token or expiry, so a later TryLoad gives an empty token and
        // HasUsableToken is false.
        ConfigFile cfg = new();
        cfg.SetValue(Section, "username", saved.Username);
        cfg.SaveEncryptedPass(FilePath, Key);
    }

    public static void Clear()
    {
        if (!Godot.FileAccess.FileExists(FilePath))
        {
            return;
        }
        // Remove via the OS path.
        string dirPath = FilePath.StartsWith("user://", System.StringComparison.Ordinal) || FilePath.StartsWith("res://", System.StringComparison.Ordinal)
            ? ProjectSettings.GlobalizePath(FilePath) : FilePath;
        DirAccess.RemoveAbsolute(dirPath);
    }
}
