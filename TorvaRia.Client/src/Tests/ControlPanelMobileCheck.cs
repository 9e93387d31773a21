using System;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Sonda in 1200×540 con la tacca camera a 48 px in alto: il pannello del menu si apre, ogni
/// sua sezione sta nell'area sicura senza titolo, con le voci e le schede da 44, e trascinare
/// un dito sulla lista la fa scorrere senza premere i pulsanti.
/// Stiva, Tech Lab, Info, Gruppo e Mappa entrano senza scorrere; nel Tech Lab le colonne dei
/// banchi scorrono, coi pulsanti da 44.
/// </summary>
public partial class ControlPanelMobileCheck : SceneTree
{
    private static readonly Vector2I Screen = new(1200, 540);
    private static readonly UI.MobileDisplay.Insets Notch = new(48, 0, 0, 14);
    private const string SettingsPath = "user://control_panel_mobile_check.cfg";
    private static readonly string[] Keys =
    {
        "info", "equipment", "techlab",
        "shop", "auction", "missions",
        "rift", "clan", "group",
        "chat", "cargo", "statistics",
        "honor", "spacemap", "settings",
        "exit",
    };
    /// <summary>
    /// Tab -1 opens the section as it comes, ScrolledToEnd (-2) also scrolls the Synthesis column,
    /// and 0 or more selects that tab.
    /// </summary>
    private readonly List<(string Key, int Tab)> _steps = [];
    private PostLoginScreen? _world;
    private ControlPanelView? _panel;
    private int _frames;
    private int _step;
    private int _touchFrames;
    private ScrollContainer? _touchScroll;
    private int _presses;
    private readonly List<string> _failures = [];
    /// <summary>
    /// Negative, so the Tab &gt;= 0 test never treats it as a tab. It is distinct from -1, which
    /// means no tab change.
    /// </summary>
    private const int ScrolledToEnd = -2;
    /// <summary>Le sezioni che possono stare per intero senza scorrere: il Tech Lab ci sta, e le
    /// sue colonne dei banchi scorrono coi pulsanti da 44.</summary>
    private static readonly HashSet<string> FitSections = ["cargo", "techlab", "info", "group", "exit", "spacemap", "rift"];
    /// <summary>Le colonne che scorrono fino in fondo, i pulsanti da 44 compresi.</summary>
    private static readonly HashSet<string> ScrollingColumns = ["UpgradeColumn", "SynthesisColumn"];

    public override void _Initialize()
    {
        // Removes a settings file left by an earlier run, so saved choices cannot change the
        // layout being measured.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        // Set before the scene is instantiated and added, so nothing in it is built with the
        // normal values.
        PostLoginScreen.MobileLayoutForProbes = true;
        PostLoginScreen.SafeInsetsForProbes = Notch;
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        _world.SettingsFilePath = SettingsPath;
        _world.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_world);
        foreach (string key in Keys)
        {
            _steps.Add((key, -1));
        }
        // Indexes come from Keys, not from _steps, so an insert lands right only if no earlier
        // insert sits ahead of it. The shop tabs go in at 4 and 5, then techlab's end step at 3,
        // which is before them and unshifted. An insert for a key after shop would land two places
        // early.
        _steps.Insert(Keys.ToList().IndexOf("shop") + 1, ("shop", 1));
        _steps.Insert(Keys.ToList().IndexOf("shop") + 2, ("shop", 2));
        // Il fondo del Tech Lab: l'ultimo Synthesize è raggiungibile scorrendo.
        _steps.Insert(Keys.ToList().IndexOf("techlab") + 1, ("techlab", ScrolledToEnd));
    }

    public override bool _Process(double delta)
    {
        if (_world is null)
        {
            // After Finish clears the world, the remaining frames before quitting do nothing.
            return false;
        }
        try
        {
            if (++_frames == 1)
            {
                // Both the window size and the content scale size are set, so the UI lays out at
                // exactly 1200×540.
                Root.Size = Screen;
                Root.ContentScaleSize = Screen;
            }
            if (_frames < 4)
            {
                return false;
            }
            _panel ??= (ControlPanelView)_world.FindChild("ControlPanel", recursive: true, owned: false);
            if (_step >= _steps.Count)
            {
                // SetupTouchList ran when the last step was counted. From here every frame goes to
                // the touch check.
                return FinishTouch();
            }
            // Each step spans frames 4 to 9. The section opens at 4, the Synthesis column scrolls
            // at 6 and the check runs at 9, so layout settles before each move and each
            // measurement.
            if (_frames == 4)
            {
                var step = _steps[_step];
                _panel!.Open(step.Key);
                if (step.Tab >= 0)
                {
                    var tabs = (TabBar)_panel.FindChild("SectionTabs", recursive: true, owned: false)!;
                    // When the tab does not exist, the current tab stays and the step is still
                    // checked under its "-scheda" label.
                    if (tabs.TabCount > step.Tab)
                    {
                        tabs.CurrentTab = step.Tab;
                    }
                }
                return false;
            }
            if (_frames == 6 && _steps[_step].Tab == ScrolledToEnd)
            {
                ((ScrollContainer)_panel!.FindChild("SynthesisColumn", recursive: true, owned: false)!).ScrollVertical = 100000;
            }
            if (_frames < 9)
            {
                return false;
            }
            var current = _steps[_step];
            string key = current.Key;
            int tab = current.Tab;
            // For example "shop-scheda1" or "techlab-fondo". FitSections and the later label tests
            // match these exact strings, so only the plain "techlab" step gets CheckFits.
            string label = tab >= 0 ? $"{key}-scheda{tab}" : tab == ScrolledToEnd ? key + "-fondo" : key;
            CheckSection(label);
            Capture("pannello-" + label + "-1200x540.png");
            // Il frame corrente era quello del controllo: il prossimo apre la sezione seguente.
            _frames = 3;
            ++_step;
            if (_step == _steps.Count)
            {
                SetupTouchList();
            }
            return false;
        }
        catch (Exception thrown)
        {
            GD.PrintErr("FAIL control panel mobile: " + thrown);
            return Finish(1);
        }
    }

    /// <summary>
    /// Dopo i controlli delle sezioni: un dito trascinato sopra una voce della lista la fa
    /// scorrere, e non la preme.
    /// </summary>
    private bool FinishTouch()
    {
        try
        {
            // Waits three frames so the new list is laid out and sized before the drag.
            if (++_touchFrames < 4)
            {
                return false;
            }
            CheckTouchDrag();
            if (_failures.Count > 0)
            {
                foreach (string failure in _failures)
                {
                    GD.PrintErr("  " + failure);
                }
                GD.PrintErr($"FAIL control panel mobile: {_failures.Count} problemi");
                return Finish(1);
            }
            GD.Print("PASS control panel mobile: a 1200x540 con tacca la finestra sta nell'area sicura, senza titolo, schede, Chiudi e voci delle sezioni da 44, nessuna sezione esce dalla finestra fuori da uno scorrimento, Stiva, Tech Lab, Info, Gruppo, Mappa ed Esci in una schermata senza scorrere coi pulsanti dentro il contenuto (nel Tech Lab le colonne dei banchi scorrono, coi pulsanti da 44 raggiungibili), colonna delle voci sotto 170 px senza testi tagliati, il dito trascinato da un pulsante scorre senza premerlo");
            return Finish(0);
        }
        catch (Exception thrown)
        {
            GD.PrintErr("FAIL control panel mobile: " + thrown);
            return Finish(1);
        }
    }

    private void CheckSection(string label)
    {
        var panel = _panel!;
        Rect2 window = panel.GetNode<Control>("Window").GetGlobalRect();
        // Width is 1200 minus the left and right insets, and height is 540 minus the top and
        // bottom ones.
        Rect2 safe = new(Notch.Left, Notch.Top, Screen.X - Notch.Left - Notch.Right, Screen.Y - Notch.Top - Notch.Bottom);
        // The 0.5 px growth here, and the 43.5 thresholds, allow for sub-pixel rounding of a 44 px
        // size.
        Expect(safe.Grow(0.5f).Encloses(window), $"{label}: finestra {window} fuori dall'area sicura {safe}");
        // Il titolo della finestra resta nascosto.
        Expect(!panel.GetNode<Control>("Window/Rows/Header/Title").IsVisibleInTree(), $"{label}: titolo visibile");
        // Chiudi e le schede stanno sulla riga del titolo, col pollice da 44.
        var close = (Control)panel.FindChild("Close", recursive: true, owned: false)!;
        Expect(close.Size.Y >= 43.5f, $"{label}: Chiudi alto {close.Size.Y}");
        var tabs = (TabBar)panel.FindChild("SectionTabs", recursive: true, owned: false)!;
        if (tabs.TabCount > 0)
        {
            Expect(tabs.Size.Y >= 43.5f, $"{label}: schede alte {tabs.Size.Y}");
        }
        // Le schede sulla barra d'intestazione, fuori dalle colonne.
        Expect(tabs.GetParent().Name == "Header", $"{label}: le schede non stanno nella riga d'intestazione");
        var column = panel.GetNode<Control>("Window/Rows/Body/ColumnScroll/Sections");
        Rect2 columnRect = panel.GetNode<Control>("Window/Rows/Body/ColumnScroll").GetGlobalRect();
        foreach (Button entry in column.GetChildren(includeInternal: false).OfType<Button>())
        {
            Expect(entry.Size.Y >= 43.5f, $"{label}: voce {entry.Name} alta {entry.Size.Y}");
            // A button that stops the mouse would swallow a drag that starts on it, so the column
            // could not scroll.
            Expect(entry.MouseFilter == Control.MouseFilterEnum.Pass, $"{label}: voce {entry.Name} ferma il trascinamento");
        }
        Expect(columnRect.Size.X <= 170, $"{label}: colonna larga {columnRect.Size.X}");
        // Le voci entrano in colonna senza tagliare il testo di lato.
        foreach (Button entry in column.GetChildren(includeInternal: false).OfType<Button>())
        {
            // A minimum width above the actual width means the text is clipped.
            Expect(entry.GetMinimumSize().X <= entry.Size.X + 0.5f, $"{label}: voce {entry.Name} tagliata");
        }
        if (label == "info")
        {
            GD.Print($"COLUMN {columnRect.Size.X}");
        }
        var content = panel.GetNode<Control>("Window/Rows/Body/Content");
        var contentRect = content.GetGlobalRect();
        if (label == "info")
        {
            GD.Print($"CONTENT {contentRect.Size.X}x{contentRect.Size.Y} a {contentRect.Position}");
        }
        // Ogni controllo visibile del contenuto resta dentro la finestra.
        foreach (Node child in content.GetChildren(includeInternal: false))
        {
            if (child is Control control && control.Visible)
            {
                CheckOverflow(control, window, label);
            }
        }
        if (label is "clan" or "group" or "chat"
            or "settings" or "exit")
        {
            foreach (Control control in Descendants(content).OfType<Control>())
            {
                if ((control is BaseButton or LineEdit) && control.IsVisibleInTree())
                {
                    Expect(control.Size.Y >= 43.5f, $"{label}: {control.Name} alto {control.Size.Y}");
                }
            }
        }
        if (FitSections.Contains(label))
        {
            CheckFits(content, contentRect, label);
        }
        // In fondo al Tech Lab l'ultimo pulsante si raggiunge scorrendo la sua colonna.
        if (label == "techlab-fondo")
        {
            var synthesis = (ScrollContainer)content.FindChild("SynthesisColumn", recursive: true, owned: false)!;
            Expect(synthesis.ScrollVertical > 0, $"{label}: la colonna della sintesi non è scorsa");
            // The last match in tree order. When there is none, ExpectInside reports it as
            // missing.
            var synthesize = synthesis.FindChildren("Synthesize", recursive: true, owned: false)
                .OfType<Control>().LastOrDefault();
            ExpectInside(synthesize, synthesis.GetGlobalRect(), label, "ultimo Synthesize");
        }
        // In Stiva l'albero della raffinazione e i pezzi del carico: i loro pulsanti stanno
        // dentro il contenuto.
        if (label == "cargo")
        {
            var tree = Descendants(_world!).FirstOrDefault(node => node is RefineryTreeView);
            var pieces = Descendants(_world!).FirstOrDefault(node => node is RefinementPiecesView);
            Expect(tree is not null && pieces is not null, $"{label}: albero o pezzi mancanti");
            foreach (string name in new[] { "SellFerrite", "SellSilicium", "SellCobalt", "RefinePyronite",
                "RefineCryonite", "RefineValkyrium", "RefineDarkmatter", "SellAll" })
            {
                ExpectInside(tree?.FindChild(name, recursive: true, owned: false) as Control, contentRect, label, name);
            }
            // I tre cassetti dei pezzi: il carico, il quantitativo coi suoi pulsanti e le
            // scelte del minerale.
            foreach (string piece in new[] { "MotoriPiece", "ScudiPiece", "ArmiPiece" })
            {
                Node? drawer = pieces?.FindChild(piece, recursive: true, owned: false);
                Expect(drawer is not null, $"{label}: manca {piece}");
                foreach (string name in new[] { "Load", "Less", "Quantity", "More", "Max" })
                {
                    ExpectInside(drawer?.FindChild(name, recursive: true, owned: false) as Control,
                        contentRect, label, $"{piece}/{name}");
                }
                var choices = drawer?.FindChild("Choices", recursive: true, owned: false);
                Expect(choices is not null && choices.GetChildCount() > 0, $"{label}: {piece} senza scelte del minerale");
                foreach (Control choice in choices?.GetChildren(includeInternal: false).OfType<Control>() ?? [])
                {
                    ExpectInside(choice, contentRect, label, $"{piece}/{choice.Name}");
                }
            }
            foreach (BaseButton button in Descendants(content).OfType<BaseButton>().Where(b => b.IsVisibleInTree()))
            {
                // Cargo buttons only need about 36 px, less than the 44 px elsewhere.
                Expect(button.Size.Y >= 35.5f, $"{label}: {button.Name} alto {button.Size.Y}");
            }
        }
    }

    /// <summary>
    /// Una sezione che sta per intero in schermata ci sta: nessuna lista scorre e i suoi
    /// pulsanti restano dentro il contenuto. Le colonne che scorrono (quelle dei banchi del
    /// Tech Lab) si controllano a parte, coi loro pulsanti raggiungibili scorrendo.
    /// </summary>
    private void CheckFits(Control content, Rect2 contentRect, string label)
    {
        foreach (ScrollContainer scroll in Descendants(content).OfType<ScrollContainer>().Where(s => s.IsVisibleInTree()))
        {
            if (ScrollingColumns.Contains(scroll.Name))
            {
                // Le colonne che scorrono stanno nel contenuto e tengono dentro i pulsanti da 44.
                CheckScrollingColumn(scroll, contentRect, label);
            }
            else
            {
                var bar = scroll.GetVScrollBar();
                // A list counts as not scrolling when its bar is hidden or its range fits in one
                // page.
                Expect(!bar.Visible || bar.MaxValue <= bar.Page + 0.5,
                    $"{label}: {scroll.Name} scorre (contenuto {bar.MaxValue}, visibile {bar.Page})");
            }
        }
        foreach (BaseButton button in Descendants(content).OfType<BaseButton>().Where(b => b.IsVisibleInTree()))
        {
            ScrollContainer? scroll = NearestScroll(button);
            // Buttons inside the scrolling columns may be scrolled out of view.
            // CheckScrollingColumn covers them instead.
            if (scroll is null || !ScrollingColumns.Contains(scroll.Name))
            {
                ExpectInside(button, contentRect, label, button.Name);
            }
        }
    }

    /// <summary>
    /// Una colonna che scorre: dentro il contenuto, coi suoi pulsanti da 44 che lasciano passare
    /// il trascinamento, non escono di lato e si vedono per intero scorrendo.
    /// </summary>
    private void CheckScrollingColumn(ScrollContainer scroll, Rect2 contentRect, string label)
    {
        Rect2 frame = scroll.GetGlobalRect();
        Expect(contentRect.Grow(0.5f).Encloses(frame), $"{label}: {scroll.Name} {frame} fuori dal contenuto {contentRect}");
        // La lista dentro la colonna, senza le barre di scorrimento.
        Control column = scroll.GetChildren(includeInternal: false).OfType<Control>().First(c => c is not ScrollBar);
        Rect2 list = column.GetGlobalRect();
        foreach (BaseButton button in Descendants(column).OfType<BaseButton>().Where(b => b.IsVisibleInTree()))
        {
            Rect2 rect = button.GetGlobalRect();
            // Shows the grandparent name to tell apart same-named buttons in different rows. It is
            // empty when there is none.
            string buttonLabel = $"{scroll.Name}/{button.GetParent().GetParent()?.Name}/{button.Name}";
            Expect(rect.Size.X >= 43.5f && rect.Size.Y >= 43.5f, $"{label}: {buttonLabel} {rect.Size}, serve almeno 44x44");
            Expect(button.MouseFilter == Control.MouseFilterEnum.Pass, $"{label}: {buttonLabel} ferma il trascinamento");
            Expect(rect.Position.X >= frame.Position.X - 0.5f && rect.End.X <= frame.End.X + 0.5f,
                $"{label}: {buttonLabel} {rect} esce di lato dalla colonna {frame}");
            // Il pulsante sta dentro la lista e non è più alto della parte visibile: scorrendo
            // lo si vede per intero.
            float at = rect.Position.Y - list.Position.Y;
            Expect(at >= -0.5f && at + rect.Size.Y <= list.Size.Y + 0.5f && rect.Size.Y <= frame.Size.Y + 0.5f,
                $"{label}: {buttonLabel} non raggiungibile scorrendo (da {at} a {at + rect.Size.Y}, lista {list.Size.Y}, visibile {frame.Size.Y})");
        }
    }

    private void ExpectInside(Control? control, Rect2 contentRect, string label, string name)
    {
        Expect(control is not null && control.IsVisibleInTree(), $"{label}: {name} mancante o nascosto");
        if (control is null)
        {
            return;
        }
        Rect2 rect = control.GetGlobalRect();
        Expect(contentRect.Grow(0.5f).Encloses(rect), $"{label}: {name} {rect} fuori dal contenuto {contentRect}");
    }

    private void CheckOverflow(Control control, Rect2 window, string label)
    {
        if (!control.IsVisibleInTree())
        {
            return;
        }
        Rect2 rect = control.GetGlobalRect();
        // Only the right and bottom edges are compared, and zero-sized controls are ignored.
        if (rect.Size.X > 0.5f && rect.Size.Y > 0.5f && (rect.End.X > window.End.X + 0.5f || rect.End.Y > window.End.Y + 0.5f))
        {
            Expect(false, $"{label}: {control.GetPath().ToString().Split("/Content/").Last()} {rect} esce dalla finestra {window}");
        }
        // Le liste scorrono: il loro contenuto resta oltre il bordo, è il punto.
        if (control is ScrollContainer)
        {
            return;
        }
        foreach (Node child in control.GetChildren(includeInternal: false))
        {
            // Top-level children are placed on their own, not inside this control, so their
            // position says nothing about overflow.
            if (child is Control childControl && !childControl.TopLevel)
            {
                CheckOverflow(childControl, window, label);
            }
        }
    }

    /// <summary>Chiude il pannello e mette sopra una lista di venti voci da 44, abbastanza
    /// lunga da scorrere.</summary>
    private void SetupTouchList()
    {
        _panel!.Close();
        // A high layer puts the test list above the panel's canvas layers.
        var layer = new CanvasLayer { Layer = 200 };
        Root.AddChild(layer);
        // Spans x 400 to 640 and y 100 to 400. Twenty 44 px entries are well over 300 px tall, so
        // the list must scroll.
        _touchScroll = new ScrollContainer { Position = new Vector2(400, 100), Size = new Vector2(240, 300),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        layer.AddChild(_touchScroll);
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _touchScroll.AddChild(list);
        for (int i = 0; i < 20; ++i)
        {
            var entry = new Button { Text = "Voce " + i, FocusMode = Control.FocusModeEnum.None };
            TouchScroll.FingerSize(entry, 0f, 44f);
            TouchScroll.Pass(entry);
            entry.Pressed += () => _presses++;
            list.AddChild(entry);
        }
        // Il mouse viene trattato anche come tocco.
        Input.EmulateTouchFromMouse = true;
    }

    /// <summary>
    /// Un dito trascinato sopra una voce la fa scorrere e non la preme; un dito fermo sì, e
    /// il pollice da 44 lo dice la misura.
    /// </summary>
    private void CheckTouchDrag()
    {
        var scroll = _touchScroll!;
        // Internal scroll bars are skipped, so child 0 is the VBox and its child 0 is the first
        // entry.
        Button entry = scroll.GetChild(0, false).GetChild<Button>(0, false);
        Expect(entry.Size.Y >= 43.5f, $"FingerSize: voce alta {entry.Size.Y}");
        // Lands on the first entry, which covers y 100 to 144 before any scroll.
        var from = new Vector2(520, 130);
        Touch(from, true);
        // Eight moves of 10 px upward, 80 px in all. Velocity is the step times 60, as at 60
        // frames per second.
        for (int i = 1; i <= 8; ++i)
        {
            Drag(from + new Vector2(0, -10 * (i - 1)), from + new Vector2(0, -10 * i));
        }
        Touch(from + new Vector2(0, -80), false);
        int pressed = _presses;
        int scrolled = scroll.ScrollVertical;
        GD.Print($"TOUCH trascinamento: scroll {scrolled}, pressioni {pressed}, touchscreen {DisplayServer.IsTouchscreenAvailable()}");
        Expect(pressed == 0, $"il trascinamento ha premuto il pulsante ({pressed})");
        Expect(scrolled > 0, $"il trascinamento non ha fatto scorrere la lista ({scrolled})");
        // Un dito fermo è un tocco: preme il pulsante una volta.
        var at = new Vector2(520, 300);
        Touch(at, true);
        Touch(at, false);
        GD.Print($"TOUCH tocco: pressioni {_presses - pressed}");
        Expect(_presses - pressed == 1, $"il tocco fermo deve premere il pulsante una volta ({_presses - pressed})");
        Input.EmulateTouchFromMouse = false;
        scroll.GetParent().QueueFree();
    }

    private static void Touch(Vector2 at, bool pressed)
    {
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = at, Pressed = pressed });
        // Dispatches the event now so its effect is visible right away. Buffered drag events could
        // otherwise be merged.
        Input.FlushBufferedEvents();
    }

    private static void Drag(Vector2 from, Vector2 to)
    {
        Input.ParseInputEvent(new InputEventScreenDrag { Index = 0, Position = to, Relative = to - from,
            ScreenRelative = to - from, Velocity = (to - from) * 60, ScreenVelocity = (to - from) * 60 });
        Input.FlushBufferedEvents();
    }

    private static ScrollContainer? NearestScroll(Node? node)
    {
        for (Node? parent = node?.GetParent(); parent is not null; parent = parent.GetParent())
        {
            if (parent is ScrollContainer scroll)
            {
                return scroll;
            }
        }
        return null;
    }

    private static IEnumerable<Node> Descendants(Node node)
    {
        foreach (Node child in node.GetChildren(false))
        {
            yield return child;
            foreach (Node descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Salva l'immagine reale del viewport nella cartella passata dopo <c>--</c>: senza, la
    /// sonda controlla soltanto.
    /// </summary>
    private void Capture(string name)
    {
        string[] arguments = OS.GetCmdlineUserArgs();
        // Exactly one user argument names the folder. With none or several, nothing is saved.
        if (arguments.Length != 1)
        {
            return;
        }
        System.IO.Directory.CreateDirectory(arguments[0]);
        using var image = Root.GetTexture().GetImage();
        string path = System.IO.Path.Combine(arguments[0], name);
        Expect(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    /// <summary>
    /// Clears the static probe values so they do not outlive this run. Returning true ends the main
    /// loop.
    /// </summary>
    private bool Finish(int code)
    {
        PostLoginScreen.MobileLayoutForProbes = null;
        PostLoginScreen.SafeInsetsForProbes = null;
        _world?.QueueFree();
        _world = null;
        Quit(code);
        return true;
    }

    private void Expect(bool condition, string message)
    {
        // The same message is recorded once. The label in each message keeps different steps
        // apart.
        if (!condition && !_failures.Contains(message))
        {
            _failures.Add(message);
        }
    }
}
