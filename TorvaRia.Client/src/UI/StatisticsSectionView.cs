/*
 * Builds the Statistics tab as four stat cards in a grid above a three-category leaderboard, and
 * fills the cards through Show from packets that may each be null. Every value whose source is
 * missing is shown as "in attesa". The constructor calls Show once with nothing, so the cards have
 * placeholder rows before any packet arrives. Resize notifications switch the card grid between
 * one and two columns.
 */
using System.Globalization;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Contenuto della scheda Statistiche del pannello Personale: il riepilogo numerico di nave, pilota, onore e
/// combattimento, e la classifica in tre voci.
/// </summary>
internal sealed partial class StatisticsSectionView : VBoxContainer
{
    /// <summary>
    /// Its column count is reset by StatCard.FitColumns on each resize.
    /// </summary>
    private readonly GridContainer _cards;
    private readonly StatCard _ship;
    private readonly StatCard _pilot;
    private readonly StatCard _honor;
    private readonly StatCard _combat;

    public LeaderboardView Board { get; }

    public StatisticsSectionView()
    {
        Name = "StatisticsSection";
        AddThemeConstantOverride("separation", 14);

        // Quattro carte su due colonne: nessuna riga copre da sola un'intera riga della griglia, così il
        // passaggio a una colonna sul telefono le impila senza buchi.
        _cards = new GridContainer { Name = "Cards", Columns = 2 };
        _cards.AddThemeConstantOverride("h_separation", 12);
        _cards.AddThemeConstantOverride("v_separation", 12);
        AddChild(_cards);

        _ship = new StatCard("ShipCard", "Nave", InterfaceTextureCatalog.Load("info_ship.png"));
        _pilot = new StatCard("PilotCard", "Pilota", InterfaceTextureCatalog.Load("info_pilot.png"));
        _honor = new StatCard("HonorCard", "Onore");
        _combat = new StatCard("CombatCard", "Combattimento");
        _cards.AddChild(_ship);
        _cards.AddChild(_pilot);
        _cards.AddChild(_honor);
        _cards.AddChild(_combat);

        Board = new LeaderboardView(
            "StatisticsLeaderboard",
            "Classifiche",
            LeaderboardCategory.Experience,
            LeaderboardCategory.HonorLifetime,
            LeaderboardCategory.PvpKills);
        AddChild(Board);

        // Ship and speed are null here, so every row starts as "in attesa" and the rank icon stays
        // hidden.
        Show(default, default, null, null, null);
    }

    /// <summary>
    /// These expose the cards inside the assembly, so their rows can be read back with
    /// StatCard.ValueOf.
    /// </summary>
    internal StatCard ShipCard => _ship;
    internal StatCard PilotCard => _pilot;
    internal StatCard HonorCard => _honor;
    internal StatCard CombatCard => _combat;

    public void Show(
        string ship,
        string speed,
        AccountProgressionStatePacket? progression,
        HonorStatePacket? honor,
        PlayerStatisticsPacket? statistics)
    {
        _ship.SetRows(new[]
        {
            ("Nave attiva", ship ?? "in attesa"),
            ("Velocità", speed ?? "in attesa"),
        });

        // L'onore di sempre viene dallo stato Onore se c'è, altrimenti dalla progressione del conto.
        long? currentHonor = honor is not null ? honor.Value.LifetimeHonor
            : progression is not null ? progression.Value.HonorPoints
            : null;
        // With no statistics the grade is 0, so RankIcons.Small returns null and SetIcon hides the
        // honor icon.
        byte gradeId = statistics?.RankId ?? 0;

        _honor.SetIcon(RankIcons.Small(gradeId));
        // A positive FactionPosition is shown with its faction size. A zero or negative position
        // with statistics present reads "non ancora calcolata".
        _honor.SetRows(new[]
        {
            ("Onore di sempre", currentHonor is null ? "in attesa" : HonorText.Number(currentHonor.Value)),
            ("Grado", statistics is null ? "in attesa" : HonorText.RankName(gradeId)),
            ("Posizione in fazione", statistics is { FactionPosition: > 0 } s
                ? $"{HonorText.Ordinal(s.FactionPosition)} su {HonorText.Number(s.FactionSize)}"
                : statistics is null ? "in attesa" : "non ancora calcolata"),
        });

        _pilot.SetRows(new[]
        {
            ("Livello", progression is null ? "in attesa" : HonorText.PilotLevel(progression.Value.Level)),
            ("Esperienza", progression is null ? "in attesa" : $"{HonorText.Number(progression.Value.ExperiencePoints)} XP"),
        });

        // Only three rows go here. SetRows hides any label pair beyond the list, so a ratio row
        // left from an earlier call with statistics disappears.
        if (statistics is not { } stats)
        {
            _combat.SetRows(new[]
            {
                ("Alieni distrutti", "in attesa"),
                ("Uccisioni PvP", "in attesa"),
                ("Morti PvP", "in attesa"),
            });
            return;
        }

        // Ratio examples: 7 kills and 2 deaths give 3.5, formatted with the it-IT culture as
        // "3,50". 5 kills and 0 deaths give "5". 0 kills and 0 deaths give "—".
        _combat.SetRows(new[]
        {
            ("Alieni distrutti", HonorText.Number(stats.NpcKills)),
            ("Uccisioni PvP", HonorText.Number(stats.PvpKills)),
            ("Morti PvP", HonorText.Number(stats.PvpDeaths)),
            // Uccisioni per morte; senza morti vale il numero di uccisioni.
            ("Rapporto U/M", stats.PvpDeaths == 0
                ? stats.PvpKills == 0 ? "—" : HonorText.Number(stats.PvpKills)
                : ((double)stats.PvpKills / stats.PvpDeaths).ToString("0.00", CultureInfo.GetCultureInfo("it-IT"))),
        });
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            // A width of 640 or more gives two columns. Anything narrower stacks the four cards in
            // one column.
            StatCard.FitColumns(_cards, Size.X);
        }
    }
}
