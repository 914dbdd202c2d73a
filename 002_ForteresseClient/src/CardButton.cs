/*
 * A clickable card around any content: the content sits inside a margin, the card draws its frame
 * (Ui.CardStyle, lit when Selected) under it, and a left press raises Clicked, or DoubleClicked on
 * the second press of a double click, as ItemCell does. A Dimmed card is drawn faded but stays
 * clickable: its callers decide what a click on a locked card does.
 */
using System;
using Godot;

namespace Forteresse.Client;

/// <summary>Carte cliquable qui encadre un contenu ; bordure rouge quand elle est choisie,
/// estompée quand elle est verrouillée.</summary>
public partial class CardButton : MarginContainer
{
    private bool _selected, _dimmed;

    public event Action? Clicked;
    public event Action? DoubleClicked;

    /// <summary>La carte choisie : cadre rouge.</summary>
    public bool Selected
    {
        get => _selected;
        set { _selected = value; QueueRedraw(); }
    }

    /// <summary>Carte estompée (verrouillée, indisponible), toujours cliquable.</summary>
    public bool Dimmed
    {
        get => _dimmed;
        set { _dimmed = value; Modulate = new Color(1, 1, 1, value ? 0.55f : 1f); }
    }

    public CardButton() { }

    /// <summary>Le contenu est placé dans la carte ; <paramref name="clicked"/>, s'il est donné,
    /// répond au clic.</summary>
    public CardButton(Control content, Action? clicked = null)
    {
        foreach (var side in new[] { "left", "right" }) AddThemeConstantOverride("margin_" + side, 12);
        foreach (var side in new[] { "top", "bottom" }) AddThemeConstantOverride("margin_" + side, 8);
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        AddChild(content);
        if (clicked is not null) Clicked += clicked;
    }

    public override void _Draw() => DrawStyleBox(Ui.CardStyle(_selected), new Rect2(Vector2.Zero, Size));

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            // Godot marks only the second press of a pair as a double click, so the first press
            // has already raised Clicked.
            if (b.DoubleClick) DoubleClicked?.Invoke();
            else Clicked?.Invoke();
            AcceptEvent();
        }
    }
}
