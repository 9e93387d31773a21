using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Blocco "Info" del pannello destro: schede informative e area diagnostica del server.
/// Stilisticamente allineato al pannello giocatore: titolo di sezione in stile riquadro,
/// colonne chiave/valore con la chiave in grigio secondario.
/// Le righe sono applicate riusando i nodi esistenti.
/// </summary>
internal sealed partial class InfoPanelView : VBoxContainer
{
    /// <summary>
    /// These keys name the card nodes and index the rows dictionary, so SetRows must be given one
    /// of them; any other key throws KeyNotFoundException.
    /// </summary>
    public const string Pilot = "Pilot";
    public const string Balance = "Balance";
    public const string Ship = "Ship";
    /// <summary>Posizione assoluta: <em>dove</em> sei.</summary>
    public const string Location = "Location";
    public const string Server = "Server";

    // Sotto questa larghezza le schede vanno in colonna singola.
    private const float TwoColumnWidth = 640f;

    /// <summary>
    /// Holds the four main cards; _Notification changes its column count.
    /// </summary>
    private readonly GridContainer _cards;
    /// <summary>
    /// Card fills this map while the constructor runs, and SetRows reads it afterwards; the
    /// constructor also reads it to move the Server rows.
    /// </summary>
    private readonly Dictionary<string, GridContainer> _rows = new();
    private readonly VBoxContainer _diagnostics;
    private readonly Label _diagnosticText;

    public InfoPanelView()
    {
        Name = "InfoSection";
        AddThemeConstantOverride("separation", 12);

        _cards = new GridContainer { Name = "Cards", Columns = 2 };
        _cards.AddThemeConstantOverride("h_separation", 12);
        _cards.AddThemeConstantOverride("v_separation", 12);
        AddChild(_cards);
        _cards.AddChild(Card(Pilot, "Pilota", "info_pilot", out _));
        _cards.AddChild(Card(Balance, "Saldi", "info_currency", out _));
        _cards.AddChild(Card(Ship, "Nave", "info_ship", out _));
        _cards.AddChild(Card(Location, "Posizione", "info_position", out _));
        // The Server card is added to the view itself, not to _cards, so it sits below the
        // responsive grid; its header comes back through the out parameter so it can hold the
        // toggle.
        var server = Card(Server, "Server e diagnostica", "info_server", out var serverHeader);
        AddChild(server);

        // Area diagnostica (inizialmente nascosta) e suo pulsante espandi/riduci.
        _diagnostics = new VBoxContainer { Name = "Diagnostics", Visible = false };
        _diagnostics.AddThemeConstantOverride("separation", 6);
        // The Server rows grid is lifted out of the card body into the diagnostics box, so those
        // rows stay hidden until the toggle is pressed; Godot won't add a node that still has a
        // parent, hence RemoveChild first.
        var serverRows = _rows[Server];
        serverRows.GetParent().RemoveChild(serverRows);
        _diagnostics.AddChild(serverRows);
        // Child 0 is the body VBoxContainer that Card adds to the panel, so diagnostics are
        // appended after the header and separator.
        server.GetChild(0).AddChild(_diagnostics);
        _diagnosticText = new Label
        {
            Name = "DiagnosticText",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ThemeTypeVariation = "SecondaryLabel",
        };
        _diagnosticText.AddThemeFontSizeOverride("font_size", 12);
        _diagnostics.AddChild(_diagnosticText);

        var toggle = new Button
        {
            Name = "DiagnosticToggle",
            Text = "Mostra",
            ToggleMode = true,
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // Visibility and caption change together; the button starts unpressed, which matches the
        // hidden diagnostics.
        toggle.Toggled += shown =>
        {
            _diagnostics.Visible = shown;
            toggle.Text = shown ? "Nascondi" : "Mostra";
        };
        // Il pulsante resta sempre visibile anche a diagnostica chiusa.
        serverHeader.AddChild(toggle);
    }

    // Sposta un controllo dentro l'area diagnostica espansa.
    public void AddDiagnostic(Control control)
    {
        // Detaching first lets a control be moved here from anywhere; the null-conditional skips
        // controls that have no parent yet.
        control.GetParent()?.RemoveChild(control);
        _diagnostics.AddChild(control);
        // Index 0 is the Server rows grid, so each new control lands at index 1 and pushes earlier
        // ones and the diagnostic text down; the most recently added control appears first.
        _diagnostics.MoveChild(control, 1); // subito sotto i dati Server gia' creati.
    }

    // Coppie chiave/valore della scheda: la larghezza minima fissa del valore
    // lo allinea tra una card e l'altra dello stesso pannello.
    public void SetRows(string card, IReadOnlyList<(string Key, string Value)> rows)
    {
        // Throws for a card key that Card never registered.
        var grid = _rows[card];
        // Labels are added in key/value pairs until there is one pair per row; the grid never
        // shrinks, so 3 rows followed by 1 row leaves 6 labels.
        while (grid.GetChildCount() < rows.Count * 2)
        {
            grid.AddChild(new Label { ThemeTypeVariation = "SecondaryLabel" });
            grid.AddChild(new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(90f, 0),
            });
            // The value label just added is the last child, so it is the one that gets the bold
            // font.
            grid.GetChild<Label>(grid.GetChildCount() - 1)
                .AddThemeFontOverride("font", InterfaceTheme.BoldFont);
        }
        // This loop covers every existing pair, not just rows.Count, so pairs left over from a
        // longer earlier call are hidden; with 5 pairs and 2 rows, pairs 0–1 are updated and pairs
        // 2–4 are hidden.
        for (var i = 0; i < grid.GetChildCount() / 2; i++)
        {
            var active = i < rows.Count;
            var key = grid.GetChild<Label>(i * 2);
            var value = grid.GetChild<Label>(i * 2 + 1);
            // Hidden pairs keep their old text; only their visibility changes.
            key.Visible = value.Visible = active;
            if (active)
            {
                key.Text = rows[i].Key;
                value.Text = rows[i].Value;
            }
        }
    }

    public void SetDiagnosticText(string text)
        => _diagnosticText.Text = text;

    public override void _Notification(int what)
    {
        // Only resize events matter here; a width of 640 gives two columns, while 639.5 gives one.
        if (what != NotificationResized) return;
        _cards.Columns = Size.X >= TwoColumnWidth ? 2 : 1;
    }

    /// <summary>
    /// Registers the rows grid under key, replacing any earlier grid with the same key, and returns
    /// the header through out so callers can add controls next to the title.
    /// </summary>
    private PanelContainer Card(string key, string title, string icon, out HBoxContainer header)
    {
        var panel = new PanelContainer { Name = key + "Card", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 6);
        panel.AddChild(body);
        // Icona facoltativa a sinistra del titolo (una per pannello, da UI/Interface).
        header = new HBoxContainer { Name = "Header" };
        header.AddThemeConstantOverride("separation", 8);
        body.AddChild(header);
        // If the icon is missing, Load returns null and the header holds only the title.
        if (InterfaceTextureCatalog.Load(icon + ".png") is { } iconTexture)
            header.AddChild(new TextureRect
            {
                Name = "Icon",
                Texture = iconTexture,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(24f, 24f),
            });
        var titleLabel = new Label
        {
            Name = "Title",
            Text = title.ToUpperInvariant(),
            ThemeTypeVariation = "SectionTitle",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 16);
        header.AddChild(titleLabel);
        body.AddChild(new HSeparator());
        var rows = new GridContainer { Name = "Rows", Columns = 2 };
        rows.AddThemeConstantOverride("h_separation", 16);
        rows.AddThemeConstantOverride("v_separation", 4);
        body.AddChild(rows);
        _rows[key] = rows;
        return panel;
    }
}

/// <summary>
/// Risoluzione centralizzata delle texture di interfaccia (Assets/UI/Interface), con margini
/// 9-slice letti dal sidecar per-file. Gestisce cache per nome e restituisce texture riusabili.
/// </summary>
internal static class InterfaceTextureCatalog
{
    private const string Folder = "UI/Interface/";
    // Le miniature degli item di catalogo.
    private const string ItemFolder = "UI/Items/";
    /// <summary>
    /// Maps folder plus file name to a texture; the value is null for a file that was not found.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new();
    /// <summary>
    /// Holds 9-slice templates by name; null is stored as well, so a missing style is looked up
    /// only once.
    /// </summary>
    private static readonly Dictionary<string, StyleBoxTexture> NineSlices = new();

    /// <summary>Test-only: se valorizzato, usato al posto di SharedAssets (vedi probe).</summary>
    internal static string? SharedRootOverrideForLocalProbes { get; set; }

    public static Texture2D? Load(string fileName) => LoadFrom(Folder, fileName);

    /// <summary>
    /// Versione ad alta risoluzione (asset <c>@2x</c>) di una texture caricata da questo ramo.
    /// </summary>
    public static Texture2D? Larger(Texture2D? texture)
    {
        if (texture is null) return null;
        // Linear scan for the cache entry holding this exact instance; a texture that didn't come
        // through LoadFrom, a non-.png key or one already ending in @2x returns the input
        // unchanged.
        foreach (var (path, cached) in Textures)
            if (ReferenceEquals(cached, texture) && path.EndsWith(".png") && !path.EndsWith("@2x.png"))
            {
                var slash = path.LastIndexOf('/') + 1;
                var file = path[slash..];
                var folder = path[..slash];
                return LoadFrom(folder, file[..^".png".Length] + "@2x.png") ?? texture;
            }
        return texture;
    }

    /// <summary>
    /// Miniatura di un item di catalogo. Case-sensitive sul nome: su filesystem case-sensitive
    /// <c>wavecaster.png</c> e <c>WaveCaster.png</c> sarebbero asset distinti.
    /// </summary>
    public static Texture2D? LoadItemIcon(string dataId)
        => string.IsNullOrEmpty(dataId) ? null : LoadFrom(ItemFolder, dataId + ".png");

    /// <summary>Art della silhouette della nave.</summary>
    /// <param name="plate">True per la variante base della pannellatura.</param>
    public static Texture2D? LoadShipHero(string? ship, bool plate = false)
        => string.IsNullOrEmpty(ship) ? null
            : LoadFrom("UI/Ships/", ship + (plate ? "_hero_base.png" : "_hero.png"));

    /// <summary>Emblema della fazione.</summary>
    public static Texture2D? LoadFactionEmblem(TorvaRia.Shared.Packets.FactionId faction) => faction switch
    {
        TorvaRia.Shared.Packets.FactionId.One => LoadFrom("UI/Factions/", "ares_syndicate.png"),
        TorvaRia.Shared.Packets.FactionId.Two => LoadFrom("UI/Factions/", "aegis_directorate.png"),
        TorvaRia.Shared.Packets.FactionId.Three => LoadFrom("UI/Factions/", "helios_collective.png"),
        _ => null,
    };

    /// <summary>Icone delle categorie del negozio.</summary>
    public static Texture2D? LoadShopTabIcon(string name)
        => string.IsNullOrEmpty(name) ? null : LoadFrom("UI/ShopTabs/", name + ".png");

    /// <summary>
    /// A null or empty name returns null at once and leaves the cache untouched.
    /// </summary>
    public static Texture2D? LoadFormationSprite(string name)
        => string.IsNullOrEmpty(name) ? null : LoadFrom("UI/Formation/", name + ".png");

    private static Texture2D? LoadFrom(string folder, string fileName)
    {
        var cacheKey = folder + fileName;
        // Texture instances are shared through this cache, so callers receive the same object on
        // every call.
        if (Textures.TryGetValue(cacheKey, out var cached)) return cached;
        var texture = LoadUncached(folder, fileName);
        // Cache anche i fallimenti per non rileggere l'asset ad ogni ridisegno.
        Textures[cacheKey] = texture;
        return texture;
    }

    /// <summary>
    /// Riferimento al pannello nel formato Godot (crea una copia per ogni istanza,
    /// cosi' da poterne modificare i colori senza toccare gli altri pannelli).
    /// </summary>
    public static StyleBoxTexture? NineSlice(string name)
    {
        // The template is built only on the first request for a name.
        if (!NineSlices.TryGetValue(name, out var template))
        {
            template = LoadNineSlice(name);
            NineSlices[name] = template;
        }
        // Each caller gets its own Duplicate, so editing one panel's colors leaves the template
        // and other panels unchanged; a missing template stays null.
        return template?.Duplicate() as StyleBoxTexture;
    }

    /// <summary>
    /// Resolves a path against the folder above the project directory, returning null when no file
    /// exists there.
    /// </summary>
    public static string? RepositoryFile(string relativeToRepository)
    {
        var project = Godot.ProjectSettings.GlobalizePath("res://");
        if (string.IsNullOrEmpty(project)) return null;
        // ".." steps out of the project folder, and GetFullPath collapses it into an absolute
        // path.
        var candidate = Path.GetFullPath(Path.Combine(project, "..", relativeToRepository));
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>
    /// Shortcut to the interface folder, used by ReadText for sidecars.
    /// </summary>
    private static string? SharedFile(string fileName) => SharedFile(Folder, fileName);

    private static string? SharedFile(string folder, string fileName)
    {
        // Override di test, altrimenti SharedAssets.Root.
        var root = SharedRootOverrideForLocalProbes;
        // An empty override counts as unset, just like null.
        if (string.IsNullOrEmpty(root)) root = SharedAssets.Root;
        if (root is null) return null;
        var path = Path.GetFullPath(Path.Combine(root, folder, fileName));
        return File.Exists(path) ? path : null;
    }

    private static Texture2D? LoadUncached(string folder, string fileName)
    {
        // Registra i caricamenti che superano la soglia di 10 ms.
        var started = Networking.LoadTimings.Start();
        var texture = LoadUncachedFile(folder, fileName);
        // Every lookup is timed, including misses; only the "ui" category and the 10 ms threshold
        // are passed here.
        Networking.LoadTimings.RecordSince("ui", folder + fileName, started, 10d);
        return texture;
    }

    private static Texture2D? LoadUncachedFile(string folder, string fileName)
    {
        // Imported resources take precedence over external files; CacheMode.Reuse shares the
        // instance with Godot's resource cache.
        var path = "res://Assets/" + folder + fileName;
        if (ResourceLoader.Exists(path))
            return ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        var external = SharedFile(folder, fileName);
        // With neither an imported resource nor a shared file, the result is null, and LoadFrom
        // caches that null.
        if (external is null) return null;
        // Caricamento runtime dal file esterno, con mipmap generate se mancanti.
        var image = Godot.Image.LoadFromFile(external);
        if (image is null || image.IsEmpty()) return null;
        // Missing mipmaps are generated so the texture can be sampled at smaller sizes.
        if (!image.HasMipmaps()) image.GenerateMipmaps();

        return ImageTexture.CreateFromImage(image);
    }

    private static StyleBoxTexture? LoadNineSlice(string name)
    {
        // This goes through Load, so the template's texture is the cached instance shared with
        // other callers.
        var texture = Load(name + ".png");
        if (texture is null) return null;
        var style = new StyleBoxTexture { Texture = texture };
        var json = ReadText(name + ".json");
        // Without a sidecar, texture margins stay at their defaults and stretch modes stay
        // Stretch.
        if (json is null) return style;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            style.TextureMarginLeft = Number(root, "texture_margin_left");
            style.TextureMarginTop = Number(root, "texture_margin_top");
            style.TextureMarginRight = Number(root, "texture_margin_right");
            style.TextureMarginBottom = Number(root, "texture_margin_bottom");
            // Content margins fall back to -1, the StyleBox default for an unset margin, while
            // texture margins fall back to 0.
            style.ContentMarginLeft = Number(root, "content_margin_left", -1);
            style.ContentMarginTop = Number(root, "content_margin_top", -1);
            style.ContentMarginRight = Number(root, "content_margin_right", -1);
            style.ContentMarginBottom = Number(root, "content_margin_bottom", -1);
            style.AxisStretchHorizontal = Stretch(root, "axis_stretch_horizontal");
            style.AxisStretchVertical = Stretch(root, "axis_stretch_vertical");
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Parse throws before any property is set, so malformed JSON still yields a usable
            // style with default margins.
            GD.PushWarning($"[UI] Margini 9-slice illeggibili in {name}.json: {ex.Message}");
        }
        return style;
    }

    private static string? ReadText(string fileName)
    {
        // Sidecars are looked up only in the interface folder, first as project files and then in
        // the shared folder.
        var path = "res://Assets/UI/Interface/" + fileName;
        if (Godot.FileAccess.FileExists(path)) return Godot.FileAccess.GetFileAsString(path);
        var external = SharedFile(fileName);
        return external is null ? null : File.ReadAllText(external);
    }

    /// <summary>
    /// Returns the fallback when the key is missing, the value is not a JSON number, or it doesn't
    /// convert to a finite float; a numeric string like "12" therefore yields the fallback.
    /// </summary>
    private static float Number(System.Text.Json.JsonElement root, string key, float fallback = 0f)
        => root.TryGetProperty(key, out var value)
           && value.ValueKind == System.Text.Json.JsonValueKind.Number
           && value.TryGetSingle(out var number)
           && float.IsFinite(number)
            ? number
            : fallback;

    /// <summary>
    /// Only the exact, case-sensitive strings "tile" and "tile_fit" select tiling; any other
    /// string, a non-string or a missing key gives Stretch.
    /// </summary>
    private static StyleBoxTexture.AxisStretchMode Stretch(System.Text.Json.JsonElement root, string key)
        => root.TryGetProperty(key, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() switch
            {
                "tile" => StyleBoxTexture.AxisStretchMode.Tile,
                "tile_fit" => StyleBoxTexture.AxisStretchMode.TileFit,
                _ => StyleBoxTexture.AxisStretchMode.Stretch,
            }
            : StyleBoxTexture.AxisStretchMode.Stretch;
}
