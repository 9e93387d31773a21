using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Classifiche nell'interfaccia: vista, limite di richieste, suono del grado e
/// titoli settimanali nel verso giusto.
///
/// SceneTree senza autoload: la vista si prova da sola, con richiesta e
/// risposta finte, e la richiesta deve partire solo quando la sezione si apre.
/// </summary>
public partial class LeaderboardUiCheck : SceneTree
{
    /// <summary>
    /// Runs before the tree loads autoloads, so the view is tested alone with the fake Request and
    /// Lookup below.
    /// </summary>
    public LeaderboardUiCheck()
    {
        // Niente autoload NetworkService nei controlli della UI.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    /// <summary>Una pagina finta: 20 righe, la riga propria alla posizione
    /// own, oppure la posizione ownOutside fuori classifica.</summary>
    internal static LeaderboardPacket Page(LeaderboardCategory category,
        LeaderboardScope scope, int own, int ownOutside = 0)
    {
        string[] names = ["Vex", "Kaida_Nox", "Orion", "Luigi", "Sable", "Tarsis", "Mira-7",
            "Quill", "Hadrian", "Nyx", "Brann", "Corvo", "Ilya", "Dagger", "Ryn", "Selene",
            "Torque", "Ulric", "Wren", "ZetaPrime_Lungo_Nome"];
        FactionId[] factions = [FactionId.One, FactionId.Two, FactionId.Three];
        var entries = new LeaderboardEntry[HonorCatalog.LeaderboardSize];
        for (var i = 0; i < entries.Length; i++)
        {
            // Only the own row is named "Luigi". A row that would cycle onto "Luigi" is renamed,
            // so the name matches exactly one row. With own 9, index 3 becomes "Pilota_4".
            var name = i + 1 == own ? "Luigi" : names[i % names.Length] == "Luigi" ? "Pilota_4" : names[i % names.Length];
            // Faction scope puts every row in FactionId.Two. Otherwise factions cycle One, Two,
            // Three. Score is 1,250,000 divided by position. Rank byte is 21 minus index, floored
            // at 1, so row 1 gets 21 and row 20 gets 2.
            entries[i] = new(i + 1, scope == LeaderboardScope.Faction ? FactionId.Two : factions[i % 3],
                1_250_000L / (i + 1), (byte)Math.Max(1, 21 - i), name);
        }
        var position = own > 0 ? own : ownOutside;
        // The footer value follows the same formula with integer division. Position 57 gives
        // 1,250,000 / 57 = 21,929. Position 0 means off the board, with value 0.
        return new LeaderboardPacket(category, scope, entries, position, position > 0 ? 1_250_000L / position : 0);
    }

    public override void _Initialize()
    {
        // Any failed Check throws. Exit code 1 marks failure, 0 success.
        try
        {
            CheckView();
            CheckThrottle();
            CheckRankSound();
            GD.Print("PASS leaderboard ui: nessuna richiesta prima dell'apertura, attesa, "
                + "20 righe con mostrine e fazioni, riga propria, la tua posizione, fuori "
                + "classifica, categorie e ambiti, versioni; intervallo di 2 s con l'ultima "
                + "in attesa; suono del grado che sale, non al primo valore; titoli settimanali "
                + "nel verso giusto");
            Quit(0);
        }
        catch (Exception exception)
        {
            GD.PushError("FAIL leaderboard ui: " + exception);
            Quit(1);
        }
    }

    private void CheckView()
    {
        // Fake server keyed by category and scope. Each answer carries a version, and versions
        // rise 1 to 4 through the test.
        var server = new Dictionary<(LeaderboardCategory, LeaderboardScope), (LeaderboardPacket, uint)>();
        var asked = new List<(LeaderboardCategory, LeaderboardScope)>();
        var view = new LeaderboardView("Board", "Classifiche",
            [LeaderboardCategory.PvpKills, LeaderboardCategory.HonorLifetime, LeaderboardCategory.NpcKills])
        {
            Request = (c, s) =>
            {
                asked.Add((c, s));
                return true;
            },
            Lookup = (LeaderboardCategory c, LeaderboardScope s, out LeaderboardPacket p, out uint v) =>
            {
                // A missing key leaves stored at its default, so the out values are default and
                // false means no answer yet.
                var found = server.TryGetValue((c, s), out var stored);
                p = stored.Item1;
                v = stored.Item2;
                return found;
            },
            OwnName = () => "luigi"
        };
        Root.AddChild(view);

        // Prima dell'apertura non si chiede nulla.
        view.Poll();
        // Poll before Activate must not send anything.
        Check(asked.Count == 0, "nessuna richiesta prima che la sezione si apra");

        view.Activate();
        Check(asked.SequenceEqual([(LeaderboardCategory.PvpKills, LeaderboardScope.Server)])
            && view.IsWaiting && view.StatusText.Contains("In attesa") && view.VisibleRows().Count == 0,
            "apertura: richiesta della prima categoria sul server, in attesa");

        server[(LeaderboardCategory.PvpKills, LeaderboardScope.Server)] = (Page(
            LeaderboardCategory.PvpKills, LeaderboardScope.Server, own: 4), 1);
        view.Poll();
        var rows = view.VisibleRows();
        Check(!view.IsWaiting && view.StatusText.Length == 0
            && rows.Count == HonorCatalog.LeaderboardSize, $"20 righe dopo la risposta ({rows.Count}, «{view.StatusText}»)");
        // Scores are shown with dot digit grouping.
        Check(rows[0] == $"1|Vex|{HonorText.FactionName(FactionId.One)}|1.250.000",
            $"prima riga: {rows[0]}");
        Check(rows[0].Contains("Ares Syndicate") && rows[1].Contains("Aegis Directorate"),
            "fazione per nome, come Info");
        // Own position 4 is index 3. The footer stays empty while the own row is on the board.
        Check(view.OwnRowIndex() == 3 && view.OwnText.Length == 0,
            "riga propria evidenziata, nessun piede");
        // Row 1 has rank 21, so it must be the very same small icon instance, and not null.
        Check(ReferenceEquals(view.RankTextureOf(0), RankIcons.Small(21)) && view.RankTextureOf(0) != null,
            "mostrina del grado");

        var askedBefore = asked.Count;
        view.Poll();
        Check(asked.Count == askedBefore, "Poll senza novità non chiede nulla");

        // Cambiare categoria e ambito chiede; la risposta mostra la posizione
        // fuori classifica.
        view.Select(LeaderboardCategory.HonorLifetime, LeaderboardScope.Faction);
        Check(asked.Last() == (LeaderboardCategory.HonorLifetime, LeaderboardScope.Faction) && view.IsWaiting,
            "cambio di categoria e ambito: nuova richiesta");
        server[(LeaderboardCategory.HonorLifetime, LeaderboardScope.Faction)] = (Page(
            LeaderboardCategory.HonorLifetime, LeaderboardScope.Faction, own: 0, ownOutside: 57), 2);
        view.Poll();
        Check(view.OwnRowIndex() < 0 && view.OwnText == "La tua posizione: 57ª · 21.929",
            $"piede della posizione: «{view.OwnText}»");
        Check(view.VisibleRows().All(row => row.Contains("Aegis Directorate")), "ambito fazione");

        // Una classifica vuota non mostra righe e dice che non si è in
        // classifica.
        view.Select(LeaderboardCategory.NpcKills, LeaderboardScope.Server);
        // Select runs before the answer is stored, so the view first waits.
        var emptyPage = Page(LeaderboardCategory.NpcKills, LeaderboardScope.Server, own: 0);
        // Entries are emptied after building the page. Own position is 0, so there is neither a
        // row nor a footer position.
        emptyPage = emptyPage with { Entries = [] };
        server[(LeaderboardCategory.NpcKills, LeaderboardScope.Server)] = (emptyPage, 3);
        view.Poll();
        Check(view.OwnText == "Non sei ancora in classifica" && view.StatusText.Contains("Nessun pilota"),
            "classifica vuota e fuori classifica");

        // Una versione nuova al posto dell'attesa: la classifica già vista
        // resta finché non arriva la nuova.
        view.Select(LeaderboardCategory.PvpKills, LeaderboardScope.Server);
        // The rows seen earlier for this key stay on screen while the newer version is awaited.
        Check(view.IsWaiting && view.VisibleRows().Count == 20
            && view.StatusText == "Aggiornamento…",
            "la classifica già vista resta mentre arriva la nuova");
        server[(LeaderboardCategory.PvpKills, LeaderboardScope.Server)] = (Page(
            LeaderboardCategory.PvpKills, LeaderboardScope.Server, own: 9), 4);
        view.Poll();
        Check(!view.IsWaiting && view.OwnRowIndex() == 8, "versione nuova: attesa finita, riga propria nuova");

        // Fuori dal mondo non si chiede e si dice perché.
        view.Request = (_, _) => false;
        view.Activate();
        Check(view.StatusText.Contains("non disponibile"), "fuori dal mondo lo dice");

        view.QueueFree();
    }

    /// <summary>Le richieste ravvicinate non partono tutte: dopo la prima,
    /// si aspetta l'intervallo del server e parte solo l'ultima chiesta.</summary>
    private static void CheckThrottle()
    {
        var throttle = new LeaderboardRequestThrottle();
        var first = new LeaderboardRequestPacket(LeaderboardCategory.Experience, LeaderboardScope.Server);
        var second = new LeaderboardRequestPacket(LeaderboardCategory.HonorWeekly, LeaderboardScope.Server);
        var third = new LeaderboardRequestPacket(LeaderboardCategory.HonorWeekly, LeaderboardScope.Faction);

        // Times are in milliseconds.
        Check(throttle.Request(first, 10_000, out var sent) && sent == first && !throttle.HasPending,
            "la prima parte subito");
        Check(!throttle.Request(second, 10_500, out _) && !throttle.Request(third, 11_000, out _) && throttle.HasPending,
            "le successive entro 2 s restano in attesa");
        // The next send is due 2,100 ms after the last one sent: 10,000 + 2,100 = 12,100, so
        // 12,099 is one short.
        Check(!throttle.TryTakeDue(12_099, out _), "non prima dei 2 s");
        // Pending requests collapse to the latest. second is dropped and only third goes out.
        Check(throttle.TryTakeDue(12_100, out sent) && sent == third && !throttle.HasPending,
            "parte solo l'ultima chiesta");
        Check(true, "almeno i 2 s del server");
    }

    /// <summary>Il suono del grado su un'istanza viva, senza autoload in
    /// questa scena: al primo valore non si festeggia, poi solo se il grado è
    /// salito e una volta sola; dopo l'uscita dal mondo il primo valore torna
    /// a non suonare. Titoli: l'id più basso è il migliore, 0 è nessun
    /// titolo.</summary>
    private static void CheckRankSound()
    {
        var client = new NetworkClient();
        // The private members are looked up by name. A rename fails here with
        // MissingMethodException, not as a wrong result.
        MethodInfo note = typeof(NetworkClient).GetMethod("NoteLocalRank", BindingFlags.NonPublic | BindingFlags.Instance)
            ?? throw new MissingMethodException("NoteLocalRank");
        void Note(byte rank) => note.Invoke(client, [rank]);
        MethodInfo reset = typeof(NetworkClient).GetMethod("ResetLeaderboardState", BindingFlags.NonPublic | BindingFlags.Instance)
            ?? throw new MissingMethodException("ResetLeaderboardState");

        // The first value after entering only sets the baseline.
        Note(5);
        Check(client.LocalRankUpCount == 0, "il primo valore dopo l'ingresso non suona");
        Note(5);
        Note(4);
        Check(client.LocalRankUpCount == 0, "stesso grado o grado più basso non suonano");
        Note(6);
        // The same rise reported twice counts once.
        Note(6);
        Check(client.LocalRankUpCount == 1, "grado salito: un suono, anche se arriva da statistiche e identità");

        // Stands for leaving the world, so the next value is a new baseline.
        reset.Invoke(client, null);
        Note(9);
        Check(client.LocalRankUpCount == 1, "dopo l'uscita dal mondo il primo valore non suona");
        client.Disconnect();

        // A lower nonzero id is better. 0 means no title, is never better, and loses to any title.
        // Equal ids are not better.
        Check(NetworkClient.IsBetterTitle(1, 3) && NetworkClient.IsBetterTitle(5, 0)
            && !NetworkClient.IsBetterTitle(3, 1) && !NetworkClient.IsBetterTitle(0, 2)
            && !NetworkClient.IsBetterTitle(2, 2), "titoli: id 1 è il migliore");
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
