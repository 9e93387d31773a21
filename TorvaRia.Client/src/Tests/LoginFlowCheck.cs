/*
 * Drives the login screen frame by frame as a Godot SceneTree script, setting the shared
 * NetworkClient's connection, authentication and faction state through reflection rather than
 * through network traffic. Frame 1 sizes the window and loads the login scene, and frame 4 injects
 * a faction state marked Unchosen. Frame 8 checks the loading overlay and the three faction cards,
 * picks the second card and publishes a Chosen state. Frame 16 checks that the world scene has
 * taken over and resumed loading. The sequence then restarts for the next entry in Sizes, quitting
 * with 0 after the last entry and with 1 on the first failed check.
 */
using System;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Verifica automatica del percorso di accesso: dopo l'accesso si resta sulla schermata del login a caricare,
/// la fazione si sceglie fra tre schede, obbligatoria al primo accesso,
/// e il mondo riprende il caricamento. Cattura il pannello.
/// </summary>
public partial class LoginFlowCheck : SceneTree
{
    /// <summary>
    /// Landscape and portrait window sizes; the whole frame sequence runs once per entry, indexed
    /// by _size.
    /// </summary>
    private static readonly Vector2I[] Sizes = new[] { new Vector2I(960, 540), new Vector2I(390, 844) };
    /// <summary>
    /// Frames since the current size began; reset to 0 after frame 16 so the next call runs frame 1
    /// again.
    /// </summary>
    private int _frames;
    private int _size;
    private bool _chosen;
    private FactionId _requested;

    /// <summary>
    /// Resolved on every access from the NetworkService autoload node, so each reflection write
    /// targets the same client the screens read.
    /// </summary>
    private TorvaRia.Client.Networking.NetworkClient Client =>
        GetRoot().GetNode<NetworkService>("/root/NetworkService").Client;

    /// <summary>
    /// Returning false keeps the main loop running, so the run ends only through Quit.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                Root.Size = Sizes[_size];
                Root.ContentScaleSize = Root.Size;
                // Clears any faction state left over from the previous size, so each new login
                // screen starts with the faction unknown.
                SetFaction(null);
                Node login = GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate();
                Root.AddChild(login);
                CurrentScene = login;
                return false;
            }

            // Both properties are rewritten on every frame from 2 onward, so the screens see a
            // connected, authenticated client for the rest of the pass.
            Set(nameof(NetworkClient.CurrentState), ClientConnectionState.Connected);
            Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.Authenticated);
            if (_frames == 4)
            {
                // Carries a faction id but status Unchosen, so the first-login choice must still be
                // shown.
                SetFaction(new AccountFactionStatePacket(FactionId.One, default, FactionChoiceStatus.Unchosen));
                return false;
            }
            // Fazione ancora ignota: si lasciano passare alcuni frame prima delle verifiche.
            if (_frames < 8)
                return false;

            if (_frames == 8)
            {
                var login = (Control)CurrentScene;
                Check(login is LoginScreen, "senza fazione si resta sulla schermata del login");
                Check(!((Control)login.GetNode("CenterContainer")).Visible, "il pannello del login lascia il posto al caricamento");

                var overlay = login.GetNode<Control>("LoadingOverlay");
                Check(overlay.IsVisibleInTree() && overlay.FindChild("Bar", true, false) is ProgressBar,
                    "dopo l'accesso c'è il caricamento con la barra");
                var choice = overlay.GetNode<Control>("FactionChoice");
                // A missing card throws rather than failing a Check, so the error message carries
                // the card's name.
                var cards = new[] { "One", "Two", "Three" }
                    .Select(name => (choice.FindChild(name, true, false) as Button
                                     ?? throw new InvalidOperationException($"manca la scheda {name}"))).ToArray();
                var confirm = choice.FindChild("ConfirmButton", true, false) as Button
                              ?? throw new InvalidOperationException("manca la conferma della fazione");
                Check(choice.IsVisibleInTree() && cards.All(b => !b.Disabled && b.IsVisibleInTree()),
                    "al primo accesso si sceglie fra tre fazioni");
                Check(cards.All(card => card.FindChild("Emblem", true, false) is TextureRect rect && rect.Texture is not null),
                    "ogni scheda ha lo stemma della fazione");
                foreach (var card in cards)
                    Inside(card, $"scheda {card.Name}");
                Check(confirm.Disabled, "conferma accesa senza una fazione scelta");
                Inside(choice.GetNode<Control>("Panel"), "pannello della fazione");
                Inside(overlay.GetNode<Control>("Bottom"), "barra del caricamento");
                // The faction panel's bottom edge must lie above the loading bar's top, within 0.5
                // pixels; a panel ending at y=700 passes against a bar starting at 699.6 and fails
                // against one starting at 699.4.
                Check(choice.GetNode<Control>("Panel").GetGlobalRect().End.Y
                      <= overlay.GetNode<Control>("Bottom").GetGlobalRect().Position.Y + 0.5f,
                    $"la scelta della fazione copre la barra del caricamento: {choice.GetNode<Control>("Panel").GetGlobalRect()} {overlay.GetNode<Control>("Bottom").GetGlobalRect()}");

                // Selects the second card, named Two, and the confirm button is then expected to
                // be enabled with text naming that faction.
                cards[1].ButtonPressed = true;
                Check(!confirm.Disabled && confirm.Text == "SCEGLI AEGIS DIRECTORATE",
                    "la scheda scelta non accende la conferma");
                Capture($"login-faction-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                var sent = false;
                ((FactionChoiceView)choice).Chosen += faction => sent = faction == FactionId.Two;
                confirm.EmitSignal(BaseButton.SignalName.Pressed);
                Check(sent, "la conferma non manda la fazione scelta");
                _chosen = true;
                _requested = FactionId.Two;
                // Publishes faction Two with a sector and Chosen status; the login screen must
                // react by switching to PostLoginScreen before frame 16.
                SetFaction(new AccountFactionStatePacket(_requested, SectorId.S2_1, FactionChoiceStatus.Chosen));
                return false;
            }

            if (_frames < 16)
                return false;
            if (_frames == 16)
            {
                Check(_chosen && CurrentScene is PostLoginScreen, "con la fazione nota si apre subito il mondo, senza la schermata dell'hangar");
                var overlay = CurrentScene.FindChild("LoadingOverlay", true, false) as Control
                              ?? throw new InvalidOperationException("il mondo deve riprendere il caricamento");
                Check(overlay.IsVisibleInTree(), "il mondo riprende il caricamento");
                Inside(overlay.GetNode<Control>("Bottom"), "barra del caricamento nel mondo");
                Capture($"loading-{Sizes[_size].X}x{Sizes[_size].Y}.png");

                // QueueFree removes the world scene at the end of the frame, so the next size
                // starts from an empty tree.
                CurrentScene.QueueFree();
                _frames = 0;
                if (++_size >= Sizes.Length)
                {
                    GD.Print("PASS login flow: dopo l'accesso il caricamento con la barra in basso, scelta della fazione al primo accesso sopra il caricamento, poi subito il mondo che riprende il caricamento, 960x540 e 390x844");
                    Quit(0);
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            GD.PrintErr("FAIL login flow: " + ex);
            Quit(1);
            return false;
        }
    }

    /// <summary>
    /// Writes a public NetworkClient property by name; if no property has that name, the
    /// null-forgiving access throws, and that exception ends the run as a failure.
    /// </summary>
    private void Set(string property, object value) =>
        typeof(NetworkClient).GetProperty(property)!.SetValue(Client, value);

    private void SetFaction(AccountFactionStatePacket? state)
    {
        // Writes the private backing field directly, then bumps FactionStateVersion by one (3
        // becomes 4), so any reader comparing versions sees that the state changed.
        typeof(NetworkClient).GetField("_accountFactionState", global::System.Reflection.BindingFlags.Instance |
                                                               global::System.Reflection.BindingFlags.NonPublic)!
            .SetValue(Client, state);
        var version = typeof(NetworkClient).GetProperty("FactionStateVersion")!;
        version.SetValue(Client, (uint)version.GetValue(Client)! + 1u);
    }

    private void Inside(Control control, string what)
    {
        Rect2 rect = control.GetGlobalRect();
        // Requires the control's global rect to lie inside the window with a 0.5 pixel tolerance;
        // at 960x540 a rect ending at x=960.4 passes and one ending at x=960.6 fails.
        Check(rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f &&
              rect.End.X <= Root.Size.X + 0.5f && rect.End.Y <= Root.Size.Y + 0.5f,
            $"{what} {rect} fuori da {Root.Size}");
    }

    /// <summary>Cattura per il controllo visivo: scatta se l'esecuzione passa la cartella dopo --.</summary>
    private void Capture(string name)
    {
        string[] user = OS.GetCmdlineUserArgs();
        // With no user arguments, or with more than one, nothing is written and the check does not
        // fail.
        if (user.Length != 1)
            return;
        _ = System.IO.Directory.CreateDirectory(user[0]);
        using Image image = Root.GetTexture().GetImage();
        string path = System.IO.Path.Combine(user[0], name);
        // A failed PNG save counts as a test failure like any other Check.
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print($"CAPTURE {path}");
    }

    /// <summary>
    /// Every failed condition throws, and the catch in _Process prints FAIL with the message and
    /// quits with exit code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
