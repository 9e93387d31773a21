using System.IO;
using Godot;

namespace TorvaRia.Client.UI;

// Individua la cartella degli asset condivisi: accanto al progetto, nel progetto TorvaRia.Shared,
// oppure nella directory dati dell'utente.
internal static class SharedAssets
{
    // Deve coincidere, maiuscola compresa, con il nome della cartella degli asset.
    public const string DeviceFolder = "Assets";

    static string _root;
    static bool _resolved;

    // Null se la cartella non si trova.
    public static string Root
    {
        get
        {
            // Resolved only once. A null result is kept too, so a folder created later is not
            // found until restart.
            if (!_resolved)
            {
                _root = Resolve();
                _resolved = true;
                // The resolved path is printed only on mobile.
                if (OS.HasFeature("mobile"))
                {
                    GD.Print("[UI] Asset condivisi: " + (_root ?? "assenti"));
                }
            }

            return _root;
        }
    }

    static string Resolve()
    {
        string project = ProjectSettings.GlobalizePath("res://");
        if (!string.IsNullOrEmpty(project))
        {
            string viaSibling = Path.Combine(
                project,
                "..",
                "TorvaRia.Shared",
                DeviceFolder
            );
            viaSibling = Path.GetFullPath(viaSibling);
            if (Directory.Exists(viaSibling))
            {
                return viaSibling;
            }
        }

        // Altrimenti la cartella dentro la directory dati dell'utente.
        string userData = Path.Combine(OS.GetUserDataDir(), DeviceFolder);
        return Directory.Exists(userData) ? userData : null;
    }
}
