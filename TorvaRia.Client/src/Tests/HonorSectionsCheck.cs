/*
 * Runs as the main loop to check the honor and statistics sections of the tabbed panel.
 * _Initialize defers Run, which builds the panel once and then, for each size in Sizes, opens each
 * section, fills both views and measures them. Check throws on the first failed condition, and
 * Run's catch turns that into exit code 1. Only a full pass prints PASS and quits normally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Su una finestra reale, per il pannello di controllo a schede: la sezione Onore e
/// quella Statistiche aperte una alla volta su risoluzioni diverse e su mobile, con
/// dati sintetici generosi e classifiche di
/// <see cref="HonorCatalog.LeaderboardSize"/> piloti. Per ogni sezione: nulla oltre
/// il bordo dello schermo, ogni riga del tabellone della stessa larghezza con valori
/// e nomi allineati, nessun testo tagliato. Con una cartella da riga di comando
/// salva anche una cattura per layout e sezione. <c>--path=&lt;progetto
/// client&gt;</c>.
/// </summary>
public partial class HonorSectionsCheck : SceneTree
{
    /// <summary>
    /// Each size is tested for both sections, in this order. 390x844 is the portrait layout.
    /// </summary>
    private static readonly Vector2I[] Sizes =
    [
        new(1920, 1080), new(960, 540), new(390, 844),
    ];

    public override void _Initialize()
    {
        // Run is async void, so it catches its own exceptions and chooses the exit code itself.
        Callable.From(Run).CallDeferred();
    }

    private async void Run()
    {
        try
        {
            string[] userArgs = OS.GetCmdlineUserArgs();
            // Only exactly one user argument (the ones after "--") turns on captures. None, or
            // more than one, skips them.
            string? folder = userArgs.Length == 1 ? userArgs[0] : null;
            if (folder is not null)
            {
                // Also succeeds when the folder already exists.
                Directory.CreateDirectory(folder);
            }

            InterfaceTheme.Apply(Root);
            var panel = new ControlPanelView();
            Root.AddChild(panel);
            var honor = new HonorSectionView();
            var statistics = new StatisticsSectionView();
            // The views are kept in locals, so Fill and the checks reach them directly rather than
            // through the panel.
            panel.AddSection("statistics", "Statistiche", Scrolling(statistics));
            panel.AddSection("honor", "Onore", Scrolling(honor));
            // Lets the panel lay out once before the first resize.
            await Frames(2);
            foreach (Vector2I size in Sizes)
            {
                Root.Size = size;
                Root.ContentScaleSize = size;
                foreach (string section in new[] { "honor", "statistics" })
                {
                    panel.Open(section);
                    await Frames(3);
                    // Both views are refilled after the section is open at the new size. The
                    // following frames let the containers settle before anything is measured.
                    Fill(honor, statistics);
                    await Frames(4);
                    Control content = section == "honor" ? honor : statistics;
                    LeaderboardView board = section == "honor" ? honor.Board : statistics.Board;
                    // For example "honor-960x540", used in failure messages and capture file
                    // names.
                    string label = $"{section}-{size.X}x{size.Y}";
                    CheckLayout(label, content, board);
                    if (section == "statistics")
                    {
                        CheckPilotCap(label, statistics);
                    }
                    if (folder is not null)
                    {
                        // Waits until drawing has finished, so the viewport texture holds the
                        // current frame.
                        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                        using (Image image = Root.GetTexture().GetImage())
                        {
                            string file = Path.Combine(folder, "section-" + label + ".png");
                            Check(image.SavePng(file) == Error.Ok, "cattura non salvata");
                            GD.Print("CAPTURE " + file);
                            // E con la classifica in vista.
                            var scroll = (ScrollContainer)content.GetParent();
                            // The board's Y position is relative to the scrolled content, so this
                            // offset brings the board's top into view.
                            scroll.ScrollVertical = (int)board.Position.Y;
                            await Frames(3);
                            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                            using Image bottom = Root.GetTexture().GetImage();
                            file = Path.Combine(folder, "section-" + label + "-classifica.png");
                            Check(bottom.SavePng(file) == Error.Ok, "cattura non salvata");
                            GD.Print("CAPTURE " + file);
                            // Resets the scroll so the next section and size start from the top.
                            scroll.ScrollVertical = 0;
                        }
                    }
                }
                // Closes the panel before the window is resized for the next size.
                panel.Close();
                await Frames(2);
            }
            GD.Print("PASS honor sections: Onore e Statistiche a schede con dati sintetici e classifiche di 20 piloti a 1920x1080, 960x540 e 390x844, nulla oltre il bordo, righe allineate, testi interi, pilota al tetto con «16 · LIVELLO MASSIMO»");
            Quit();
        }
        catch (Exception ex)
        {
            GD.PushError("FAIL honor sections: " + ex);
            Quit(1);
        }
    }

    /// <summary>
    /// Uses fixed synthetic packets, so every size and section measures the same data. Both boards
    /// get faction-scope pages from LeaderboardUiCheck.Page: lifetime honor for Onore and PvP kills
    /// for Statistiche.
    /// </summary>
    private static void Fill(HonorSectionView honor, StatisticsSectionView statistics)
    {
        var day = new DateOnly(2026, 11, 9);
        var state = new HonorStatePacket(day, 1840, 23, 6, 4, 48250, 3, 266400, 0, HonorReason.None, false, 0);
        var stats = new PlayerStatisticsPacket(3412, 187, 64, 14, 12, 340);
        honor.Show(state, stats);
        honor.Board.ShowPacket(LeaderboardUiCheck.Page(LeaderboardCategory.HonorLifetime, LeaderboardScope.Faction, 0, 57));
        statistics.Show("Titan", "330",
            new AccountProgressionStatePacket(2456780000, 16, 48250),
            state, stats);
        statistics.Board.ShowPacket(LeaderboardUiCheck.Page(LeaderboardCategory.PvpKills, LeaderboardScope.Faction, 4, 0));
    }

    /// <summary>
    /// Sets the 0.5-pixel tolerances for width, screen edge and row alignment. Labels use a 1-pixel
    /// tolerance.
    /// </summary>
    private void CheckLayout(string label, Control content, LeaderboardView board)
    {
        var scroll = (ScrollContainer)content.GetParent();
        Rect2 view = scroll.GetGlobalRect();
        // Horizontal scrolling is disabled, so content wider than the scroll view would be cut off
        // instead of scrolling.
        Check(content.GetCombinedMinimumSize().X <= view.Size.X + 0.5f,
            label + $": contenuto largo {content.GetCombinedMinimumSize().X:F0} in {view.Size.X:F0} (scorrerebbe di lato)");
        Check(view.End.X <= Root.Size.X + 0.5f, label + ": sezione oltre il bordo dello schermo");

        // Rows are the visible PanelContainers named "Row…". Hidden rows are left out, so the
        // count must match LeaderboardSize exactly.
        List<Control> rows = Descendants(board).OfType<PanelContainer>()
            .Where(p => p.Name.ToString().StartsWith("Row") && p.Visible).Cast<Control>().ToList();
        Check(rows.Count == HonorCatalog.LeaderboardSize, label + $": {rows.Count} righe");
        float? valueRight = null;
        float? nameLeft = null;
        foreach (Control row in rows)
        {
            var value = row.FindChild("Value", true, false) as Label ?? throw new InvalidOperationException("Value");
            var name = row.FindChild("Name", true, false) as Label ?? throw new InvalidOperationException("Name");
            Rect2 cell = value.GetGlobalRect();
            // The first row sets the reference edges and every row is compared with them. If the
            // first value ends at x=812, a row ending at 812.6 fails.
            valueRight ??= cell.End.X;
            nameLeft ??= name.GetGlobalRect().Position.X;
            Check(Mathf.Abs(cell.End.X - valueRight.Value) < 0.5f
                    && Mathf.Abs(name.GetGlobalRect().Position.X - nameLeft.Value) < 0.5f,
                label + ": colonne non allineate");
            Check(cell.End.X <= row.GetGlobalRect().End.X + 0.5f, label + ": valore fuori dalla riga");
            // Measures the value with its own theme font and size, so the test catches clipping
            // inside a cell that still fits in the row.
            Check(value.GetThemeFont("font").GetStringSize(value.Text, fontSize: value.GetThemeFontSize("font_size")).X <= cell.Size.X + 0.5f,
                label + ": valore «" + value.Text + "» tagliato");
        }

        foreach (Label text in Descendants(content).OfType<Label>().Where(l => l.IsVisibleInTree()))
        {
            // Labels that wrap, clip, trim or are empty are skipped. Only plain single-line labels
            // can silently overflow their rect.
            if (text.AutowrapMode != TextServer.AutowrapMode.Off || text.ClipText
                || text.TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming
                || text.Text.Length == 0)
            {
                continue;
            }
            // LabelSettings take precedence. The theme font or size is used when the settings are
            // absent, or when no font is set in them.
            Font font = text.LabelSettings?.Font ?? text.GetThemeFont("font");
            int size = text.LabelSettings?.FontSize ?? text.GetThemeFontSize("font_size");
            float width = font.GetStringSize(text.Text, fontSize: size).X;
            Check(width <= text.Size.X + 1f,
                label + $": «{text.Text}» tagliato ({width:F0} in {text.Size.X:F0})");
        }
    }

    /// <summary>
    /// Looks only at the visible labels on the pilot card. Any text containing "17" fails, not just
    /// the level line. HonorText.PilotLevel is also checked directly: 15 gives "15", while 16 and
    /// 24 both give the capped text.
    /// </summary>
    private static void CheckPilotCap(string label, StatisticsSectionView statistics)
    {
        List<string> texts = Descendants(statistics.PilotCard).OfType<Label>()
            .Where(l => l.IsVisibleInTree())
            .Select(l => l.Text).ToList();
        Check(texts.Contains("16 · LIVELLO MASSIMO"),
            label + ": scheda Pilota senza «LIVELLO MASSIMO»: " + string.Join(" | ", texts));
        Check(!texts.Any(t => t.Contains("17") || t.Contains("rossimo")),
            label + ": la scheda promette un livello oltre il 16");
        Check(SharedDataCatalog.Current.MaxPilotLevel == 16 && HonorText.PilotLevel(15) == "15"
                && HonorText.PilotLevel(16) == "16 · LIVELLO MASSIMO"
                && HonorText.PilotLevel(24) == "16 · LIVELLO MASSIMO",
            "testo del livello del pilota");
    }

    /// <summary>
    /// Content is set to ExpandFill so it takes the scroll view's width. CheckLayout and Run cast
    /// content's parent to ScrollContainer, which relies on this wrapping.
    /// </summary>
    private static ScrollContainer Scrolling(Control content)
    {
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        content.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(content);
        return scroll;
    }

    /// <summary>
    /// A count of zero returns without waiting.
    /// </summary>
    private async Task Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>
    /// Lazy, recursive, depth-first pre-order walk. GetChildren's default leaves out internal
    /// children.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            yield return child;
            foreach (Node descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Throwing here stops the whole run at the first failure, so later sizes and sections are not
    /// checked.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
