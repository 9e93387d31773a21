/*
 * Runs a headless check of the refinery tree view in two passes and quits with code 1 on the first
 * failed expectation. _Initialize drives a desktop-sized view synchronously: it feeds cargo
 * packets through Refresh, presses buttons by emitting their Pressed signal, and reads labels,
 * tooltips and disabled states. It then records that view's minimum height and starts a second
 * view inside a 400x440 scroll column under the mobile layout flag. _Process waits a few frames
 * for that layout, then captures a screenshot, measures it against the desktop height and the
 * column bounds, and clears the flag.
 */
using System;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class RefineryTreeCheck : SceneTree
{
    /// <summary>
    /// Minimum height of the desktop view, kept so the mobile pass can require a tree at least 60
    /// pixels shorter.
    /// </summary>
    float _pcHeight;
    /// <summary>
    /// Stays null until StartMobile runs, which keeps _Process idle during and after a failed
    /// desktop pass.
    /// </summary>
    RefineryTreeView? _mobileTree;
    ScrollContainer? _column;
    /// <summary>
    /// Counts frames after the mobile view exists, so the checks run once on the fourth.
    /// </summary>
    int _frames;

    public RefineryTreeCheck()
    {
        // Sets the NetworkService autoload entry to an empty Variant while the tree is
        // constructed, before _Initialize runs.
        ProjectSettings.SetSetting("autoload/NetworkService", default(Variant));
    }

    public override void _Initialize()
    {
        try
        {
            var tree = new RefineryTreeView();
            Root.AddChild(tree);
            (ushort ore, ushort modules, ushort credits)? sold = null;
            ResourceRefineRecipe? refined = null;
            // The handlers only record the latest arguments, so each later check compares against
            // what the most recent press sent.
            tree.SellRequested += (ore, modules, credits) => sold = (ore, modules, credits);
            tree.RefineRequested += recipe => refined = recipe;

            var sellFerrite = Find<Button>(tree, "SellFerrite");
            var sellCobalt = Find<Button>(tree, "SellCobalt");
            var sellAll = Find<Button>(tree, "SellAll");
            var refinePyronite = Find<Button>(tree, "RefinePyronite");
            var refineCryonite = Find<Button>(tree, "RefineCryonite");
            var refineValkyrium = Find<Button>(tree, "RefineValkyrium");
            var refineDarkmatter = Find<Button>(tree, "RefineDarkmatter");

            // Before any Refresh the view has no cargo, so every sell and refine button must start
            // disabled.
            Check(sellFerrite.Disabled && sellAll.Disabled && refinePyronite.Disabled,
                "senza stiva si vende o si raffina");
            tree.Refresh(new ShipCargoStatePacket(7, 200, 1234, 5, 0, 3, 0, 0, 0), true, false,
                null, false, null);
            Check(Find<Label>(tree, "FerriteAmount").Text == "1.234"
                  && Find<Label>(tree, "CobaltAmount").Text == "0", "quantità sotto le icone");
            // The load is the sum of the nonzero amounts, 1234 + 5 + 3 = 1242, shown with a dot as
            // the thousands separator against a capacity of 200.
            Check(Find<Label>(tree, "CargoText").Text == "1.242 / 200",
                "carico: " + Find<Label>(tree, "CargoText").Text);
            Check(!sellFerrite.Disabled && sellCobalt.Disabled, "cobalt vuoto vendibile o ferrite spenta");
            // At 10 Solaris each, 1234 ferrite is worth 12.340 in total, and the tooltip must
            // state both figures.
            Check(sellFerrite.TooltipText.Contains("10 Solaris l'una")
                  && sellFerrite.TooltipText.Contains("12.340"),
                "prezzo della ferrite: " + sellFerrite.TooltipText);
            // The total of 12.415 is the 12.340 for ferrite plus 75 for the 5 units of the second
            // raw ore; the 3 units in the sixth field add nothing.
            Check(sellAll.Text == "VENDI TUTTI I GREZZI · 12.415 SOLARIS" && !sellAll.Disabled,
                "vendi tutto: " + sellAll.Text);
            Check(refinePyronite.Disabled && refineCryonite.Disabled && refineValkyrium.Disabled
                  && refineDarkmatter.Disabled, "raffinazione accesa senza ingredienti");
            Check(refinePyronite.TooltipText == "20 ferrite + 10 silicium → 1 pyronite",
                "ricetta: " + refinePyronite.TooltipText);

            sellFerrite.EmitSignal(BaseButton.SignalName.Pressed);
            // A single-ore sale sends only that ore's amount and zeros for the other two.
            Check(sold == ((ushort)1234, (ushort)0, (ushort)0), $"vendita della ferrite: {sold}");
            sellAll.EmitSignal(BaseButton.SignalName.Pressed);
            Check(sold == ((ushort)1234, (ushort)5, (ushort)0), $"vendita di tutti i grezzi: {sold}");

            // This load covers the ingredients of all four recipes, so every refine button must
            // become enabled.
            tree.Refresh(
                new ShipCargoStatePacket(7, 500, 40, 30, 20, 25, 12, 20, 0), true, false,
                null, false, null);
            Check(!refinePyronite.Disabled && !refineCryonite.Disabled && !refineValkyrium.Disabled
                  && !refineDarkmatter.Disabled, "ricette spente con gli ingredienti");
            refineValkyrium.EmitSignal(BaseButton.SignalName.Pressed);
            Check(refined == ResourceRefineRecipe.PyroniteAndCryoniteToValkyrium, $"ricetta chiesta: {refined}");
            // The same cargo with the third argument true is the waiting state: refining stays off
            // and ResultText shows the in-progress message.
            tree.Refresh(
                new ShipCargoStatePacket(7, 500, 40, 30, 20, 25, 12, 20, 0), true, true,
                null, false, null);
            Check(refinePyronite.Disabled && tree.ResultText == "Raffinazione in corso...",
                "in attesa si raffina ancora");
            // With the second argument false, both refining and selling everything must be
            // disabled even though the hold is full.
            tree.Refresh(
                new ShipCargoStatePacket(7, 500, 40, 30, 20, 25, 12, 20, 0), false, false,
                null, false, null);
            Check(refinePyronite.Disabled && sellAll.Disabled,
                "a nave distrutta si raffina o si vende");

            var saleSession = Guid.NewGuid();
            var result = new OreSaleResultPacket(saleSession, OreSaleCode.Accepted, 1234, 5, 0,
                12_415, 20_000);
            // After a sale the hold holds no raw ore, so the sell-all button must turn off and
            // drop its price suffix, while the result packet drives the summary text.
            tree.Refresh(new ShipCargoStatePacket(7, 200, 0, 0, 0, 3, 0, 0, 0), true, false,
                null, false, result);
            Check(tree.ResultText == "Venduti 1.234 ferrite, 5 silicium: +12.415 Solaris.",
                "esito: " + tree.ResultText);
            Check(sellAll.Disabled && sellAll.Text == "VENDI TUTTI I GREZZI",
                "stiva vuota ma vendi tutto acceso");

            // SaleText is static, so each rejection code's message is checked without refreshing
            // the view.
            Check(RefineryTreeView.SaleText(new OreSaleResultPacket(saleSession,
                      OreSaleCode.InCombat, 0, 0, 0, 0, 0))
                  == "In combattimento: potrai vendere 10 s dopo l'ultimo scontro.", "testo in combattimento");
            Check(RefineryTreeView.SaleText(new OreSaleResultPacket(saleSession,
                      OreSaleCode.NotAvailable, 0, 0, 0, 0, 0))
                  == "Nave distrutta: rinasci per vendere.", "testo a nave distrutta");

            GD.Print("PASS refinery tree: quantità e carico, RAFFINA con gli ingredienti"
                     + " e la sua ricetta, VENDI per grezzo e di tutto, pulsanti spenti"
                     + " in attesa e a nave distrutta, esiti");
            // Read before QueueFree, which frees the node only at the end of the frame.
            _pcHeight = tree.GetCombinedMinimumSize().Y;
            tree.QueueFree();
            StartMobile();
        }
        catch (Exception exception)
        {
            // Any failure from Find or Check ends up here, so the run stops at the first broken
            // expectation.
            GD.PushError($"FAIL refinery tree: {exception}");
            Quit(1);
        }
    }

    void StartMobile()
    {
        // Static flag that forces the mobile layout; both exits of _Process reset it to null.
        PostLoginScreen.MobileLayoutForProbes = true;
        Root.Size = new Vector2I(1200, 540);
        // Matching the content scale to the window size keeps the measured pixel sizes at one to
        // one.
        Root.ContentScaleSize = Root.Size;
        var window = new PanelContainer { Theme = HudStyle.WindowTheme };
        window.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        Root.AddChild(window);
        var content = new Control();
        window.AddChild(content);
        // Horizontal scrolling is disabled, so the tree must fit the 400-pixel width, and the
        // height check later requires it to fit without vertical scrolling.
        _column = new ScrollContainer
        {
            Position = new Vector2(20, 60),
            Size = new Vector2(400, 440),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        content.AddChild(_column);
        _mobileTree = new RefineryTreeView();
        _column.AddChild(_mobileTree);
        var result = new OreSaleResultPacket(Guid.NewGuid(), OreSaleCode.Accepted,
            1234, 30, 20, 12_840, 20_000);
        _mobileTree.Refresh(new ShipCargoStatePacket(7, 500, 1234, 30, 20, 25, 12, 20, 0),
            true, false, null, false, result);
    }

    public override bool _Process(double delta)
    {
        if (_mobileTree is null)
            return false;
        try
        {
            // Returning false keeps the main loop running; waiting until the fourth frame gives
            // the containers time to lay out before sizes and positions are read.
            if (++_frames == 4)
            {
                Capture("refinery-tree-mobile-400x440.png");
                CheckMobile();
                PostLoginScreen.MobileLayoutForProbes = null;
                GD.Print("PASS refinery tree mobile: pulsanti da 40, albero su tre"
                         + " livelli intero in 400x440 senza scorrere con l'esito di"
                         + " una vendita di tre grezzi, prezzi e ricette sulla scheda"
                         + " senza suggerimento, linee sulle schede");
                Quit();
            }
            return false;
        }
        catch (Exception exception)
        {
            PostLoginScreen.MobileLayoutForProbes = null;
            GD.PushError($"FAIL refinery tree mobile: {exception}");
            Quit(1);
            return false;
        }
    }

    void CheckMobile()
    {
        var tree = _mobileTree!;
        foreach (var name in new[]
                 {
                     "SellFerrite", "SellSilicium", "SellCobalt", "RefinePyronite",
                     "RefineCryonite", "RefineValkyrium", "RefineDarkmatter", "SellAll",
                 })
        {
            var button = Find<Button>(tree, name);
            // Requires 40-pixel-high buttons with a half-pixel tolerance for fractional layout
            // sizes.
            Check(button.Size.Y >= 39.5f && button.Size.X >= 100,
                $"{name} piccolo: {button.Size}");
            // Pass lets a drag that starts on a button still reach the scroll container.
            Check(button.MouseFilter == Control.MouseFilterEnum.Pass,
                $"{name} non lascia scorrere");
            var rect = button.GetGlobalRect();
            // Growing the column rectangle by half a pixel absorbs rounding at its edges.
            var scroll = _column!.GetGlobalRect().Grow(0.5f);
            Check(scroll.Encloses(rect), $"{name} {rect} fuori dalla colonna {_column.GetGlobalRect()}");
        }
        var height = tree.GetCombinedMinimumSize().Y;
        Check(height < _pcHeight - 60, $"albero alto {height} sul telefono, {_pcHeight} sul PC");
        Check(tree.Size.X <= _column!.Size.X, $"albero largo {tree.Size.X} in {_column.Size.X}");
        Check(height <= _column.Size.Y, $"albero alto {height} in {_column.Size.Y}: scorre");
        Check(Find<Label>(tree, "Result").Text.StartsWith("Venduti 1.234 ferrite, 30 silicium, 20 cobalt"),
            "esito di prova assente: " + Find<Label>(tree, "Result").Text);
        GD.Print($"albero sul telefono alto {height} in {_column.Size.Y},"
                 + $" esito su {Find<Label>(tree, "Result").GetLineCount()} righe");
        var valkyrium = Find<Control>(tree, "ValkyriumCard");
        var darkmatter = Find<Control>(tree, "DarkmatterCard");
        // The last level must place the two cards in one row, with darkmatter starting right of
        // valkyrium's right edge.
        Check(Mathf.Abs(valkyrium.GlobalPosition.Y - darkmatter.GlobalPosition.Y) < 0.5f
              && darkmatter.GlobalPosition.X > valkyrium.GlobalPosition.X + valkyrium.Size.X,
            "valkyrium e darkmatter non sono affiancati");
        Check(darkmatter.GlobalPosition.Y + darkmatter.Size.Y
              <= _column.GlobalPosition.Y + _column.Size.Y,
            "l'ultimo livello non si vede senza scorrere");

        var ferriteInfo = Find<Label>(tree, "FerriteInfo").Text;
        // On the phone the price and recipe sit on the card in two lines, in a shorter form than
        // the desktop tooltip.
        Check(ferriteInfo == "10 Sol l'una\ntot 12.340", "prezzo sulla scheda: " + ferriteInfo);
        var pyroniteInfo = Find<Label>(tree, "PyroniteInfo").Text;
        Check(pyroniteInfo == "20 ferrite\n+10 silicium", "ricetta sulla scheda: " + pyroniteInfo);
        Check(Find<Label>(tree, "FerriteInfo").IsVisibleInTree(), "prezzo nascosto");
        var ferriteCard = Find<Control>(tree, "FerriteCard");
        Check(Find<Control>(tree, "PyroniteCard").GlobalPosition.Y
              > ferriteCard.GlobalPosition.Y + ferriteCard.Size.Y, "livelli sovrapposti");
    }

    void Capture(string name)
    {
        // The screenshot is written only when exactly one user argument is passed, which names the
        // output directory.
        var args = OS.GetCmdlineUserArgs();
        if (args.Length != 1)
            return;
        System.IO.Directory.CreateDirectory(args[0]);
        using var image = Root.GetTexture().GetImage();
        image.SavePng(System.IO.Path.Combine(args[0], name));
    }

    /// <summary>
    /// Searches recursively with owned set to false, so nodes added from code without an owner are
    /// found too; a missing name throws rather than returning null.
    /// </summary>
    static T Find<T>(Node root, string name) where T : Node =>
        root.FindChild(name, true, false) as T
        ?? throw new InvalidOperationException("nodo assente: " + name);

    /// <summary>
    /// Failures travel as exceptions to the catch blocks in _Initialize and _Process.
    /// </summary>
    static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
