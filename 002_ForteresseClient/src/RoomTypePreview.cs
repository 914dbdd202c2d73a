/*
 * Draws a fixed top view of a room type, scaled to the control. Each hex in a radius-9 disc around
 * the centre is painted gold if it is a held cell, light floor if walkable, dark stone if it
 * touches a walkable cell, and is left blank otherwise. Exit rooms also get an orange disc on the
 * guardian's cell. Without a type nothing is drawn.
 */
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Castle;
using Godot;

namespace Forteresse.Client;

/// <summary>Dessin d'une Fiche en vue de dessus, avec les pièces reliées entre elles. Sert à l'installation.</summary>
public partial class RoomTypePreview : Control
{
    private readonly RoomType? _type;

    public RoomTypePreview() { }

    public RoomTypePreview(RoomType type, Vector2 size)
    {
        _type = type;
        CustomMinimumSize = size;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        if (_type is null) return;
        // The smaller side holds 20 units of W, so a 200 by 100 control gives 5 pixels per unit,
        // centred on the middle.
        var scale = Mathf.Min(Size.X, Size.Y) / 20f;
        var origin = Size / 2f;
        var doors = _type.Passages.SelectMany(RoomShape.DoorCells).ToHashSet();
        // Les cellules qui restent libres pour l'occupant ont une couleur à part.
        var holds = _type.Kind == RoomKind.Exit
            ? RoomShape.DoorCells(_type.ExitSide).ToHashSet()
            : new HashSet<Hex>();

        foreach (var h in HexGeometry.Disc(Hex.Zero, RoomShape.Radius))
        {
            // Held cells are tested first, so they keep gold even when they are floor or doors
            // too.
            if (holds.Contains(h)) Fill(h, Ui.Gold);
            else if (Walkable(h)) Fill(h, CastleDrawing.Floor.Lightened(0.15f));
            else if (HexDirs.All.Any(d => Walkable(h.Neighbor(d)))) Fill(h, CastleDrawing.Stone.Darkened(0.2f));
        }
        if (_type.Kind == RoomKind.Exit)
            DrawCircle(origin + CastleDrawing.W(_type.GuardianCell) * scale, scale * 0.9f, new Color(0.9f, 0.35f, 0.12f));
        return;

        void Fill(Hex h, Color c)
        {
            var pts = new Vector2[6];
            for (var i = 0; i < 6; i++)
                pts[i] = origin + (CastleDrawing.W(h) + IsoView.HexCorner(i) * 1.05f) * scale;
            DrawColoredPolygon(pts, c);
        }

        // Door cells count as walkable even when not floor, so stone wraps around the openings
        // too.
        bool Walkable(Hex h) => doors.Contains(h) || _type.IsFloor(h);
    }
}
