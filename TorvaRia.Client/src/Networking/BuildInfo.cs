/*
 * Reads the build description shipped as a resource, checks it against the client's protocol
 * version, and combines it with environment and command-line settings into a connection plan. Load
 * runs lazily once, on first access to Current or Problem, and caches either the parsed record or
 * the reason it was rejected. ResetForProbes and the probe overrides let tests replace both the
 * file and the public-build check. TryParse hands URL checks to TryParseWssUrl and
 * TryParseSiteUrl. Plan is pure: callers pass it IsPublic, Current and the raw settings, and its
 * result depends only on those arguments.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Dati di build letti da build_info.json, privi di segreti.
/// </summary>
internal sealed record BuildInfoData(
    string Version,
    string BuiltUtc,
    int ProtocolVersion,
    string Commit,
    Uri? WssEndpoint,
    string? WssCertSha256,
    Uri? SiteUrl = null
);

/// <summary>Piano di connessione calcolato: wss in build pubblica, legacy nel gate di sviluppo.</summary>
internal sealed record ConnectionPlan(
    Uri? Wss,
    string? CertificateSha256,
    bool Udp,
    string Error,
    bool IgnoredOutsideSettings
);

internal static class BuildInfo
{
    public const string ResourcePath = "res://build_info.json";

    /// <summary>
    /// Feature tag checked through OS.HasFeature to tell a published build from any other one; see
    /// IsPublic.
    /// </summary>
    public const string PublicFeature = "dgw_public";

    public const string WssUrlVariable = "DGW_GAME_WSS_URL";
    public const string WssPinVariable = "DGW_GAME_WSS_CERT_SHA256";
    public const string WssUrlArgument = "--dgw-wss-url=";
    public const string WssPinArgument = "--dgw-wss-cert-sha256=";

    public const string MissingServerMessage =
        "Questa versione non ha un indirizzo del server: scarica di nuovo il gioco dal sito.";

    /// <summary>
    /// Three dot-separated numeric parts of 1–4, 1–4 and 1–6 digits: 1.2.345 matches, while 1.2 or
    /// 1.2.3-beta do not.
    /// </summary>
    private static readonly Regex VersionPattern =
        new(@"^\d{1,4}\.\d{1,4}\.\d{1,6}$");

    /// <summary>
    /// Exactly 64 hex digits in either case, which is the text form of a 32-byte SHA-256 digest.
    /// </summary>
    private static readonly Regex PinPattern =
        new(@"^[0-9A-Fa-f]{64}$");

    /// <summary>
    /// _loaded is set to true before parsing starts, so a missing or rejected file is read only
    /// once, until ResetForProbes clears these three fields.
    /// </summary>
    private static bool _loaded;
    private static BuildInfoData? _current;
    private static string _problem = string.Empty;

    // Sonde di copertura: svincolano il test dalla feature dell'editor
    // e dal file di risorsa.
    internal static bool? PublicOverrideForProbes { get; set; }

    /// <summary>
    /// Read only when UseTextOverrideForProbes is set; a null text then behaves like a missing
    /// file.
    /// </summary>
    internal static string? TextOverrideForProbes { get; set; }

    internal static bool UseTextOverrideForProbes { get; set; }

    /// <summary>True solo nelle build pubblicate dalla pipeline del sito.</summary>
    public static bool IsPublic =>
        PublicOverrideForProbes ?? OS.HasFeature(PublicFeature);

    public static BuildInfoData? Current
    {
        get
        {
            Load();
            return _current;
        }
    }

    /// <summary>Perché build_info.json non è bastato, se c'è davvero stato un problema.</summary>
    public static string Problem
    {
        get
        {
            Load();
            return _problem;
        }
    }

    /// <summary>Versione da mostrare all'utente, letta dal file di build.</summary>
    public static string DisplayVersion
    {
        get
        {
            var info = Current;
            // A missing or rejected file shows the development label instead of a number, and a
            // valid 1.4.2 shows v1.4.2.
            return info is null ? "sviluppo" : "v" + info.Version;
        }
    }

    /// <summary>Esclusivo delle sonde: fa rileggere la risorsa senza riavviare il gioco.</summary>
    internal static void ResetForProbes()
    {
        _loaded = false;
        _current = null;
        _problem = string.Empty;
    }

    private static void Load()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        // A missing file and null probe text both leave _current null and _problem empty, which
        // the properties present as a development build, not as an error.
        var source = UseTextOverrideForProbes
            ? TextOverrideForProbes
            : Godot.FileAccess.FileExists(ResourcePath)
                ? Godot.FileAccess.GetFileAsString(ResourcePath)
                : null;
        if (source is null)
        {
            return;
        }

        // On failure the message is kept in _problem, so StartupLine can report why the file was
        // discarded.
        if (!TryParse(source, TorvaRia.Shared.ProtocolConstants.CurrentProtocolVersion, out var info, out var error))
        {
            _current = null;
            _problem = error;
            return;
        }

        _current = info;
    }

    /// <summary>
    /// Legge il JSON della build. Rifiuta tutto ciò che non corrisponde
    /// al client caricato: versione del protocollo diversa, schema non
    /// previsto, credenziali legate all'URL.
    /// </summary>
    public static bool TryParse(
        string json,
        int expectedProtocol,
        out BuildInfoData? info,
        out string error
    )
    {
        info = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Fail("non è un oggetto JSON", out error);
            }

            // Text returns empty for an absent or non-string property, so a missing version fails
            // the pattern check right here.
            var version = Text(root, "version");
            if (!VersionPattern.IsMatch(version))
            {
                return Fail($"versione «{version}» non nella forma x.y.z", out error);
            }

            // TryGetInt32 also rejects fractional or out-of-range numbers such as 3.5, and these
            // are reported as missing.
            if (
                !root.TryGetProperty("protocolVersion", out var protocolElement)
                || protocolElement.ValueKind != JsonValueKind.Number
                || !protocolElement.TryGetInt32(out var protocol)
            )
            {
                return Fail("protocolVersion mancante", out error);
            }

            // A file stamped with a protocol number that differs from the compiled client's is
            // rejected outright.
            if (protocol != expectedProtocol)
            {
                return Fail(
                    $"build incoerente: protocollo {protocol} nel file, {expectedProtocol} nel client",
                    out error
                );
            }

            Uri? endpoint = null;
            var wssUrl = Text(root, "wssUrl");
            // wssUrl is optional: an empty value leaves endpoint null, and for public builds Plan
            // turns that into MissingServerMessage.
            if (wssUrl.Length > 0)
            {
                if (!TryParseWssUrl(wssUrl, out endpoint, out error))
                {
                    return false;
                }
            }

            // The pin is checked after the URL so that it can require an already parsed loopback
            // endpoint; a pin next to a remote or absent endpoint fails the whole file.
            var pin = Text(root, "wssCertSha256");
            if (pin.Length > 0)
            {
                if (!PinPattern.IsMatch(pin))
                {
                    return Fail("wssCertSha256 non è uno SHA-256 esadecimale", out error);
                }

                if (endpoint is null || !IsLoopback(endpoint))
                {
                    return Fail("wssCertSha256 vale solo con un indirizzo loopback", out error);
                }
            }

            Uri? siteUrl = null;
            var site = Text(root, "siteUrl");
            if (site.Length > 0 && !TryParseSiteUrl(site, out siteUrl, out error))
            {
                return false;
            }

            // An empty pin is stored as null, so "no pin" is told apart by null alone; builtUtc
            // and commit are free text and may be empty.
            info = new BuildInfoData(
                Version: version,
                BuiltUtc: Text(root, "builtUtc"),
                ProtocolVersion: protocol,
                Commit: Text(root, "commit"),
                WssEndpoint: endpoint,
                WssCertSha256: pin.Length > 0 ? pin : null,
                SiteUrl: siteUrl
            );
            error = string.Empty;
            return true;
        }
        catch (JsonException exception)
        {
            // Only JsonException is caught here; malformed text becomes an ordinary failure that
            // carries the parser's message.
            return Fail("JSON non valido: " + exception.Message, out error);
        }
    }

    /// <summary>Un endpoint di gioco: wss://host[:porta], senza credenziali nell'URL.</summary>
    public static bool TryParseWssUrl(string url, out Uri? endpoint, out string error)
    {
        endpoint = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return Fail("wssUrl non è un indirizzo", out error);
        }

        if (uri.Scheme != Uri.UriSchemeWss)
        {
            return Fail("wssUrl deve iniziare con wss://", out error);
        }

        if (uri.UserInfo.Length > 0)
        {
            return Fail("wssUrl non deve contenere credenziali", out error);
        }

        // Query e frammento riportano nell'URL ciò che il protocollo non usa
        // e che finirebbe nei log: li rifiuta anche `Query` vuota ma parsata
        // come tale (`?`) e il frammento nudo (`#`).
        if (uri.Query.Length > 0 || uri.Fragment.Length > 0 || url.Contains('?') || url.Contains('#'))
        {
            return Fail("wssUrl non deve contenere query o frammento", out error);
        }

        if (uri.Host.Length == 0)
        {
            return Fail("wssUrl senza host", out error);
        }

        endpoint = uri;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Applies the same checks as TryParseWssUrl but requires https; the result fills SiteUrl.
    /// </summary>
    public static bool TryParseSiteUrl(string url, out Uri? site, out string error)
    {
        site = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return Fail("siteUrl non è un indirizzo", out error);
        }

        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return Fail("siteUrl deve iniziare con https://", out error);
        }

        if (uri.UserInfo.Length > 0)
        {
            return Fail("siteUrl non deve contenere credenziali", out error);
        }

        if (uri.Query.Length > 0 || uri.Fragment.Length > 0 || url.Contains('?') || url.Contains('#'))
        {
            return Fail("siteUrl non deve contenere query o frammento", out error);
        }

        if (uri.Host.Length == 0)
        {
            return Fail("siteUrl senza host", out error);
        }

        site = uri;
        error = string.Empty;
        return true;
    }

    public static bool IsLoopback(Uri endpoint)
    {
        return string.Equals(endpoint.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (
                System.Net.IPAddress.TryParse(endpoint.Host, out var address)
                && System.Net.IPAddress.IsLoopback(address)
            );
    }

    public static string HostOf(Uri endpoint)
    {
        return endpoint.Host + ":" + endpoint.Port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gate di connessione, puro: la build non pubblica usa UDP oppure
    /// l'URL wss da ambiente o riga di comando; la build pubblica ignora
    /// queste impostazioni, usa solo l'endpoint del file e segnala se ne
    /// sono state fornite.
    /// </summary>
    public static ConnectionPlan Plan(
        bool isPublic,
        BuildInfoData? info,
        string? urlVariable,
        string? pinVariable,
        System.Collections.Generic.IEnumerable<string> userArguments
    )
    {
        // Environment values come first and any matching argument replaces them; when an argument
        // is repeated, the last one wins.
        var url = urlVariable ?? string.Empty;
        var pin = pinVariable ?? string.Empty;
        // Set as soon as any WSS setting is present, including an argument whose value after the
        // prefix is empty.
        var ignored = url.Length > 0 || pin.Length > 0;
        foreach (var argument in userArguments)
        {
            if (argument.StartsWith(WssUrlArgument, StringComparison.Ordinal))
            {
                url = argument[WssUrlArgument.Length..];
                ignored = true;
            }
            else if (argument.StartsWith(WssPinArgument, StringComparison.Ordinal))
            {
                pin = argument[WssPinArgument.Length..];
                ignored = true;
            }
        }

        // Public builds never use url or pin: only the file's endpoint and pin count, and the
        // ignored flag tells the caller that user settings were dropped.
        if (isPublic)
        {
            var endpoint = info?.WssEndpoint;
            return endpoint is null
                ? new ConnectionPlan(null, null, false, MissingServerMessage, ignored)
                : new ConnectionPlan(endpoint, info!.WssCertSha256, false, string.Empty, ignored);
        }

        // A non-public build without a URL falls back to UDP, and this is the only plan where Udp
        // is true.
        if (string.IsNullOrWhiteSpace(url))
        {
            return new ConnectionPlan(null, null, true, string.Empty, false);
        }

        // Only absolute-URI syntax is checked here, and outside public builds the ignored flag is
        // always false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var legacy))
        {
            return new ConnectionPlan(null, null, false, "Configurazione WSS non valida.", false);
        }

        return new ConnectionPlan(
            legacy,
            string.IsNullOrWhiteSpace(pin) ? null : pin,
            false,
            string.Empty,
            false
        );
    }

    /// <summary>Riga di avvio: versione, build pubblica, commit, protocollo e server.</summary>
    public static string StartupLine()
    {
        var mode = IsPublic ? "pubblica" : "non pubblica";
        var info = Current;
        if (info is null)
        {
            // Problem is appended only when a file existed and was rejected, not when it was
            // simply absent.
            return $"[BUILD] Starforged: Eclipse, sviluppo (nessun build_info.json valido), build {mode}, "
                + $"protocollo {TorvaRia.Shared.ProtocolConstants.CurrentProtocolVersion}"
                + (Problem.Length > 0 ? $"; build_info.json scartato: {Problem}" : string.Empty);
        }

        return $"[BUILD] Starforged: Eclipse v{info.Version}, build {mode} del {info.BuiltUtc}, "
            + $"commit {info.Commit}, protocollo {info.ProtocolVersion}, server "
            + (info.WssEndpoint is null ? "nessuno" : HostOf(info.WssEndpoint));
    }

    /// <summary>
    /// Absent keys, non-string values and JSON null all yield an empty string, never null.
    /// </summary>
    private static string Text(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? string.Empty
                : string.Empty;
    }

    /// <summary>
    /// Lets each check set the error and return false in a single expression.
    /// </summary>
    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }
}
