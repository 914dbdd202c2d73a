/*
 * The shell bar's one row: the player's identity on the left, the navigation (home and the two
 * mode groups) centred in the space between, the resources and the connection line on the right.
 * The navigation scrolls sideways when the window is too narrow for every tab.
 * It stops the mouse, so a click beside a button of the bar never reaches the screen behind it.
 */
using Godot;

namespace Forteresse.Client;

/// <summary>La rangée de la barre du haut : identité, navigation, ressources.</summary>
public partial class TopBarRow : HBoxContainer
{
    public TopBarRow() { }

    public TopBarRow(Control identity, Control navigation, Control resources)
    {
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeConstantOverride("separation", 12);
        identity.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        navigation.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        resources.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddChild(identity);
        // Les quatorze onglets dépassent une fenêtre de 1152 px : ils défilent au lieu de sortir de l'écran.
        var scroll = new ScrollContainer { VerticalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(navigation);
        AddChild(scroll);
        AddChild(resources);
    }
}
