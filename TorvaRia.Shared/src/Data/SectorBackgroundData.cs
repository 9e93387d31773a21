/*
 * Reads a JSON description of sector backgrounds, validates it and turns it into one resolved
 * background per sector. TryParse collects the theme tints, checks sector labels against
 * SectorTopology, and for each topology sector merges defaults, theme and sector objects before
 * TryResolve and Backdrop build the records. The validation helpers append messages to a shared
 * problems list instead of throwing, so a single pass reports as many faults as it can. Any
 * problem rejects the whole schema. The embedded copy is parsed once, and TryGet lends the S1-5
 * background to rift slots that have no entry of their own.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Dati del fondale: uno stesso oggetto impacchettato per il client e per il
/// server, perciò i due cannocchiali guardano la stessa cartina.
/// </summary>
public sealed class SectorBackgroundData
{
    /// <summary>Versione supportata dal campo version dello schema.</summary>
    public const int SupportedVersion = 1;

    /// <summary>Limiti di posizione dei landmark, oltre i margini di un tile.</summary>
    public const float MinimumPosition = -0.25f;

    /// <summary>Limite superiore di posizione normalizzata.</summary>
    public const float MaximumPosition = 1.25f;

    /// <summary>
    /// With Lazy's default thread-safe mode, the resource is read and parsed at most once, on the
    /// first TryGetEmbedded call, and every later call gets the same data or the same message.
    /// </summary>
    private static readonly Lazy<(SectorBackgroundData?, string)> Embedded = new(LoadEmbedded);

    private readonly Dictionary<SectorId, SectorBackground> _sectors;

    private SectorBackgroundData(Dictionary<SectorId, SectorBackground> sectors,
        Dictionary<string, uint> themeTints)
    {
        // The dictionary built by TryParse is kept as is and only exposed through the read-only
        // Sectors view.
        _sectors = sectors;
        ThemeTints = themeTints;
    }

    /// <summary>Sfondi per settore.</summary>
    public IReadOnlyDictionary<SectorId, SectorBackground> Sectors => _sectors;

    /// <summary>Tinta per tema.</summary>
    public IReadOnlyDictionary<string, uint> ThemeTints { get; }

    /// <summary>
    /// Schema incorporato. false e il messaggio dicono perché non si è potuto
    /// leggere.
    /// </summary>
    public static bool TryGetEmbedded(out SectorBackgroundData data, out string error)
    {
        (SectorBackgroundData? value, string problem) = Embedded.Value;
        // data is null when loading failed, so callers must check the return value before using
        // it.
        data = value!;
        error = problem;
        return data != null;
    }

    /// <summary>
    /// Legge lo schema incorporato come risorsa TorvaRia.SharedData.backgrounds.json.
    /// </summary>
    private static (SectorBackgroundData?, string) LoadEmbedded()
    {
        Assembly assembly = typeof(SectorBackgroundData).Assembly;
        using Stream? stream = assembly.GetManifestResourceStream("TorvaRia.SharedData.backgrounds.json");
        // A missing resource becomes a message rather than an exception, like any parse failure.
        if (stream == null)
            return (null, "shared-data/backgrounds.json non incorporato.");
        using StreamReader reader = new(stream);
        // Only the first five problems are joined into the message; on success the error is the
        // empty string.
        return TryParse(reader.ReadToEnd(), out SectorBackgroundData data, out IReadOnlyList<string> problems)
            ? (data, string.Empty)
            : (null, string.Join(" ", problems.Take(5)));
    }

    /// <summary>Sfondo del settore; uno Rift ripiega su S1-5, mantenendo il proprio nome.</summary>
    public bool TryGet(SectorId sector, out SectorBackground background)
    {
        // A sector's own entry always wins over the rift fallback.
        if (_sectors.TryGetValue(sector, out background!))
            return true;
        if (SectorTopology.IsRiftSlot(sector) && _sectors.TryGetValue(RiftFallbackSector, out SectorBackground? fallback))
        {
            // The record is copied with its Sector and Label replaced, so the caller sees its own
            // slot while theme, tint and layers come from S1-5.
            background = fallback with { Sector = sector, Label = SectorTopology.Label(sector) };
            return true;
        }
        background = null!;
        return false;
    }

    /// <summary>Settore cui ripiega uno Rift: il suo fondale di riserva.</summary>
    public const SectorId RiftFallbackSector = SectorId.S1_5;

    /// <summary>Legge e verifica uno schema JSON; gli errori nominano il punto violato.</summary>
    public static bool TryParse(string json, out SectorBackgroundData data,
        out IReadOnlyList<string> errors)
    {
        data = null!;
        List<string> problems = [];
        // errors points at the same list that is filled below, so messages added after this line
        // are visible even on an early return.
        errors = problems;
        JsonObject root;
        // A valid JSON value that is not an object, such as an array, is turned into a
        // JsonException so the same catch reports it.
        try { root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("La radice non è un oggetto."); }
        catch (JsonException exception) { problems.Add("JSON non valido: " + exception.Message); return false; }
        // Number yields a float, so 1 and 1.0 both pass; a missing version gives null and two
        // messages.
        if (Number(root, "version", problems, "radice") != SupportedVersion)
            problems.Add($"version deve valere {SupportedVersion}.");

        // Object returns an empty object when a key is missing, so parsing goes on and collects
        // further errors.
        JsonObject defaults = Object(root, "defaults", problems, "radice");
        JsonObject themes = Object(root, "themes", problems, "radice");
        JsonObject sectors = Object(root, "sectors", problems, "radice");
        Dictionary<string, uint> tints = new(StringComparer.Ordinal);
        // A theme whose tint fails is left out of tints, so every sector that names it is also
        // reported below as using a nonexistent theme.
        foreach ((string name, JsonNode? node) in themes)
            if (node is not JsonObject theme)
                problems.Add($"Tema {name}: non è un oggetto.");
            else if (Color(theme, "tint", problems, $"tema {name}") is uint tint)
                tints[name] = tint;

        Dictionary<string, SectorId> byLabel = SectorTopology.All.ToDictionary(
            SectorTopology.Label, sector => sector, StringComparer.Ordinal);
        // Labels in the JSON that the topology does not know are reported but never resolved.
        foreach (string label in sectors.Select(pair => pair.Key))
            if (!byLabel.ContainsKey(label))
                problems.Add($"Settore {label}: non esiste nella topologia.");

        Dictionary<SectorId, SectorBackground> result = [];
        // The loop runs over the topology, not over the JSON, so every topology sector must be
        // declared.
        foreach ((string label, SectorId sector) in byLabel)
        {
            if (sectors[label] is not JsonObject local)
            {
                problems.Add($"Settore {label}: manca, ogni settore deve dichiarare il suo tema.");
                continue;
            }
            string? themeId = Text(local, "theme", problems, $"settore {label}");
            if (themeId == null)
                continue;
            // A tint is present only for a theme that is an object, so the second test also yields
            // themeSpec for the merge.
            if (!tints.TryGetValue(themeId, out uint tint) || themes[themeId] is not JsonObject themeSpec)
            {
                problems.Add($"Settore {label}: tema {themeId} inesistente.");
                continue;
            }

            // Later layers override earlier ones key by key, and nested objects merge recursively;
            // for example, defaults starfield {parallax 0.1, brightness 0.5} plus theme starfield
            // {brightness 0.8} gives parallax 0.1, brightness 0.8. Arrays such as overlays are
            // replaced whole.
            JsonObject merged = Merge(Merge(defaults, themeSpec), local);
            // GetValue calls on a JSON value of the wrong type throw; the exception is recorded
            // for this sector and the loop moves on to the next one.
            try { if (TryResolve(sector, label, themeId, tint, merged, problems, out SectorBackground background)) result[sector] = background; }
            catch (Exception exception) when (exception is InvalidOperationException or FormatException)
            { problems.Add($"Settore {label}: valore del tipo sbagliato ({exception.Message})."); }
        }
        // A fault in any single sector or theme fails the whole parse, and data stays null.
        if (problems.Count > 0) return false;
        data = new(result, tints);
        return true;
    }

    private static bool TryResolve(SectorId sector, string label, string themeId, uint tint,
        JsonObject merged, List<string> problems, out SectorBackground background)
    {
        background = null!;
        string at = $"settore {label}";
        // Every part is still read after an early fault so that all messages are gathered;
        // comparing against this count decides whether the record is built.
        int before = problems.Count;

        JsonObject starfield = Object(merged, "starfield", problems, at);
        // The empty-string fallbacks only let the record be constructed; the missing image has
        // already been recorded, so the sector is rejected at the count check.
        StarfieldSpec starfieldSpec = new(
            Image(starfield, label, problems, at + ".starfield") ?? string.Empty,
            Parallax(starfield, problems, at + ".starfield"),
            Positive(starfield, "tileSize", problems, at + ".starfield"),
            Unit(starfield, "brightness", problems, at + ".starfield"));

        JsonObject backdrop = Object(merged, "backdrop", problems, at);
        BackdropSpec backdropSpec = Backdrop(backdrop, label, problems, at + ".backdrop");

        List<OverlaySpec> overlays = [];
        foreach (JsonObject node in Objects(merged, "overlays", problems, at))
        {
            string overlayAt = at + ".overlays";
            // When blend is absent, Text already records a problem, so "mix" only keeps the test
            // below from adding a second message.
            string blend = Text(node, "blend", problems, overlayAt) ?? "mix";
            if (blend is not ("mix" or "add"))
                problems.Add(overlayAt + ": blend deve essere mix o add.");
            overlays.Add(new(Image(node, label, problems, overlayAt) ?? string.Empty,
                Parallax(node, problems, overlayAt), Positive(node, "tileSize", problems, overlayAt),
                Unit(node, "opacity", problems, overlayAt), blend == "add"));
        }

        List<LandmarkSpec> landmarks = [];
        foreach (JsonObject node in Objects(merged, "landmarks", problems, at))
        {
            string landmarkAt = at + ".landmarks";
            // screenWidth must be greater than 0 and at most 3.
            float screenWidth = Positive(node, "screenWidth", problems, landmarkAt);
            if (screenWidth > 3f) problems.Add(landmarkAt + ": screenWidth oltre 3 schermi.");
            landmarks.Add(new(Image(node, label, problems, landmarkAt) ?? string.Empty,
                Position(node, "x", problems, landmarkAt), Position(node, "z", problems, landmarkAt),
                Parallax(node, problems, landmarkAt), screenWidth,
                node["showOnMinimap"]?.GetValue<bool>() ?? false));
        }

        List<LensflareSpec> lensflares = [];
        foreach (JsonObject node in Objects(merged, "lensflares", problems, at))
        {
            string lensflareAt = at + ".lensflares";
            // A missing color has already been reported by Text, so white only fills the record.
            lensflares.Add(new(Position(node, "x", problems, lensflareAt), Position(node, "z", problems, lensflareAt),
                Parallax(node, problems, lensflareAt), Color(node, "color", problems, lensflareAt) ?? 0xffffffu,
                Unit(node, "intensity", problems, lensflareAt)));
        }

        // The light object is required, but each of its keys is optional and stays null when
        // absent.
        JsonObject light = Object(merged, "light", problems, at);
        LightSpec lightSpec = new(
            OptionalColor(light, "color", problems, at + ".light"),
            OptionalRange(light, "energy", 0f, 16f, problems, at + ".light"),
            OptionalRange(light, "pitch", -90f, 90f, problems, at + ".light"),
            OptionalRange(light, "yaw", -360f, 360f, problems, at + ".light"),
            OptionalColor(light, "ambientColor", problems, at + ".light"),
            OptionalRange(light, "ambientEnergy", 0f, 16f, problems, at + ".light"));

        JsonObject minimapSpec = Object(merged, "minimap", problems, at);
        // The minimap image is validated only when the key is present; otherwise it stays null
        // without a problem.
        MinimapSpec minimap = new(minimapSpec.ContainsKey("image") ? Image(minimapSpec, label, problems, at + ".minimap") : null,
            Unit(minimapSpec, "brightness", problems, at + ".minimap"),
            Unit(minimapSpec, "opacity", problems, at + ".minimap"));
        if (problems.Count != before) return false;

        background = new(sector, label, themeId, tint, starfieldSpec, backdropSpec,
            overlays, landmarks, lensflares, lightSpec, minimap);
        return true;
    }

    private static BackdropSpec Backdrop(JsonObject node, string label, List<string> problems, string at)
    {
        float parallax = Parallax(node, problems, at);
        int width = 0;
        int height = 0;
        // If imageSize is malformed, width and height stay 0, and the bounds check of the map
        // rectangle below is skipped.
        if (node["imageSize"] is not JsonArray size || size.Count != 2
            || !TryInt(size[0], out width) || !TryInt(size[1], out height) || width <= 0 || height <= 0)
            problems.Add(at + ": imageSize deve essere [larghezza, altezza] positive.");

        // By default the map rectangle is the sector size scaled by parallax and centred in the
        // image; for example, a scaled width of 1000 in a 1600-pixel image gives rectX 300.
        float rectWidth = SectorGeometry.Width * parallax;
        float rectHeight = SectorGeometry.Height * parallax;
        float rectX = (width - rectWidth) * 0.5f;
        float rectY = (height - rectHeight) * 0.5f;
        JsonNode? mapRectNode = node["mapRect"];
        if (mapRectNode != null)
        {
            // All four entries must be non-null; a non-numeric entry makes GetValue throw, which
            // the catch in TryParse reports.
            if (mapRectNode is JsonArray mapRect && mapRect.Count == 4
                && mapRect.All(value => value != null))
            {
                rectX = mapRect[0]!.GetValue<float>();
                rectY = mapRect[1]!.GetValue<float>();
                rectWidth = mapRect[2]!.GetValue<float>();
                rectHeight = mapRect[3]!.GetValue<float>();
            }
            else
            {
                problems.Add(at + ": mapRect deve essere [x, y, larghezza, altezza].");
            }
        }
        // Half a pixel of slack is allowed past the right and bottom edges; for example, with an
        // image 1600 wide, rectX 300 and rectWidth 1300.4 reach 1600.4 and pass. The negated form
        // also rejects NaN.
        if (width > 0 && height > 0 && (!(rectWidth > 0f && rectHeight > 0f && rectX >= 0f && rectY >= 0f
            && rectX + rectWidth <= width + 0.5f) || !(rectY + rectHeight <= height + 0.5f)))
            problems.Add(at + ": il rettangolo mappa esce dall'immagine.");

        // grade is optional; it is built only when both colours parse, and the failing colour has
        // already been reported.
        GradeSpec? grade = null;
        if (node["grade"] is JsonNode gradeNode)
        {
            string gradeAt = at + ".grade";
            if (gradeNode is JsonObject g)
            {
                uint? shadow = Color(g, "shadow", problems, gradeAt);
                uint? highlight = Color(g, "highlight", problems, gradeAt);
                float amount = Unit(g, "amount", problems, gradeAt);
                if (shadow is uint shadowColor && highlight is uint highlightColor)
                    grade = new(shadowColor, highlightColor, amount);
            }
            else { problems.Add(gradeAt + ": deve essere un oggetto."); }
        }

        return new(Image(node, label, problems, at) ?? string.Empty, parallax,
            width, height, rectX, rectY, rectWidth, rectHeight,
            Unit(node, "brightness", problems, at), grade);
    }

    /// <summary>Fonde oggetti: gli oggetti presenti in entrambi si fondono, il resto si sostituisce.</summary>
    private static JsonObject Merge(JsonObject baseObject, JsonObject overlay)
    {
        // Deep clones keep defaults and theme objects, which are shared across sectors, unchanged,
        // and give each copied node a single parent.
        JsonObject result = (JsonObject)baseObject.DeepClone();
        foreach ((string key, JsonNode? node) in overlay)
            if (node is JsonObject nested && result[key] is JsonObject nestedBase)
                result[key] = Merge(nestedBase, nested);
            else result[key] = node?.DeepClone();
        return result;
    }

    private static JsonObject Object(JsonObject node, string key, List<string> problems, string at)
    {
        if (node[key] is JsonObject result)
            return result;
        problems.Add($"{at}: manca l'oggetto {key}.");
        // A fresh empty object makes each later lookup on it report its own missing key.
        return new();
    }

    private static IEnumerable<JsonObject> Objects(JsonObject node, string key, List<string> problems, string at)
    {
        // This is an iterator, so its messages are added only while the caller enumerates it; the
        // loops in TryResolve do so before the count check.
        if (node[key] is not JsonArray list)
        { problems.Add($"{at}: {key} deve essere una lista."); yield break; }
        foreach (JsonNode? item in list)
            if (item is JsonObject value) yield return value;
            else problems.Add($"{at}: un elemento di {key} non è un oggetto.");
    }

    private static string? Text(JsonObject node, string key, List<string> problems, string at)
    {
        // Only JSON strings count; numbers, and strings that are empty or whitespace only, are
        // reported as missing.
        if (node[key] is JsonValue value && value.TryGetValue<string>(out string? result) && !string.IsNullOrWhiteSpace(result))
            return result;
        problems.Add($"{at}: manca il testo {key}.");
        return null;
    }

    /// <summary>Risolve le ancore e rifiuta i percorsi assoluti o che risalgono di cartella.</summary>
    private static string? Image(JsonObject node, string label, List<string> problems, string at)
    {
        string? image = Text(node, "image", problems, at);
        if (image == null) return null;
        // zone is the label up to its first hyphen; for example, label S1-5 turns "{zone}/bg.png"
        // into "S1/bg.png".
        string zone = label.Split('-')[0];
        image = image.Replace("{sector}", label, StringComparison.Ordinal)
            .Replace("{zone}", zone, StringComparison.Ordinal).Replace('\\', '/');
        // Backslashes are turned into slashes before the check, so "..\x" is caught too; a colon
        // rejects drive letters and URL schemes.
        if (image.StartsWith('/') || image.Contains(':') || image.Split('/').Any(part => part == ".."))
        { problems.Add($"{at}: percorso {image} non ammesso."); return null; }
        return image;
    }

    private static float? Number(JsonObject node, string key, List<string> problems, string at)
    {
        // Only finite JSON numbers pass; a numeric string is reported as missing.
        if (node[key] is JsonValue value && value.TryGetValue<double>(out double result) && double.IsFinite(result))
            return (float)result;
        problems.Add($"{at}: manca il numero {key}.");
        return null;
    }

    private static float Parallax(JsonObject node, List<string> problems, string at)
    {
        float value = Number(node, "parallax", problems, at) ?? 0f;
        // Both bounds are exclusive, and a missing value falls back to 0, so it fails here with a
        // second message.
        if (!(value > 0f && value < 1f)) problems.Add(at + ": parallax deve stare fra 0 e 1 esclusi.");
        return value;
    }

    private static float Positive(JsonObject node, string key, List<string> problems, string at)
    {
        float value = Number(node, key, problems, at) ?? 0f;
        if (!(value > 0f)) problems.Add($"{at}: {key} deve essere positivo.");
        return value;
    }

    private static float Unit(JsonObject node, string key, List<string> problems, string at)
    {
        float value = Number(node, key, problems, at) ?? 0f;
        if (!(value >= 0f && value <= 1f)) problems.Add($"{at}: {key} deve stare fra 0 e 1.");
        return value;
    }

    private static float Position(JsonObject node, string key, List<string> problems, string at)
    {
        float value = Number(node, key, problems, at) ?? 0f;
        // The bounds are inclusive: -0.25 and 1.25 are allowed, which lets landmarks sit a quarter
        // tile past each edge.
        if (!(value >= MinimumPosition && value <= MaximumPosition)) problems.Add($"{at}: {key} fuori da {MinimumPosition}..{MaximumPosition}.");
        return value;
    }

    private static float? OptionalRange(JsonObject node, string key, float minimum, float maximum, List<string> problems, string at)
    {
        // An absent key gives null without a problem; a present but non-numeric key gives null and
        // a message.
        if (!node.ContainsKey(key)) return null;
        float? value = Number(node, key, problems, at);
        if (value is float number && !(number >= minimum && number <= maximum))
            problems.Add($"{at}: {key} fuori da {minimum}..{maximum}.");
        return value;
    }

    private static uint? OptionalColor(JsonObject node, string key, List<string> problems, string at) =>
        !node.ContainsKey(key) ? null : Color(node, key, problems, at);

    /// <summary>Colore #RRGGBB in uint.</summary>
    private static uint? Color(JsonObject node, string key, List<string> problems, string at)
    {
        string? text = Text(node, key, problems, at);
        // Exactly seven characters with a leading '#' are parsed as hex; for example, "#FF8000"
        // gives 0xFF8000. There is no alpha channel.
        if (text is not null && text.Length == 7 && text[0] == '#' &&
            uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            return value;
        // When the text is null, Text has already reported it, so no second message is added.
        if (text is not null)
            problems.Add(at + ": " + key + " deve essere #RRGGBB.");
        return null;
    }

    private static bool TryInt(JsonNode? node, out int value)
    {
        value = 0;
        // Anything other than a JSON scalar that reads as an int gives false, with value left at
        // 0.
        return node is JsonValue scalar && scalar.TryGetValue(out value);
    }
}
