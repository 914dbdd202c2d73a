/*
 * The body of every menu screen, inside the shell's scroll area. A plain Control gives its parent
 * no minimum size, so the scroll area would never scroll: this one asks for the room its children
 * need, each child's minimum size plus the offsets that place it (ShellScreen.Place anchors them
 * full-rect with insets, a footer is anchored to the bottom edge), and updates it when a child's
 * minimum size changes.
 */
using System;
using Godot;

namespace Forteresse.Client;

/// <summary>Corps défilant d'un écran : assez grand pour ses enfants, jamais moins que la fenêtre.</summary>
public partial class ScrollBody : Control
{
    public ScrollBody()
    {
        ChildEnteredTree += node =>
        {
            if (node is Control c && c.GetParent() == this) c.MinimumSizeChanged += UpdateMinimumSize;
            UpdateMinimumSize();
        };
    }

    public override Vector2 _GetMinimumSize()
    {
        var size = Vector2.Zero;
        foreach (var node in GetChildren())
            if (node is Control { Visible: true } c)
            {
                var min = c.GetCombinedMinimumSize();
                size.X = Math.Max(size.X, Need(c.AnchorLeft, c.AnchorRight, c.OffsetLeft, c.OffsetRight, min.X));
                size.Y = Math.Max(size.Y, Need(c.AnchorTop, c.AnchorBottom, c.OffsetTop, c.OffsetBottom, min.Y));
            }
        return size;
    }

    /// <summary>Taille du parent pour qu'un enfant ancré tienne sa taille minimale sur un axe :
    /// étiré entre ses ancres, il lui faut ses marges en plus ; ancré au bord de fin, son décalage
    /// (négatif) ; au bord de début, son décalage plus sa taille.</summary>
    private static float Need(float anchor0, float anchor1, float offset0, float offset1, float min) =>
        anchor1 > anchor0 ? (min + offset0 - offset1) / (anchor1 - anchor0)
        : anchor0 >= 1f ? -offset0
        : offset0 + min;
}
