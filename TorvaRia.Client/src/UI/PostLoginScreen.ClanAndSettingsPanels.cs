/*
 * Builds two overlay panels for the post-login screen: a clan panel and a settings panel, both
 * hidden when created. The clan panel stacks a landing choice, a join view and a create view,
 * which SetClanPath switches between, plus a proposals box and a member-management box. Its
 * buttons send ClanActionRequestPacket messages through the network client, and ClanResultText
 * turns a ClanActionResultPacket into an Italian message. The settings panel reads combat flags
 * from a ConfigFile; each toggle updates its field, may notify the server, and rewrites its own
 * key in the same file. The frame-rate and volume rows pass that same settings path to
 * FrameRateLimit and GameAudio.
 */
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    // Each clan button disables itself while its action would be a guaranteed
    // refusal. The server still answers every press with a reasoned reply
    // (SPEC-0034 Q5) — disabling is just the visible half of the same rule.
    private readonly Dictionary<ClanAction, Button> _clanActionButtons = [];

    /// <summary>
    /// The clan lives on the terminal site (SPEC-0034): opening it asks for the list,
    /// and every button answers with the fresh state or a reasoned message.
    /// </summary>
    private void CreateClanPanel()
    {
        // The panel is a 500 by 380 pixel overlay placed 20 pixels from the left and 60 from the
        // top. ZIndex 50 draws it over lower siblings, and MouseFilter Stop keeps clicks on it
        // from reaching the screen behind.
        PanelContainer panel = new()
        {
            Name = "ClanPanel",
            OffsetLeft = 20,
            OffsetRight = 520,
            OffsetTop = 60,
            OffsetBottom = 440,
            ZIndex = 50,
            MouseFilter = MouseFilterEnum.Stop,
            Visible = false,
        };
        _clanPanel = panel;
        AddChild(_clanPanel);

        // With horizontal scrolling disabled, the content is held to the panel width, so the
        // word-wrapping labels below wrap instead of widening the panel.
        ScrollContainer scroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _clanPanel.AddChild(scroll);

        VBoxContainer content = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", BurstWeaponSlots);
        scroll.AddChild(content);

        HBoxContainer header = new();
        content.AddChild(header);
        // The title label is kept in a field so later code can replace the "CLAN" text. ExpandFill
        // lets it take the spare width and push the refresh button to the right edge.
        _clanOwnLabel = new Label
        {
            Name = "ClanTitle",
            Text = "CLAN",
            ThemeTypeVariation = "TitleLabel",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        header.AddChild(_clanOwnLabel);
        Button refresh = new() { Name = "ClanRefresh", Text = "AGGIORNA" };
        // Refresh asks for the player's own clan state. The id and the three string slots are left
        // at zero and empty because this query carries no target.
        refresh.Pressed += () =>
            _networkService.Client.SendClanAction(new ClanActionRequestPacket(ClanAction.QueryMyState, 0, string.Empty, string.Empty, string.Empty));
        header.AddChild(refresh);

        // The landing page: exactly one way forward, choosing the other after one step back.
        _clanChoice = new VBoxContainer { Name = "ClanChoice" };
        _clanChoice.AddThemeConstantOverride("separation", 8);
        content.AddChild(_clanChoice);
        _clanChoice.AddChild(new Label
        {
            Text = "Non fai parte di un clan. Cerca un clan e chiedi di entrare, oppure fondane uno tuo.",
            ThemeTypeVariation = "SecondaryLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        });
        // Both path buttons use MobileTouchSide as their minimum height, so they keep a tappable
        // size.
        Button joinPath = new()
        {
            Name = "ClanJoinPath",
            Text = "UNISCITI A UN CLAN",
            CustomMinimumSize = new Vector2(0, MobileTouchSide),
        };
        // Choosing a path only records the view and redraws. Nothing is sent to the server until a
        // search or an action button is pressed.
        joinPath.Pressed += () => SetClanPath(ClanPath.Join);
        _clanChoice.AddChild(joinPath);
        Button createPath = new()
        {
            Name = "ClanCreatePath",
            Text = "CREA UN CLAN",
            CustomMinimumSize = new Vector2(0, MobileTouchSide),
        };
        createPath.Pressed += () => SetClanPath(ClanPath.Create);
        _clanChoice.AddChild(createPath);

        // Joining: find the clan by its short tag, see it, ask to be let in.
        _clanJoin = new VBoxContainer { Name = "ClanJoin", Visible = false };
        _clanJoin.AddThemeConstantOverride("separation", 8);
        content.AddChild(_clanJoin);
        _clanJoin.AddChild(new Label { Text = "UNISCITI A UN CLAN", ThemeTypeVariation = "SectionTitle" });
        HBoxContainer search = new();
        _clanJoin.AddChild(search);
        // The search field accepts up to 16 characters, the same limit as the tag field in the
        // create view.
        _clanSearchTag = new LineEdit { PlaceholderText = "Tag del clan, per esempio DGW", MaxLength = 16, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        search.AddChild(_clanSearchTag);
        Button searchButton = new() { Name = "ClanSearch", Text = "CERCA" };
        // The tag is trimmed before sending, so "  DGW " searches for "DGW". It travels in the
        // last string slot of the packet, with the id left at 0.
        searchButton.Pressed += () =>
            _networkService.Client.SendClanAction(new ClanActionRequestPacket(ClanAction.QueryClanByTag, 0, string.Empty, string.Empty, _clanSearchTag.Text.Trim()));
        // Pressing Enter in the tag field emits the search button's Pressed signal. It runs the
        // same handler as a click, so the send exists in only one place.
        _clanSearchTag.TextSubmitted += _ => searchButton.EmitSignal(BaseButton.SignalName.Pressed);
        search.AddChild(searchButton);
        PanelContainer found = new() { Name = "ClanFound" };
        _clanJoin.AddChild(found);
        VBoxContainer foundContent = new();
        found.AddChild(foundContent);
        // This label shows a hint until a search result replaces its text; the apply button sits
        // below it in the same box.
        _clanViewed = new Label { Text = "Scrivi il tag di un clan e premi CERCA.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        foundContent.AddChild(_clanViewed);
        AddClanActionButton(foundContent, "CHIEDI DI ENTRARE", ClanAction.Apply);
        // Each view gets its own back link, because ClanBackLink builds a new node on every call.
        _clanJoin.AddChild(ClanBackLink());

        // Founding: a clan name and a short tag of up to sixteen characters.
        _clanCreate = new VBoxContainer { Name = "ClanCreate", Visible = false };
        _clanCreate.AddThemeConstantOverride("separation", 8);
        content.AddChild(_clanCreate);
        _clanCreate.AddChild(new Label { Text = "CREA UN CLAN", ThemeTypeVariation = "SectionTitle" });
        _clanNameInput = new LineEdit { PlaceholderText = "Nome del clan", MaxLength = 64 };
        // Every edit to the name or tag forces a redraw of the clan panel, even though no new
        // server state has arrived. The inputs are capped at 64 and 16 characters.
        _clanNameInput.TextChanged += _ => RefreshClanUi(force: true);
        _clanCreate.AddChild(_clanNameInput);
        _clanTagInput = new LineEdit { PlaceholderText = "Tag (sigla breve)", MaxLength = 16 };
        _clanTagInput.TextChanged += _ => RefreshClanUi(force: true);
        _clanCreate.AddChild(_clanTagInput);
        AddClanActionButton(_clanCreate, "CREA", ClanAction.Create);
        _clanCreate.AddChild(ClanBackLink());

        // Unlike the three path views and the management box, the proposals box is not created
        // hidden.
        _clanPendingBox = new VBoxContainer { Name = "ClanPendingBox" };
        _clanPendingBox.AddThemeConstantOverride("separation", 6);
        content.AddChild(_clanPendingBox);
        _clanPendingBox.AddChild(new Label { Text = "PROPOSTE", ThemeTypeVariation = "TitleLabel" });
        // With ScrollFollowing off, a redraw with new text keeps the reader's scroll position
        // instead of jumping to the end. The width reuses ActionFeedbackWidth.
        _clanPending = new RichTextLabel { CustomMinimumSize = new Vector2(ActionFeedbackWidth, 105), ScrollFollowing = false };
        _clanPendingBox.AddChild(_clanPending);
        _clanProposalPicker = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Picking a different proposal forces a redraw, so the panel is redrawn against the new
        // selection before any of the five proposal buttons is pressed.
        _clanProposalPicker.ItemSelected += _ => RefreshClanUi(force: true);
        _clanPendingBox.AddChild(_clanProposalPicker);
        HFlowContainer proposalActions = new();
        _clanPendingBox.AddChild(proposalActions);
        // One row holds both sides of a proposal: accepting or declining an invitation,
        // withdrawing an application, and approving or rejecting one.
        AddClanActionButton(proposalActions, "ACCETTA", ClanAction.AcceptInvitation);
        AddClanActionButton(proposalActions, "RIFIUTA", ClanAction.DeclineInvitation);
        AddClanActionButton(proposalActions, "RITIRA LA DOMANDA", ClanAction.WithdrawApplication);
        AddClanActionButton(proposalActions, "APPROVA", ClanAction.ApproveApplication);
        AddClanActionButton(proposalActions, "RESPINGI", ClanAction.RejectApplication);

        // The management box starts hidden, like the join and create views.
        _clanManage = new VBoxContainer { Name = "ClanManage", Visible = false };
        _clanManage.AddThemeConstantOverride("separation", 8);
        content.AddChild(_clanManage);
        _clanManage.AddChild(new Label { Text = "MEMBRI", ThemeTypeVariation = "TitleLabel" });
        _clanMembers = new RichTextLabel { CustomMinimumSize = new Vector2(ActionFeedbackWidth, 105), ScrollFollowing = false };
        _clanManage.AddChild(_clanMembers);
        _clanMemberPicker = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // As with proposals, choosing a member forces a redraw before any of the four member
        // actions is used.
        _clanMemberPicker.ItemSelected += _ => RefreshClanUi(force: true);
        _clanManage.AddChild(_clanMemberPicker);
        HFlowContainer memberActions = new();
        _clanManage.AddChild(memberActions);
        AddClanActionButton(memberActions, "ESPELLI", ClanAction.Kick);
        AddClanActionButton(memberActions, "UFFICIALE", ClanAction.PromoteOfficer);
        AddClanActionButton(memberActions, "MEMBRO", ClanAction.DemoteOfficer);
        AddClanActionButton(memberActions, "NUOVA GUIDA", ClanAction.TransferLeadership);
        _clanManage.AddChild(new Label { Text = "INVITA UN PILOTA", ThemeTypeVariation = "TitleLabel" });
        HBoxContainer inviteRow = new();
        _clanManage.AddChild(inviteRow);
        // Nicknames are capped at 32 characters. The Invite and Revoke buttons sit beside this
        // field, and each edit forces a redraw.
        _clanTargetUsername = new LineEdit { PlaceholderText = "Nickname del pilota", MaxLength = 32, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _clanTargetUsername.TextChanged += _ => RefreshClanUi(force: true);
        inviteRow.AddChild(_clanTargetUsername);
        AddClanActionButton(inviteRow, "INVITA", ClanAction.Invite);
        AddClanActionButton(inviteRow, "REVOCA", ClanAction.RevokeInvitation);
        HBoxContainer leaveRow = new();
        _clanManage.AddChild(leaveRow);
        AddClanActionButton(leaveRow, "ESCI DAL CLAN", ClanAction.Leave);
        AddClanActionButton(leaveRow, "SCIOGLI IL CLAN", ClanAction.Disband);

        // Leaving, disbanding and expelling turn fire-red on hover.
        foreach (ClanAction emphatic in new[] { ClanAction.Leave, ClanAction.Disband, ClanAction.Kick })
        {
            // A separate style box is built for each of the three actions inside the loop, with
            // 12-pixel side margins and 6-pixel top and bottom margins.
            StyleBoxFlat fireRed = HudStyle.Slot(HudStyle.Fire);
            fireRed.ContentMarginLeft = fireRed.ContentMarginRight = 12f;
            fireRed.ContentMarginTop = fireRed.ContentMarginBottom = 6f;
            // The lookup throws if the action has no button yet, so this loop has to run after
            // Kick, Leave and Disband are added above.
            _clanActionButtons[emphatic].AddThemeStyleboxOverride("hover", fireRed);
            _clanActionButtons[emphatic].AddThemeColorOverride("font_hover_color", HudStyle.Fire);
        }

        // The amber feedback label is added last, so it sits at the bottom of the scrolled
        // content, below whichever view is showing.
        _clanFeedback = new Label { Name = "ClanFeedback", Text = "", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _clanFeedback.AddThemeColorOverride("font_color", HudStyle.Amber);
        content.AddChild(_clanFeedback);
    }

    /// <summary>
    /// The path leaves the clan version unchanged, so the refresh is forced to redraw the panel.
    /// </summary>
    private void SetClanPath(ClanPath path)
    {
        // The field is written before the refresh so that the redraw reads the new path.
        _clanPath = path;
        RefreshClanUi(force: true);
    }

    /// <summary>
    /// Returns a fresh link on every call, since a Godot node can have only one parent. The join
    /// and create views each hold one, and both lead back to the choice view.
    /// </summary>
    private LinkButton ClanBackLink()
    {
        LinkButton back = new() { Text = "← Torna alle due strade", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        back.Pressed += () => SetClanPath(ClanPath.Choice);
        return back;
    }

    /// <summary>
    /// In the clan vocabulary the reason answers the person who pressed the button:
    /// it never names who took the opposite action (SPEC-0034 Q9).
    /// </summary>
    internal static string ClanResultText(ClanActionResultPacket result)
    {
        // Accepted replies to QueryMyState, QueryClanByTag and QueryClan return empty text: those
        // replies bring state, not a message. Codes not listed fall back to the generic server
        // error.
        return result.Code switch
        {
            ClanResultCode.Accepted => result.Action switch
            {
                ClanAction.Create => "Clan creato.",
                ClanAction.Apply => "Domanda inviata: aspetta la risposta del clan.",
                ClanAction.AcceptInvitation => "Benvenuto nel clan.",
                ClanAction.Leave => "Sei uscito dal clan.",
                ClanAction.Disband => "Clan sciolto.",
                ClanAction.QueryMyState or ClanAction.QueryClanByTag or ClanAction.QueryClan => string.Empty,
                _ => "Fatto.",
            },
            ClanResultCode.NotFound => "Nessun clan con quel tag.",
            ClanResultCode.NameOrTagTaken => "Nome o tag già usati da un altro clan.",
            ClanResultCode.AlreadyMember => "Fai già parte di un clan.",
            ClanResultCode.Full => "Il clan è al completo.",
            ClanResultCode.AlreadyPending => "C'è già una richiesta in attesa.",
            ClanResultCode.NoPendingRequest => "Non c'è nessuna richiesta da gestire.",
            ClanResultCode.NotAllowed => "Il tuo ruolo non lo permette.",
            ClanResultCode.RateLimited => "Troppe richieste: riprova fra poco.",
            ClanResultCode.InvalidRequest => "Richiesta non valida: controlla i campi.",
            _ => "Errore del server: riprova.",
        };
    }

    private void CreateSettingsPanel(string settingsPath = "user://torvaria_settings.cfg")
    {
        // If the load fails, this ConfigFile stays empty.
        ConfigFile config = new();
        // Only the missile flag is under the if. The auto-weave and auto-refine reads run either
        // way, and on an empty ConfigFile GetValue returns their false defaults.
        if (config.Load(settingsPath) == Error.Ok)
            _automaticMissileLaunchEnabled = config.GetValue("combat", "automatic_missiles", false).AsBool();
        _autoWeaveEnabled = config.GetValue("combat", "auto_weave", false).AsBool();
        _autoRefineEnabled = config.GetValue("combat", "auto_refine", false).AsBool();
        _settingsPanel = new PanelContainer { Name = "CombatSettingsPanel", MouseFilter = MouseFilterEnum.Stop, Visible = false };
        AddChild(_settingsPanel);
        VBoxContainer content = new();
        _settingsPanel.AddChild(content);

        // On touch devices the command pad can be repositioned: placement stays open until the
        // player confirms the exact layout, then the same settings cover remains usable.
        if (IsMobileLayout)
        {
            content.AddChild(new Label { Text = "COMANDI", ThemeTypeVariation = "TitleLabel" });
            // FocusMode None stops this button from taking keyboard focus; the touch-sized minimum
            // height matches the clan path buttons.
            Button editMobilePad = new()
            {
                Name = "EditMobilePad",
                Text = "Modifica comandi",
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0, MobileTouchSide),
            };
            editMobilePad.Pressed += BeginMobilePadEditing;
            content.AddChild(editMobilePad);
            content.AddChild(new HSeparator());
        }

        content.AddChild(new Label { Text = "IMPOSTAZIONI COMBATTIMENTO", ThemeTypeVariation = "TitleLabel" });
        CheckButton automaticMissiles = new() { Text = "Lancio automatico razzi durante il fuoco laser" };
        // Each toggle starts from the loaded value. ButtonPressed is set before Toggled is
        // subscribed, so the handler does not run for this initial value.
        automaticMissiles.ButtonPressed = _automaticMissileLaunchEnabled;
        // The handler reloads the file before writing so that keys saved by the other handlers
        // survive. The Load result is ignored, so a missing file starts empty and Save creates it.
        // A failed save only pushes a warning; the field keeps the new value either way.
        automaticMissiles.Toggled += enabled =>
        {
            _automaticMissileLaunchEnabled = enabled;
            ConfigFile config = new();
            config.Load(settingsPath);
            config.SetValue("combat", "automatic_missiles", enabled);
            if (config.Save(settingsPath) != Error.Ok)
                GD.PushWarning("Impossibile salvare l'impostazione razzi.");
        };
        content.AddChild(automaticMissiles);
        CheckButton autoWeave = new() { Text = "Auto-Weave QC-4 + NV-6 (burst ogni 3 s)" };
        autoWeave.ButtonPressed = _autoWeaveEnabled;
        // Besides storing the choice, auto-weave sends the new value to the server before the file
        // is written.
        autoWeave.Toggled += enabled =>
        {
            _autoWeaveEnabled = enabled;
            _networkService.Client.SendAutoWeaveRequest(enabled);
            ConfigFile config = new();
            config.Load(settingsPath);
            config.SetValue("combat", "auto_weave", enabled);
            if (config.Save(settingsPath) != Error.Ok)
                GD.PushWarning("Impossibile salvare Auto-Weave.");
        };
        content.AddChild(autoWeave);
        CheckButton autoRefine = new()
        {
            Name = "AutoRefineToggle",
            Text = "Raffinazione automatica: riaccende la carica scaduta con la stiva",
            ButtonPressed = _autoRefineEnabled,
        };
        autoRefine.Toggled += enabled =>
        {
            _autoRefineEnabled = enabled;
            // Because of the null-conditional, the field and the file are still updated when there
            // is no network service.
            _networkService?.Client.SendAutoRefineRequest(enabled);
            ConfigFile config = new();
            config.Load(settingsPath);
            config.SetValue("combat", "auto_refine", enabled);
            if (config.Save(settingsPath) != Error.Ok)
                GD.PushWarning("Impossibile salvare la raffinazione automatica.");
        };
        content.AddChild(autoRefine);
        content.AddChild(new Label
        {
            Text = "Usa munizioni; il server decide il lancio e il danno.",
            ThemeTypeVariation = "SecondaryLabel",
        });

        // Both helpers receive the same settings path, so graphics and audio choices are stored in
        // the same file as the combat flags.
        AddGraphicsChoices(content, settingsPath);
        AddVolumeSliders(content, settingsPath);
    }

    private static void AddGraphicsChoices(VBoxContainer content, string settingsPath)
    {
        content.AddChild(new HSeparator());
        content.AddChild(new Label { Text = "GRAFICA", ThemeTypeVariation = "TitleLabel" });
        HBoxContainer row = new();
        // The 96-pixel label width matches the volume row labels, so the graphics and audio
        // sections line up.
        row.AddChild(new Label { Text = "Fotogrammi", CustomMinimumSize = new Vector2(96, 0) });
        OptionButton rate = new()
        {
            Name = "FrameRateChoice",
            FocusMode = FocusModeEnum.None, // never steal terminal keystrokes
            CustomMinimumSize = new Vector2(180, 0),
            TooltipText = "Tetto dei fotogrammi al secondo: più basso, meno lavoro per la scheda video.",
        };
        // Each item is added with an id equal to its index, so the selected index and the id
        // always match. The loop bound comes from Choices, while the text comes from Labels.
        for (int index = 0; index < FrameRateLimit.Choices.Length; index++)
            rate.AddItem(FrameRateLimit.Labels[index], index);
        // Load returns an index into the same list. Picking an item saves that index at once, with
        // no confirm step.
        rate.Selected = FrameRateLimit.Load(settingsPath);
        rate.ItemSelected += choice => FrameRateLimit.Save(settingsPath, (int)choice);
        row.AddChild(rate);
        content.AddChild(row);
    }

    private void AddVolumeSliders(VBoxContainer content, string settingsPath)
    {
        GameAudio audio = GameAudio.Instance;
        // Volumes are loaded from the settings file before any slider reads its starting value
        // below.
        audio.LoadVolumes(settingsPath);
        content.AddChild(new HSeparator());
        content.AddChild(new Label { Text = "AUDIO", ThemeTypeVariation = "TitleLabel" });
        // There is one row per bus in VolumeBuses: a name label, a slider and a percentage
        // readout.
        foreach (string bus in GameAudio.VolumeBuses)
        {
            HBoxContainer row = new();
            Label label = new() { Text = GameAudio.BusLabel(bus), CustomMinimumSize = new Vector2(96, 0) };
            Label value = new()
            {
                Text = $"{audio.VolumePercent(bus):0}%",
                CustomMinimumSize = new Vector2(44, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                LabelSettings = HudStyle.Numbers(HudFontSize),
            };
            // The range is 0 to 100 in steps of 5. The starting Value is set before ValueChanged
            // is subscribed, so building the row changes no volume.
            HSlider slider = new()
            {
                Name = $"{bus}VolumeSlider",
                MinValue = 0,
                MaxValue = 100,
                Step = 5,
                Value = audio.VolumePercent(bus),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(160, 0),
                FocusMode = FocusModeEnum.None, // never steal terminal keystrokes
            };
            // Every change applies the volume at once and rewrites the readout, rounded to a whole
            // percent; for example, 45 shows "45%".
            slider.ValueChanged += percent =>
            {
                audio.SetVolumePercent(bus, (float)percent);
                value.Text = $"{percent:0}%";
            };
            // Drag the thumb to hear it; release to keep it.
            slider.DragEnded += _ => audio.SaveVolume(settingsPath, bus);
            row.AddChild(label);
            row.AddChild(slider);
            row.AddChild(value);
            content.AddChild(row);
        }
    }

    // Screen-only overrides so the description layout can be exercised headlessly (see
    // HudChromeFitProbe); the runtime path always uses the platform flags above.
    internal static bool? MobileLayoutForProbes { get; set; }
    /// <summary>
    /// This is the safe-area counterpart of the layout override above, used by the same probe runs.
    /// </summary>
    internal static MobileDisplay.Insets? SafeInsetsForProbes { get; set; }
}
