using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Verifica che il pacchetto esportato contenga ogni risorsa che il gioco chiede: modelli,
/// fondali, rift, marchi delle fazioni, i nomi di file scritti negli script e i file delle
/// cartelle caricate per intero. Controlla anche il carattere e le icone dell'applicazione.
/// </summary>
public partial class ExportAssetsCheck : SceneTree
{
    /// <summary>L'albero Assets/ nel pacchetto esportato.</summary>
    private const string Packaged = "res://Assets/";

    /// <summary>
    /// Stays null when no --source= argument is passed; then script literals and whole folders are
    /// skipped, and every unpackaged path counts as missing.
    /// </summary>
    private string _source; // cartella in cui gli asset stanno davvero

    /// <summary>
    /// Ordinal sorting keeps the report order stable, and the set drops duplicates that several
    /// adders produce.
    /// </summary>
    private readonly SortedSet<string> _requested = new(StringComparer.Ordinal);

    public ExportAssetsCheck()
    {
        // Un autoload non può girare in una SceneTree usa e getta.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        // Run is queued instead of being called here, so it runs on a later main-loop pass and can
        // end the process with Quit.
        Callable.From(Run).CallDeferred();
    }

    /// <summary>
    /// Walked recursively only when a source folder is known; each .png, .glb or .json inside
    /// becomes a requested path.
    /// </summary>
    private static readonly string[] WholeFolders = ["UI", "FX", "Rift", "Spaceball", "Station", "Jump Gate"];

    // Radici sotto cui si cercano i nomi di file scritti negli script.
    private static readonly string[] LiteralRoots = ["", "UI/Interface/", "FX/"];

    private void Run()
    {
        try
        {
            foreach (var argument in OS.GetCmdlineUserArgs())
            {
                // If the argument is repeated, the last value wins.
                if (argument.StartsWith("--source=", StringComparison.Ordinal))
                {
                    _source = argument["--source=".Length..];
                }
            }

            // A wrong source path is fatal: the exception reaches the catch below and the run ends
            // with exit code 1.
            if (_source != null && !System.IO.Directory.Exists(_source))
            {
                throw new InvalidOperationException($"cartella sorgente inesistente: {_source}");
            }

            AddModels();
            AddBackgrounds();
            AddRifts();
            AddInterface();
            // The literal and folder adders count only paths that are new to the set. Because they
            // run after the catalog adders, their totals leave out names those adders already
            // requested.
            var fromScripts = AddLiterals();
            var fromFolders = AddWholeFolders();

            var missing = new List<string>();
            var sourceMissing = new List<string>();
            foreach (var relative in _requested)
            {
                if (ExistsPackaged(relative))
                {
                    continue;
                }

                // With a source folder, a file that exists there but not in the package is an
                // export fault. A file absent from both is only a warning and does not fail the
                // run.
                if (_source == null || System.IO.File.Exists(System.IO.Path.Combine(_source, relative)))
                {
                    missing.Add(relative);
                }
                else
                {
                    sourceMissing.Add(relative);
                }
            }

            var anyFont = ResourceLoader.Exists($"{Packaged}Fonts/ScienceGothic-Bd.ttf");
            // The .ico is tested as a plain file with FileAccess; the .png goes through
            // ResourceLoader like other resources.
            var icons = ResourceLoader.Exists($"{Packaged}AppIcon/app_icon.png") && Godot.FileAccess.FileExists($"{Packaged}AppIcon/app_icon.ico");
            foreach (var relative in sourceMissing)
            {
                GD.Print($"AVVISO manca anche nella sorgente: {relative}");
            }

            foreach (var relative in missing)
            {
                GD.PrintErr($"MANCA nel pacchetto: {relative}");
            }

            if (!anyFont)
            {
                GD.PrintErr($"MANCA nel pacchetto: {Packaged}Fonts/ScienceGothic-Bd.ttf");
            }

            if (!icons)
            {
                GD.PrintErr($"MANCANO nel pacchetto le icone {Packaged}AppIcon/app_icon.png e .ico");
            }

            var summary =
                $"{_requested.Count} risorse controllate ({fromScripts} nomi dagli script, {fromFolders} file delle cartelle intere), {missing.Count} mancanti nel pacchetto, {sourceMissing.Count} assenti anche nella sorgente, " +
                $"carattere {(anyFont ? "sì" : "no")}, icone {(icons ? "sì" : "no")}";
            // Only packaging faults fail the run; paths listed in sourceMissing never do.
            if (missing.Count > 0 || !anyFont || !icons)
            {
                GD.PrintErr($"FAIL export assets: {summary}. Nel progetto di sviluppo è atteso: gli asset condivisi stanno fuori da res://.");
                Quit(1);
                return;
            }

            GD.Print($"PASS export assets: {summary}.");
            Quit(0);
        }
        catch (Exception ex)
        {
            // Any exception, such as an unusable backgrounds.json, is reported as a failure with
            // exit code 1.
            GD.PrintErr($"FAIL export assets: {ex.Message}");
            Quit(1);
        }
    }

    private void Add(string relative)
    {
        // Empty or null names are ignored, and backslashes become slashes so paths compare equal
        // to ones built with '/'.
        if (!string.IsNullOrEmpty(relative))
        {
            _requested.Add(relative.Replace('\\', '/'));
        }
    }

    // I .json si cercano come file; il resto come risorsa.
    private static bool ExistsPackaged(string relative)
    {
        var path = $"{Packaged}{relative}";
        return relative.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? Godot.FileAccess.FileExists(path)
            : ResourceLoader.Exists(path);
    }

    private void AddModels()
    {
        foreach (var ship in Enum.GetValues<ShipType>())
        {
            Add(ModelCatalog.Ship(ship));
        }

        foreach (var species in NpcCatalog.All)
        {
            Add(ModelCatalog.Alien(species.Id));
        }

        foreach (var context in new[] { "spaceball", "lord_scavenger", "hive_sovereign" })
        {
            Add(ModelCatalog.Alien(context));
        }

        // Four ship ids times pods 1 to 6 gives 24 wing-pod paths.
        foreach (var ship in new[] { 5003, 5004, 5001, 5002 })
        {
            for (var pod = 1; pod <= 6; pod++)
            {
                Add(ModelCatalog.WingPod(ship, pod));
            }
        }

        foreach (var rift in RiftCatalog.All)
        {
            Add(ModelCatalog.Rift(rift.Id));
        }

        Add("Jump Gate/Jump Gate.glb");
        Add("Station/RedStation.glb");
        Add("Spaceball/Goal/Goal.glb");
        Add("Ships/Voyager/Voyager.glb");
        Add("Ships/WingFighter/WingFighter.glb");

        // Drop e Node ricevono nomi scritti inline negli script.
        var pattern = new Regex("ModelCatalog\\.(Drop|Node)\\(\"([^\"]+)\",\\s*\"([^\"]+)\"\\)");
        // Only calls with two literal string arguments match, for example ModelCatalog.Drop("a",
        // "b"): group 1 picks Drop or Node, and groups 2 and 3 are the arguments. Calls that pass
        // variables are not found.
        foreach (var source in ScriptTexts())
        {
            foreach (Match match in pattern.Matches(source))
            {
                Add(match.Groups[1].Value == "Drop"
                    ? ModelCatalog.Drop(match.Groups[2].Value, match.Groups[3].Value)
                    : ModelCatalog.Node(match.Groups[2].Value, match.Groups[3].Value));
            }
        }
    }

    private void AddBackgrounds()
    {
        // A missing or unreadable background set stops the whole check, because sector images
        // cannot be listed without it.
        if (!SectorBackgroundData.TryGetEmbedded(out var background, out var loadError) || background == null)
        {
            throw new InvalidOperationException("backgrounds.json non usabile: " + loadError);
        }

        foreach (var sector in SectorTopology.All)
        {
            // The thumbnail is requested for every sector, even one without a background entry.
            Add($"Maps/{SectorTopology.Label(sector)}/Thumbnail/Thumbnail.png");

            // Sectors with no background entry contribute only their thumbnail.
            if (!background.TryGet(sector, out var fondale) || fondale == null)
            {
                continue;
            }

            AddMap(fondale.Starfield.Image);
            AddBackdrop(fondale.Backdrop.Image);
            foreach (var overlay in fondale.Overlays)
            {
                AddMap(overlay.Image);
            }

            foreach (var landmark in fondale.Landmarks)
            {
                AddMap(landmark.Image);
            }

            AddMap(fondale.Minimap.Image);
        }
    }

    private void AddMap(string image)
    {
        if (!string.IsNullOrEmpty(image))
        {
            // Background image names are relative to Maps/, so the prefix is added here.
            Add($"Maps/{image}");
        }
    }

    // Un fondale può stare diviso in tessere (_r0c0 o _0_0) oppure in un solo .png: si prende il
    // primo che c'è nel pacchetto, poi nella sorgente, altrimenti la prima tessera.
    private void AddBackdrop(string image)
    {
        if (string.IsNullOrEmpty(image))
        {
            return;
        }

        // For example, image "Deep/nebula.png" gives folder "Deep" and stem "nebula". The
        // candidates are then Maps/Deep/nebula_r0c0.png, Maps/Deep/nebula_0_0.png and
        // Maps/Deep/nebula.png.
        var folder = System.IO.Path.GetDirectoryName(image)?.Replace('\\', '/') ?? string.Empty;
        var stem = System.IO.Path.GetFileNameWithoutExtension(image);
        var candidates = new[]
        {
            $"Maps/{folder}/{stem}_r0c0.png",
            $"Maps/{folder}/{stem}_0_0.png",
            $"Maps/{image}",
        };

        // The package is searched first, then the source folder. If no candidate exists anywhere,
        // the first tile is requested, so the report names it as missing.
        var chosen = candidates.FirstOrDefault(ExistsPackaged)
            ?? (_source == null ? null : candidates.FirstOrDefault(c =>
                System.IO.File.Exists(System.IO.Path.Combine(_source, c))))
            ?? candidates[0];
        Add(chosen);
    }

    private void AddRifts()
    {
        foreach (var rift in RiftCatalog.All)
        {
            var folder = $"Rift/{RiftPieceCatalog.FolderName(rift.Id)}/";
            // Each rift needs both portal.json and portal.png in the folder RiftPieceCatalog names
            // for it.
            Add(folder + "portal.json");
            Add(folder + "portal.png");
        }
    }

    private void AddInterface()
    {
        foreach (var clan in new[] { "ares_syndicate", "aegis_directorate", "helios_collective" })
        {
            Add($"UI/Factions/{clan}.png");
        }
    }

    private int AddLiterals()
    {
        // Without a source folder no literal can be confirmed, so none are added and the count is
        // 0.
        if (_source == null)
        {
            return 0;
        }

        // Matches quoted strings made of letters, digits, _, space, ., /, @ or - that end in .png
        // or .json. For example, "Icons/ship.png" in a script yields Icons/ship.png.
        var pattern = new Regex("\"([A-Za-z0-9_ ./@-]+\\.(?:png|json))\"");
        var count = 0;
        foreach (var source in ScriptTexts())
        {
            foreach (Match match in pattern.Matches(source))
            {
                var name = match.Groups[1].Value;
                // Each name is tried under every root, so "x.png" is checked as x.png,
                // UI/Interface/x.png and FX/x.png.
                foreach (var root in LiteralRoots)
                {
                    var relative = root + name;
                    // Only combinations that exist in the source are added, and the count grows
                    // only when the path was not already requested.
                    if (System.IO.File.Exists(System.IO.Path.Combine(_source, relative)) && _requested.Add(relative))
                    {
                        count++;
                    }
                }
            }
        }
        return count;
    }

    // Ogni .png, .glb e .json delle cartelle caricate per intero, presi dalla sorgente. Una
    // cartella che manca nella sorgente non è un errore.
    private int AddWholeFolders()
    {
        if (_source == null)
        {
            return 0;
        }

        var added = 0;
        foreach (var folder in WholeFolders)
        {
            var root = System.IO.Path.Combine(_source, folder);
            if (!System.IO.Directory.Exists(root))
            {
                continue;
            }

            foreach (var file in System.IO.Directory.EnumerateFiles(root, "*", System.IO.SearchOption.AllDirectories))
            {
                // The extension is lowercased so ".PNG" files are included too.
                var extension = System.IO.Path.GetExtension(file).ToLowerInvariant();
                if (extension is not ".png" and not ".glb" and not ".json")
                {
                    continue;
                }

                // The path is made relative to the source with forward slashes so it matches
                // catalog-built entries in the set.
                var relative = System.IO.Path.GetRelativePath(_source, file).Replace('\\', '/');
                if (_requested.Add(relative))
                {
                    added++;
                }
            }
        }
        return added;
    }

    // I sorgenti C# del progetto: da qui si leggono i percorsi scritti come stringhe.
    private static IEnumerable<string> ScriptTexts()
    {
        foreach (var folder in new[] { "res://Scripts", "res://Networking" })
        {
            var path = ProjectSettings.GlobalizePath(folder);
            if (!System.IO.Directory.Exists(path))
            {
                continue;
            }

            foreach (var file in System.IO.Directory.EnumerateFiles(path, "*.cs", System.IO.SearchOption.AllDirectories))
            {
                // Files are read lazily, one per iteration, and both AddModels and AddLiterals
                // re-read them by calling this method again.
                yield return System.IO.File.ReadAllText(file);
            }
        }
    }
}
