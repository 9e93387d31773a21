using System.Reflection;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.Account;

// Client types are internal or engine-bound, so they are reached by name; neither path below
// calls into the engine.
public class SavedLoginTests
{
    static readonly Assembly Client = Assembly.Load("TorvaRia.Client");

    // Job 3: a remembered token logs in only with a token and an expiry after now.
    [Theory]
    [InlineData("t", 1001L, true)]
    [InlineData("t", 1000L, false)]
    [InlineData("t", 0L, false)]
    [InlineData("", 5000L, false)]
    public void RememberedTokenIsUsableOnlyBeforeItExpires(string token, long expires, bool usable)
    {
        var type = Client.GetType("TorvaRia.Client.UI.RememberedLogin", throwOnError: true)!;
        var login = Activator.CreateInstance(type, "pilot_one", token, expires, false);
        Assert.Equal(usable, (bool)type.GetMethod("HasUsableToken")!.Invoke(login, [1000L])!);
    }

    // Job 1: the version check's message and update button agree on who is out of date.
    [Theory]
    [InlineData(ConnectionRejectReason.ProtocolMismatch, 112, "Versione non aggiornata: scarica la nuova dal sito.", true)]
    [InlineData(ConnectionRejectReason.ProtocolMismatch, 110, "Il server è in aggiornamento. Riprova fra qualche minuto.", false)]
    [InlineData(ConnectionRejectReason.ProtocolMismatch, 0, "Versione non compatibile col server: scarica l'ultima dal sito oppure riprova fra qualche minuto.", false)]
    [InlineData(ConnectionRejectReason.ServerUnavailable, 111, "Il server non accetta nuovi accessi in questo momento. Riprova più tardi.", false)]
    public void VersionRejectionTellsWhoIsOutdated(ConnectionRejectReason reason, int server, string text, bool outdated)
    {
        var screen = Client.GetType("TorvaRia.Client.UI.LoginScreen", throwOnError: true)!;
        object[] args = [reason, server, 111];
        Assert.Equal(text, screen.GetMethod("RejectText", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args));
        Assert.Equal(outdated, screen.GetMethod("IsClientOutdated", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args));
    }
}
