/*
 * Walks the login screen through every Google sign-in path by writing NetworkClient's state
 * through reflection instead of talking to a server, then reading back the labels, buttons and
 * layout the screen shows. _Process is a frame-numbered script: frame 1 builds the scene and stubs
 * the browser, odd frames push a Google stage, start reply or result, and the next listed frame
 * checks what the screen did with it. At frame 30 the counter resets and the whole run repeats at
 * the next window size. A failed Check or a missing node throws, prints FAIL and quits with 1, and
 * finishing the last size prints PASS and quits with 0.
 */
using Godot;
using System;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

// «Entra con Google» vive sia nel login, per chi ha già un account, sia dentro
// la registrazione, per chi è nuovo. Qui il link si prova da vivo: il pulsante,
// il browser, «Annulla», l'annullamento, una mail già usata, il modulo corto
// senza email e senza password, la scadenza di Google nel modulo e il ritorno
// al login, dopo un'uscita puntuale. Le finestre sono due, come per il resto
// delle prove.
public partial class GoogleLoginFlowCheck : SceneTree
{
    /// <summary>
    /// Both sizes run in this order; _size indexes it and the test ends once it passes the last
    /// entry.
    /// </summary>
    private static readonly Vector2I[] Sizes = [new Vector2I(960, 540), new Vector2I(390, 844)];

    /// <summary>
    /// Frame 5 hands this string to the screen as a Ready start, and frame 7 checks that the
    /// stubbed browser received exactly it.
    /// </summary>
    private const string Url = "https://accounts.google.com/o/oauth2/v2/auth?client_id=x&state=s";

    /// <summary>
    /// Counts frames within the current size and is reset to 0 at frame 30, so the next size starts
    /// again at frame 1.
    /// </summary>
    private int _frames;
    private int _size;
    private Control? _login;
    /// <summary>
    /// Cleared between sizes along with _submitted, so a value left by the first size cannot
    /// satisfy the second size's checks.
    /// </summary>
    private string? _opened;
    private RegistrationForm? _submitted;

    /// <summary>
    /// Looked up on every access from the NetworkService autoload, so reflection writes always
    /// reach the client the screen is reading.
    /// </summary>
    private NetworkClient Client => GetRoot().GetNode<NetworkService>("/root/NetworkService").Client;

    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            // From frame 2 on this is written again on every frame, so Connected holds even though
            // frame 1 disconnected the client.
            if (_frames >= 2)
                Set(nameof(NetworkClient.CurrentState), ClientConnectionState.Connected);
            // Authentication is forced from frame 22, after the LoggedIn result at 19 and one
            // frame before the faction arrives at 23.
            if (_frames >= 22)
                Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.Authenticated);

            if (_frames == 1)
            {
                Root.Size = Sizes[_size];
                // Keeping the content base size equal to the window keeps the global rects read in
                // the layout checks in the same units as Root.Size.
                Root.ContentScaleSize = Root.Size;

                // The stub only records the URL and reports success, so no real browser opens
                // during the test.
                LoginScreen.OpenBrowser = url =>
                {
                    _opened = url;
                    return Error.Ok;
                };
                // Disconnected, not authenticated and with no faction, every size starts from the
                // same clean client before the screen is built.
                Client.Disconnect();
                Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.NotAuthenticated);
                SetFaction(null);

                _login = GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate<Control>();
                Root.AddChild(_login);
                // CurrentScene is set so frame 30 can tell whether the screen has handed over to
                // PostLoginScreen.
                CurrentScene = _login;
            }
            else if (_frames == 3)
            {
                var button = Node<Button>("GoogleButton");
                Check(button.IsVisibleInTree() && button.Text == "ENTRA CON GOOGLE",
                    "manca «ENTRA CON GOOGLE»");
                var panel = _login!.GetNode<Control>("CenterContainer/Column/LoginPanel").GetGlobalRect();
                // The half-pixel margin allows for rounding in fractional layout positions.
                Check(panel.Position.Y >= -0.5f && panel.End.Y <= Root.Size.Y + 0.5f,
                    $"pannello del login {panel} fuori in altezza da {Root.Size}");

                // A NotConfigured reply carries an empty URL, so nothing should reach the browser
                // stub here.
                Google(GoogleLoginStage.Idle, new GoogleLoginStartResponsePacket(
                    GoogleLoginStartStatus.NotConfigured, ""), null);
            }
            else if (_frames == 5)
            {
                Check(Status == "Accesso con Google non disponibile su questo server.",
                    "manca l'avviso «non disponibile»");
                Google(GoogleLoginStage.WaitingBrowser, new GoogleLoginStartResponsePacket(
                    GoogleLoginStartStatus.Ready, Url), null);
            }
            else if (_frames == 7)
            {
                Check(_opened == Url, "l'indirizzo di Google non si apre nel browser");
                Check(Status == "Completa l'accesso nel browser, poi torna qui." &&
                    Node<Button>("GoogleButton").Text == "ANNULLA ACCESSO CON GOOGLE",
                    "attesa del browser senza avviso");
                // Captures happen only while the waiting state is on screen and, at frame 15,
                // after the short form was submitted.
                Capture($"google-waiting-{Sizes[_size].X}x{Sizes[_size].Y}.png");

                Google(GoogleLoginStage.Idle, null, new GoogleLoginResultPacket(
                    GoogleLoginOutcome.Denied, 0, "", ""));
            }
            else if (_frames == 9)
            {
                Check(Status == "Accesso con Google annullato." &&
                    Node<Button>("GoogleButton").Text == "ENTRA CON GOOGLE",
                    "annullamento senza avviso");
                // The check at frame 11 only needs the status to mention the returned address and
                // the word password.
                Google(GoogleLoginStage.Idle, null, new GoogleLoginResultPacket(
                    GoogleLoginOutcome.EmailInUse, 0, "pilota@gmail.com", ""));
            }
            else if (_frames == 11)
            {
                Check(Status.Contains("pilota@gmail.com") && Status.Contains("password"),
                    "email già usata senza avviso");
                Google(GoogleLoginStage.Idle, null, new GoogleLoginResultPacket(
                    GoogleLoginOutcome.RegistrationRequired, 0, "nuova@gmail.com", "Nuova"));
            }
            else if (_frames == 13)
            {
                var form = View;
                // The short form replaces the login column, so CenterContainer must be hidden
                // while it is shown.
                Check(form.IsGoogle && !_login!.GetNode<Control>("CenterContainer").Visible,
                    "manca il modulo corto");
                Inside(form.GetNode<Control>("Panel"), "modulo corto");
                Check(Form<LineEdit>("NicknameInput").Text == "Nuova" &&
                    Form<Label>("GoogleAccount").Text.Contains("nuova@gmail.com"),
                    "nickname suggerito o account mancanti");
                foreach (var hidden in new[] { "EmailInput", "PasswordInput", "ConfirmInput", "RememberCheck" })
                    Check(!Form<Control>(hidden).Visible, $"{hidden} visibile nel modulo Google");

                // The handler is attached before the press because the check right after
                // EmitSignal expects Submitted to have fired during that call.
                form.Submitted += f => _submitted = f;
                Form<LineEdit>("Day").Text = "3";
                Form<LineEdit>("Month").Text = "3";
                Form<LineEdit>("Year").Text = "1995";
                Form<CheckBox>("Terms").ButtonPressed = true;
                Form<Button>("CreateButton").EmitSignal(BaseButton.SignalName.Pressed);
                Check(_submitted is { Nickname: "Nuova", Email: "", Password: "", Remember: false } submitted &&
                    submitted.BirthDate == new DateOnly(1995, 3, 3),
                    "modulo corto non inviato o con email e password");
            }
            else if (_frames == 15)
            {
                Capture($"google-register-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                // A Google ha già detto sì: scaduto o revocato qualunque cosa
                // risponda il server, non si torna a chiedere la password.
                Set(nameof(NetworkClient.LastAuthenticationWasRegistration), true);
                // The rejection reason and the registration flag are written before the state
                // turns Rejected, so both are already set when the form reacts.
                Set(nameof(NetworkClient.LastRegisterRejectReason), RegisterRejectReason.GoogleExpired);
                Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.Rejected);
            }
            else if (_frames == 17)
            {
                Check(Form<Label>("Status").Text == "Accesso con Google scaduto: torna al login e riprova.",
                    "scadenza di Google senza avviso nel modulo");
                Form<LinkButton>("BackLink").EmitSignal(BaseButton.SignalName.Pressed);
                // The link is pressed first, then the client is put back to NotAuthenticated, as a
                // real return to login would leave it.
                Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.NotAuthenticated);
            }
            else if (_frames == 19)
            {
                Check(_login!.GetNode<Control>("CenterContainer").Visible,
                    "dal modulo corto non si torna al login");

                // Google also marks the client Authenticated for a LoggedIn outcome, and frame 22
                // keeps that state in place.
                Google(GoogleLoginStage.Idle, null, new GoogleLoginResultPacket(
                    GoogleLoginOutcome.LoggedIn, 9, "", "Nuova"));
            }
            else if (_frames == 23)
            {
                SetFaction(new AccountFactionStatePacket(
                    FactionId.Three, SectorId.HomeThree, FactionChoiceStatus.Chosen));
            }
            else if (_frames == 30)
            {
                // Seven frames after the faction arrives, the current scene must already be the
                // world screen.
                Check(CurrentScene is PostLoginScreen,
                    "dopo «entrato con Google» non si apre il mondo");

                CurrentScene.QueueFree();
                Client.Disconnect();
                _frames = 0;
                _opened = null;
                _submitted = null;
                // While sizes remain, the frame returns and the next call starts over at frame 1
                // with the new size.
                if (++_size < Sizes.Length)
                    return false;

                GD.Print("PASS google login flow: " +
                    "«Entra con Google», non disponibile, browser aperto con «Annulla», " +
                    "annullato, email già usata, modulo corto senza email e password " +
                    "col nickname suggerito, scadenza nel modulo, ritorno al login, " +
                    "entrato verso il mondo, 960x540 e 390x844");
                Quit(0);
            }
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL google login flow: " + exception);
            Quit(1);
        }

        // Returning false keeps the main loop running; the test ends only through Quit.
        return false;
    }

    private string Status => Node<Label>("StatusLabel").Text;

    private RegistrationView View =>
        _login!.FindChild("Registration", true, false) as RegistrationView ??
        throw new InvalidOperationException("manca il modulo corto");

    /// <summary>
    /// FindChild searches recursively with owned set to false, so nodes created in code and left
    /// without an owner are found too.
    /// </summary>
    private T Node<T>(string name) where T : Node =>
        _login!.FindChild(name, true, false) as T ?? throw new InvalidOperationException("manca " + name);

    private T Form<T>(string name) where T : Node =>
        View.FindChild(name, true, false) as T ?? throw new InvalidOperationException("manca nel modulo " + name);

    /// <summary>
    /// The version is bumped last, after stage, start, result and authentication are written, so a
    /// reaction to the new version sees them all; for example version 4 becomes 5.
    /// </summary>
    private void Google(
        GoogleLoginStage stage, GoogleLoginStartResponsePacket? start, GoogleLoginResultPacket? result)
    {
        Set(nameof(NetworkClient.GoogleStage), stage);
        Set(nameof(NetworkClient.LastGoogleStart), start);
        Set(nameof(NetworkClient.LastGoogleResult), result);
        if (result is { Outcome: GoogleLoginOutcome.LoggedIn })
            Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.Authenticated);
        Set(nameof(NetworkClient.GoogleVersion), Client.GoogleVersion + 1u);
    }

    /// <summary>
    /// The null-forgiving GetProperty makes a wrong property name throw, which the catch in
    /// _Process reports as FAIL.
    /// </summary>
    private void Set(string property, object? value) =>
        typeof(NetworkClient).GetProperty(property)!.SetValue(Client, value);

    private void SetFaction(AccountFactionStatePacket? state)
    {
        // The faction state has no property to set, so the private field is written directly and
        // FactionStateVersion is then raised by one so the change is noticed.
        typeof(NetworkClient).GetField("_accountFactionState",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(Client, state);
        var version = typeof(NetworkClient).GetProperty(nameof(NetworkClient.FactionStateVersion))!;
        version.SetValue(Client, (uint)version.GetValue(Client)! + 1);
    }

    private void Inside(Control control, string what)
    {
        var rect = control.GetGlobalRect();
        // Same half-pixel margin as the login panel check, applied on all four sides.
        Check(rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f &&
            rect.End.X <= Root.Size.X + 0.5f && rect.End.Y <= Root.Size.Y + 0.5f,
            $"{what} {rect} fuori da {Root.Size}");
    }

    private void Capture(string name)
    {
        var userArgs = OS.GetCmdlineUserArgs();
        // A single user command-line argument names the capture folder; with none or several,
        // captures are skipped without error.
        if (userArgs.Length != 1)
            return;

        System.IO.Directory.CreateDirectory(userArgs[0]);
        // The image is disposed after the PNG has been written.
        using var image = Root.GetTexture().GetImage();
        var path = System.IO.Path.Combine(userArgs[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static void Check(bool condition, string message)
    {
        // Throwing here ends the run through the catch in _Process, which exits with code 1.
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
