using System.Reflection;
using Xunit;

namespace TorvaRia.Tests.Account;

// RememberedLogin is internal to the client, so it is reached by name; the path calls no engine code.
public class SavedLoginTests
{
    static readonly Assembly Client = Assembly.Load("TorvaRia.Client");

    // A remembered token logs in only with a token and an expiry after now.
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
}
