using System.Reflection;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.Account;

// LoginScreen is engine-bound, so its static rule is reached by name; the path calls no engine code.
public class LoginScreenTests
{
    static readonly Assembly Client = Assembly.Load("TorvaRia.Client");

    // The version check's message and update button agree on who is out of date.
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
