using System;
using System.Collections.Generic;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Riquadro di statistica: un titolo con l'icona della categoria e le righe etichetta/valore su due colonne,
/// come nel riferimento Statistiche (Nave, Pilota, Onore, Combattimento). Le righe si passano dall'esterno a
/// ogni aggiornamento.
/// </summary>
internal sealed partial class StatCard : PanelContainer
{
    private readonly GridContainer _rows;
    private readonly TextureRect _icon;
    private readonly Label _note;

    // I valori normalmente sono allineati a destra; con ValuesLeft stanno a sinistra, accanto all'etichetta.
    public bool ValuesLeft { get; set; }

    /// <summary>Contenuto facoltativo sotto il titolo, nascosto finché non serve.</summary>
    public VBoxContainer Body { get; }

    /// <summary>
    /// A null icon leaves the icon slot hidden. The title is upper-cased with invariant casing, so
    /// the result does not depend on the current culture.
    /// </summary>
    public StatCard(string name, string title, Texture2D icon = null)
    {
        Name = name;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        VBoxContainer box = new() { Name = "Column" };
        box.AddThemeConstantOverride("separation", 6);
        AddChild(box);

        HBoxContainer header = new() { Name = "Header" };
        header.AddThemeConstantOverride("separation", 8);
        box.AddChild(header);
        _icon = new TextureRect
        {
            Name = "Icon",
            Texture = icon,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(24, 24),
            Visible = icon != null,
        };
        header.AddChild(_icon);

        Label heading = new()
        {
            Name = "Title",
            Text = title.ToUpperInvariant(),
            ThemeTypeVariation = "SectionTitle",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        heading.AddThemeFontSizeOverride("font_size", 16);
        header.AddChild(heading);

        box.AddChild(new HSeparator());

        // Figli opzionali di un riquadro, appesi e riempiti dall'esterno; per impostazione predefinita non
        // hanno effetto né spazio finché Visible è false.
        Body = new VBoxContainer { Name = "Body", Visible = false };
        Body.AddThemeConstantOverride("separation", 6);
        box.AddChild(Body);

        // Two columns make each label/value pair one visual row. SetRows and ValueOf rely on the
        // children alternating: label at even index, value at odd.
        _rows = new GridContainer { Name = "Rows", Columns = 2 };
        _rows.AddThemeConstantOverride("h_separation", 16);
        _rows.AddThemeConstantOverride("v_separation", 4);
        box.AddChild(_rows);

        _note = new Label
        {
            Name = "Note",
            ThemeTypeVariation = "SecondaryLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false,
        };
        _note.AddThemeFontSizeOverride("font_size", 13);
        box.AddChild(_note);
    }

    public void SetNote(string text)
    {
        // La riga resta solo finché c'è un avviso da dare.
        _note.Visible = !string.IsNullOrEmpty(text);
        // Null text hides the note and is stored as an empty string; unchanged text is not
        // reassigned.
        if (_note.Text != text)
        {
            _note.Text = text ?? string.Empty;
        }
    }

    public void SetIcon(Texture2D texture)
    {
        _icon.Texture = texture;
        // Hiding it on null keeps an empty 24-pixel slot out of the header.
        _icon.Visible = texture != null;
    }

    /// <summary>
    /// Label pairs are added as needed but never removed. ValuesLeft only affects value labels
    /// created after it is set; existing ones keep their alignment.
    /// </summary>
    public void SetRows(IReadOnlyList<(string Label, string Value)> rows)
    {
        // Le righe si riusano: il pannello si aggiorna spesso e ricreare le etichette a ogni pacchetto non serve.
        while (_rows.GetChildCount() < rows.Count * 2)
        {
            _rows.AddChild(new Label { ThemeTypeVariation = "SecondaryLabel", VerticalAlignment = VerticalAlignment.Top });
            Label valueLabel = new Label
            {
                HorizontalAlignment = ValuesLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(90, 0),
            };
            valueLabel.AddThemeFontOverride("font", InterfaceTheme.BoldFont);
            _rows.AddChild(valueLabel);
        }

        // Walks every existing pair rather than just rows.Count, so pairs left from a longer
        // earlier call are hidden: four rows followed by three hides the fourth pair.
        for (int i = 0; i < _rows.GetChildCount() / 2; i++)
        {
            bool shown = i < rows.Count;
            Label label = _rows.GetChild<Label>(2 * i);
            Label value = _rows.GetChild<Label>(2 * i + 1);
            label.Visible = value.Visible = shown;
            if (!shown)
            {
                continue;
            }
            if (label.Text != rows[i].Label)
            {
                label.Text = rows[i].Label;
            }
            if (value.Text != rows[i].Value)
            {
                value.Text = rows[i].Value;
            }
        }
    }

    /// <summary>
    /// Valore della riga con l'etichetta data, oppure null se non è visibile.
    /// </summary>
    internal string ValueOf(string label)
    {
        // Steps one pair at a time. Hidden pairs are skipped, so leftover text from a longer
        // earlier update is never returned. With duplicate labels the first visible one wins.
        for (int i = 0; i + 1 < _rows.GetChildCount(); i += 2)
        {
            Label row = _rows.GetChild<Label>(i);
            if (row is not null && row.Visible && row.Text == label)
            {
                return _rows.GetChild<Label>(i + 1).Text;
            }
        }
        return null;
    }

    /// <summary>
    /// Due riquadri per riga se la larghezza arriva a 640, altrimenti uno sotto l'altro.
    /// </summary>
    public static void FitColumns(GridContainer cards, float width) => cards.Columns = width >= 640f ? 2 : 1;
}
