/*
 * Draws one inventory cell and turns left clicks into events. The constructor fixes the item
 * definition and slot. The flags and owned item set later are read only by _Draw, which paints in
 * this order: background, icon or slot glyph, border, worn and new marks, then socket dots and the
 * upgrade label.
 */
using System;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Godot;

namespace Forteresse.Client;

/// <summary>Une case d'un objet de l'inventaire : carré teinté à la couleur de rareté des
/// matériaux, icône taillée du slot, bordure épaisse quand elle est sélectionnée, points de percer
/// le long du bas (pleins pour gravés, creux pour libres), amélioration en haut à droite.
/// Tient la forme du paperdoll comme celle du stockage.</summary>
public partial class ItemCell : Control
{
    private readonly ItemDef? _def;
    private readonly string _slot = "";

    public event Action? Clicked;
    public event Action? DoubleClicked;

    public bool Selected { get; set; }
    public bool Equipped { get; set; }
    public bool New { get; set; }
    public OwnedItem? Owned { get; set; }

    /// <summary>
    /// Leaves no definition and an empty slot name, so only the dark background and thin border get
    /// painted.
    /// </summary>
    public ItemCell() { }

    public ItemCell(ItemDef? def, string slot, Vector2 size)
    {
        _def = def;
        // The definition's own slot takes precedence, so the slot argument only matters for empty
        // cells.
        _slot = def?.Slot ?? slot;
        CustomMinimumSize = size;
        MouseFilter = MouseFilterEnum.Stop;   // l'overlay : tout clic tombe sur nous
        if (def is not null) MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    public static Color RarityColor(ItemDef def)
        => Color.FromHtml(GameContent.Current.Inventory.RarityOf(def.Rarity).Color);

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        var accent = _def is null ? Ui.Frame : RarityColor(_def);

        // Fond : rareté très sombre pour les objets, pierre pour les cases vides.
        DrawRect(rect, _def is null ? new Color(0.06f, 0.05f, 0.05f, 1f) : new Color(accent.Darkened(0.82f), 1f), true);
        if (_def is not null)
            DrawRect(new Rect2(0, Size.Y * 0.55f, Size.X, Size.Y * 0.45f), new Color(accent, 0.12f), true)   // pied rougeoyant
                ;

        // Icône taillée du slot, posée au centre.
        var bias = Size.X * 0.18f;
        // Without an icon the slot glyph is painted instead, in a lightened accent for items and
        // in grey for empty slots.
        var iconTex = _def is null ? null : Visuals.Icon("objets", _def.Id);
        if (iconTex is not null)
            Visuals.DrawIcon(this, iconTex, rect.Grow(-Size.X * 0.10f));
        else if (_def is not null || _slot.Length > 0)
            Glyph.Paint(this, Glyph.ForSlot(_slot), rect.Grow(-bias),
                _def is null ? new Color(0.25f, 0.21f, 0.19f, 1f) : accent.Lightened(0.15f));

        // Bordure.
        DrawRect(rect.Grow(-1), Selected ? Ui.BloodBright : accent,
            false, Selected ? 3 : (_def is null ? 1 : 2));

        // Porté : marque en coin. Nouveau : petit point rouge.
        if (Equipped) DrawColoredPolygon(new[] { new Vector2(0, 0), new Vector2(14, 0), new Vector2(0, 14) }, Ui.Gold);
        if (New) DrawCircle(new Vector2(Size.X - 7, 7), 4f, Ui.BloodBright);

        // Points de percer le long du bas, pleins pour les gravés.
        if (Owned is not null)
        {
            int total = Owned.Sockets;
            // Max(1, total) avoids dividing by zero when there are no sockets. For example, a
            // width of 64 with 3 sockets gives a spacing of min(10, 56/3) = 10 and a startX of (64
            // - 20) / 2 = 22, so the dots sit at 22, 32 and 42.
            float spacing = Mathf.Min(10f, (Size.X - 8) / Mathf.Max(1, total));
            float startX = (Size.X - spacing * (total - 1)) / 2f;
            for (int i = 0; i < total; i++)
            {
                var p = new Vector2(startX + i * spacing, Size.Y - 6);
                var col = Forge.Color(Owned.SocketColorAt(i))?.Color is { } c ? Color.FromHtml(c) : new Color(0.7f, 0.65f, 0.6f, 0.8f);
                // Only a socket whose rune is found gets a filled dot. The ring is always drawn,
                // in the socket colour or in a grey fallback.
                if (GameContent.Current.Runes.TryGetValue(Owned.RuneAt(i), out var rune))
                    DrawCircle(p, 3.2f, Color.FromHtml(rune.Color));
                DrawArc(p, 3.6f, 0, Mathf.Tau, 12, col, 1.4f);
            }
            if (Owned.Upgrade > 0)
                DrawString(ThemeDB.FallbackFont, new Vector2(Size.X - 22, 14), $"+{Owned.Upgrade}",
                    HorizontalAlignment.Right, 18, 11, Ui.Gold);
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            // Godot marks only the second press of a pair as a double click, so the first press
            // has already raised Clicked.
            if (b.DoubleClick) DoubleClicked?.Invoke();
            else Clicked?.Invoke();
            // Accepting the event stops the left press from reaching controls behind the cell.
            AcceptEvent();
        }
    }
}
