/*
 * Picks the 3D mesh for the player's ship by ship type and derives that mesh's muzzle point, yaw
 * offset and exhaust placement, and builds the death, refinery, chat and group panels of the
 * post-login screen. Meshes for types other than Dart, Titan and Raptor are loaded on demand into
 * _hullMeshes. The muzzle, yaw and exhaust helpers recognise a mesh by reference identity against
 * the preloaded fields and that cache. Exhausts are cached per mesh in _meshExhausts. Each panel's
 * buttons and view events are wired directly to requests on _networkService.Client.
 */
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    /// <summary>
    /// Returns the mesh unchanged unless it is an ArrayMesh whose first surface has a
    /// StandardMaterial3D. Otherwise the edit goes onto a duplicated material set on a duplicated
    /// mesh, so the mesh passed in and its material are not modified. An albedo above 1 brightens
    /// the surface: a 0.4 texel channel becomes 0.72.
    /// </summary>
    private static Mesh? PrepareStealtherMesh(Mesh? mesh)
    {
        if (mesh is not ArrayMesh array || array.GetSurfaceCount() == 0 ||
            array.SurfaceGetMaterial(0) is not StandardMaterial3D source)
        {
            return mesh;
        }

        var tinted = (ArrayMesh)array.Duplicate();
        var liftedMaterial = (StandardMaterial3D)source.Duplicate();
        liftedMaterial.Metallic = 0f;
        liftedMaterial.AlbedoColor = new Color(1.8f, 1.8f, 1.8f, 1f);
        tinted.SurfaceSetMaterial(0, liftedMaterial);
        return tinted;
    }

    /// <summary>
    /// Dart, Titan and Raptor use preloaded fields. Any other type is loaded once through
    /// ModelCatalog and cached. When there is no model, the result falls back to _remotePlayerMesh.
    /// </summary>
    private Mesh GetPlayerShipMesh(ShipType shipType)
    {
        switch (shipType)
        {
            case ShipType.Dart:
                return _dartMesh ?? _remotePlayerMesh;
            case ShipType.Titan:
                return _titanMesh ?? _remotePlayerMesh;
            case ShipType.Raptor:
                return _stealtherMesh ?? _remotePlayerMesh;
        }

        // The load result is cached even when it is null, so a failed load is not retried and
        // every later call falls back to _remotePlayerMesh.
        if (!_hullMeshes.TryGetValue(shipType, out var mesh))
        {
            mesh = ModelCatalog.LoadMesh(ModelCatalog.Ship(shipType));
            _hullMeshes[shipType] = mesh;
        }

        return mesh ?? _remotePlayerMesh;
    }

    /// <summary>
    /// Reverse lookup that scans the hull cache for this exact instance. The preloaded Dart, Titan
    /// and Raptor fields are not searched, so those meshes get null unless the same instance also
    /// sits in the cache.
    /// </summary>
    private Vector3? ShipMuzzleOf(Mesh? mesh)
    {
        if (mesh is null)
        {
            return null;
        }

        foreach (var entry in _hullMeshes)
        {
            if (ReferenceEquals(entry.Value, mesh))
            {
                return ShipMuzzle.TryGet(entry.Key, out var offset) ? offset : null;
            }
        }

        return null;
    }

    /// <summary>
    /// True for the three preloaded meshes or any cached hull mesh. The _remotePlayerMesh fallback
    /// counts only if it is the same instance as one of these.
    /// </summary>
    private bool UsesImportedPlayerShipMesh(Mesh? mesh) =>
        mesh is not null
        && (ReferenceEquals(mesh, _dartMesh)
            || ReferenceEquals(mesh, _titanMesh)
            || ReferenceEquals(mesh, _stealtherMesh)
            || _hullMeshes.ContainsValue(mesh));

    /// <summary>
    /// Imported meshes share ImportedShipYawOffset, and the Dart mesh adds its model's own
    /// correction on top. Any other mesh gets 0.
    /// </summary>
    private float PlayerShipYawOffset(Mesh? mesh) =>
        UsesImportedPlayerShipMesh(mesh)
            ? ImportedShipYawOffset + (ReferenceEquals(mesh, _dartMesh) ? ModelCatalog.YawCorrection("Ships/Dart/Dart.glb") : 0f)
            : 0f;

    /// <summary>
    /// Returns null for non-imported meshes, which also guarantees the non-null mesh that the later
    /// mesh! uses rely on. The exhaust is computed once per mesh instance, then served from
    /// _meshExhausts.
    /// </summary>
    private ShipExhaust? PlayerShipExhaust(Mesh? mesh)
    {
        if (!UsesImportedPlayerShipMesh(mesh))
        {
            return null;
        }

        if (_meshExhausts.TryGetValue(mesh!, out ShipExhaust? existing))
        {
            return existing;
        }

        ShipType? shipType = mesh == _dartMesh
            ? ShipType.Dart
            : mesh == _stealtherMesh
                ? ShipType.Raptor
                : mesh == _titanMesh
                    ? ShipType.Titan
                    : (ShipType?)null;
        if (shipType is null)
        {
            foreach (KeyValuePair<ShipType, Mesh> candidate in _hullMeshes)
            {
                if (ReferenceEquals(candidate.Value, mesh))
                {
                    shipType = candidate.Key;
                    break;
                }
            }
        }

        // When the type is unknown or ShipExhaust.For gives null, the exhaust is derived from the
        // mesh's bounding box with Vector3.Right as the axis argument.
        ShipExhaust exhaust = (shipType is { } kind ? ShipExhaust.For(kind) : null)
            ?? ShipExhaust.AtTail(mesh!.GetAabb(), Vector3.Right);
        _meshExhausts[mesh!] = exhaust;
        return exhaust;
    }

    /// <summary>
    /// The panel starts hidden and stops mouse input from reaching controls behind it. The Center
    /// preset is applied after AddChild, and growing both ways keeps the panel centred as its
    /// content widens it past 320.
    /// </summary>
    private void CreateDeathPanel()
    {
        _deathPanel = new PanelContainer
        {
            Name = "DeathPanel",
            MouseFilter = MouseFilterEnum.Stop,
            Visible = false,
            CustomMinimumSize = new Vector2(320, 0),
        };
        AddChild(_deathPanel);
        _deathPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        _deathPanel.GrowHorizontal = GrowDirection.Both;
        _deathPanel.GrowVertical = GrowDirection.Both;

        var margin = new MarginContainer();
        // Sets an 18 px margin on all four sides.
        foreach (var side in new[] { "left", "right", "top", "bottom" })
        {
            margin.AddThemeConstantOverride($"margin_{side}", 18);
        }

        _deathPanel.AddChild(margin);
        var content = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        content.AddThemeConstantOverride("separation", 12);
        margin.AddChild(content);

        var title = new Label
        {
            Text = "Nave distrutta",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        title.AddThemeFontSizeOverride("font_size", 26);
        content.AddChild(title);

        _deathStatusLabel = new Label
        {
            Text = DeathIdleText,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        content.AddChild(_deathStatusLabel);

        _respawnButton = new Button
        {
            Name = "RespawnButton",
            Text = RespawnButtonText,
            CustomMinimumSize = new Vector2(0, 48),
        };
        // The button only sends the request. Panel visibility and button state come from
        // RefreshDeathPanel on a later refresh.
        _respawnButton.Pressed += () => _networkService.Client.SendRespawnRequest();
        content.AddChild(_respawnButton);
    }

    /// <summary>
    /// Visible only while the client is in the world and the local ship is destroyed. When hidden
    /// it returns early and leaves the label and button untouched.
    /// </summary>
    private void RefreshDeathPanel(NetworkClient client)
    {
        bool destroyed = client.IsInWorld && client.IsLocalShipDestroyed;
        _deathPanel.Visible = destroyed;
        if (!destroyed)
        {
            return;
        }

        // RespawnButtonView sets the button and label from the client's state, given the rift hint
        // and the idle text.
        RespawnButtonView.Refresh(
            _respawnButton,
            _deathStatusLabel,
            client,
            RiftDeathHint(client),
            DeathIdleText);
    }

    /// <summary>
    /// The tree's refine and sell events and the pieces view's load events are each forwarded
    /// unchanged to one client send.
    /// </summary>
    private void CreateRefineryPanel()
    {
        _refineryPanel = new PanelContainer
        {
            Name = "RefineryPanel",
            OffsetLeft = 20, OffsetRight = 380, OffsetTop = 60, OffsetBottom = 310,
            MouseFilter = MouseFilterEnum.Stop,
            Visible = false,
        };
        AddChild(_refineryPanel);
        _refineryTree = new RefineryTreeView();
        _refineryTree.RefineRequested += recipe => _networkService.Client.SendResourceRefineRequest(recipe);
        _refineryTree.SellRequested += (ferrite, silicium, cobalt) => _networkService.Client.SendOreSale(ferrite, silicium, cobalt);
        _refinementPieces = new RefinementPiecesView();
        _refinementPieces.LoadRequested += (piece, mineral, quantity) =>
            _networkService.Client.SendRefinementLoad(piece, mineral, quantity);
        // Two labelled columns that flow, wrapping at the panel width.
        if (IsMobileLayout)
        {
            // The mobile layout uses a fixed horizontal row and an empty stylebox, so the panel
            // draws no background. It returns early so the flow layout below is not also built.
            var row = new HBoxContainer { Name = "CargoColumns" };
            row.AddThemeConstantOverride("separation", 12);
            row.AddChild(_refineryTree);
            row.AddChild(_refinementPieces);
            _refineryPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
            _refineryPanel.AddChild(row);
            return;
        }

        // Both layouts give the container the same name, CargoColumns.
        var flow = new HFlowContainer { Name = "CargoColumns" };
        flow.AddThemeConstantOverride("h_separation", 16);
        flow.AddThemeConstantOverride("v_separation", 16);
        flow.AddChild(_refineryTree);
        flow.AddChild(_refinementPieces);
        _refineryPanel.AddChild(flow);
    }

    /// <summary>
    /// Builds the chat panel hidden. The picker, history button, input and send button drive all
    /// sends.
    /// </summary>
    private void CreateChatPanel()
    {
        _chatPanel = new PanelContainer
        {
            Name = "ChatPanel",
            OffsetLeft = 20, OffsetRight = 390, OffsetTop = 60, OffsetBottom = 295,
            MouseFilter = MouseFilterEnum.Stop,
            Visible = false,
        };
        AddChild(_chatPanel);

        var column = new VBoxContainer();
        _chatPanel.AddChild(column);

        var header = new HBoxContainer();
        column.AddChild(header);
        header.AddChild(new Label { Text = "CHAT", ThemeTypeVariation = "TitleLabel" });

        _chatChannelPicker = new OptionButton();
        // The picker ids are 1 to 4 for the standard channels, then the group and clan constants.
        // Selected = 0 picks the first item, Globale.
        _chatChannelPicker.AddItem("Globale", 1);
        _chatChannelPicker.AddItem("Fazione", 2);
        _chatChannelPicker.AddItem("Settore", 3);
        _chatChannelPicker.AddItem("Sistema", 4);
        _chatChannelPicker.AddItem("Gruppo", GroupChatPickerId);
        _chatChannelPicker.AddItem("Clan", ClanChatPickerId);
        _chatChannelPicker.Selected = 0;
        _chatChannelPicker.ItemSelected += OnChatChannelSelected;
        header.AddChild(_chatChannelPicker);

        var historyButton = new Button { Text = "Cronologia" };
        // History requests follow the current picker choice. Group and clan have their own
        // requests, and every other choice passes the selected channel.
        historyButton.Pressed += () =>
        {
            if (IsGroupChatSelected()) _networkService.Client.SendGroupChatHistoryRequest();
            else if (IsClanChatSelected()) _networkService.Client.SendClanChatHistoryRequest();
            else _networkService.Client.SendChatHistoryRequest(GetSelectedChatChannel());
        };
        header.AddChild(historyButton);

        _chatMessages = new RichTextLabel
        {
            CustomMinimumSize = new Vector2(340, 125),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ScrollFollowing = true,
        };
        column.AddChild(_chatMessages);

        var entry = new HBoxContainer();
        column.AddChild(entry);
        _chatInput = new LineEdit
        {
            PlaceholderText = "Messaggio (max 256 byte UTF-8)",
            MaxLength = 256,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Pressing Enter goes through OnChatSubmitted, and the Invia button calls TrySendChatLine
        // directly.
        _chatInput.TextSubmitted += OnChatSubmitted;
        entry.AddChild(_chatInput);

        _chatSendButton = new Button { Text = "Invia" };
        _chatSendButton.Pressed += () => TrySendChatLine();
        entry.AddChild(_chatSendButton);

        _chatFeedback = new Label { Text = "" };
        column.AddChild(_chatFeedback);
    }

    private void CreateGroupPanel()
    {
        // The view is initialised with the client before it joins the scene tree.
        _groupPanel = new GroupPanelView();
        _groupPanel.Initialize(_networkService.Client);
        AddChild(_groupPanel);
    }
}
