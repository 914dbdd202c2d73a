/*
 * Draws a small isometric picture of one cosmetic item: a background, a ring of floor cells, then
 * pieces that depend on the category, such as wall cells, the start tile, an entrance arch or exit
 * doors. Wall and door pieces are queued in a DepthList, each keyed by its position, and drawn
 * when the list is flushed at the end of _Draw.
 */
using System.Linq;
using Forteresse.Simulation;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Vignette d'un objet cosmétique : l'objet dessiné comme en jeu, pour un premier coup d'œil.
/// </summary>
public partial class CosmeticSwatch : Control
{
    private readonly CosmeticDef _def;
    /// <summary>
    /// Reused on every redraw; each _Draw ends with Flush.
    /// </summary>
    private readonly DepthList _depth = new();

    /// <summary>Constructeur par défaut pour Godot.</summary>
    public CosmeticSwatch() { }
    /// <summary>Crée la vignette d'un objet cosmétique ; sans effet ailleurs que dessiné ici.</summary>
    public CosmeticSwatch(CosmeticDef def, Vector2 size)
    {
        _def = def;
        CustomMinimumSize = size;
        // Ignores the mouse so clicks reach the card button that holds the swatch.
        MouseFilter = MouseFilterEnum.Ignore;
        // Keeps wall tops and lines that exceed the box from spilling outside it.
        ClipContents = true;
    }

    /// <summary>Dessine l'objet sur quelques dalles ; uniquement représentation, rien de mécanique.</summary>
    public override void _Draw()
    {
        // The parameterless constructor leaves _def null, and then nothing is drawn.
        if (_def == null) return;
        CastleDrawing.Use(null, _def);
        // Échelle choisie pour que les dalles et l'objet tiennent dans la vignette.
        float scale = Mathf.Min(Size.X / 7f, Size.Y / 4.2f);
        // The origin sits at the horizontal centre and 60% of the way down, leaving room above for
        // walls.
        IsoView iso = new(scale, new Vector2(Size.X / 2f, Size.Y * 0.6f), 0, 0);
        Rect2 area = new(Vector2.Zero, Size);
        if (_def.Category == "terrain") CastleDrawing.DrawTerrain(this, iso, area);
        else DrawRect(area, new Color(0, 0, 0, 0.25f), true);
        // Floor cells of the radius-1 disc around Hex.Zero.
        foreach (Hex h in HexGeometry.Disc(Hex.Zero, 1).ToList()) CastleDrawing.DrawFloorCell(this, iso, h);

        // Deuxième plan comme en jeu, par rangées : les pièces visées seules, pour
        // montrer leur forme réelle.
        if (_def.Category == "murs")
            foreach (Hex hex in new[] { new Hex(0, -2), new Hex(1, -2), new Hex(-1, -1), new Hex(2, -2) })
            { Vector2 d = CastleDrawing.W(hex); _depth.Add(d.X + d.Y, () => CastleDrawing.DrawWallCell(this, iso, hex, iso.WallHigh * 0.8f)); }
        else if (_def.Category == "depart")
            CastleDrawing.DrawStartTile(this, iso, Hex.Zero, _def);
        else if (_def.Category == "porte-entree")
        {
            // An invalid Color falls back to a brown, and a missing or invalid Color2 falls back
            // to the stone darkened by 40%.
            Color stone = Color.HtmlIsValid(_def.Color) ? Color.FromHtml(_def.Color) : new Color(0.48f, 0.32f, 0.2f);
            Color accent = _def.Color2 != null && Color.HtmlIsValid(_def.Color2) ? Color.FromHtml(_def.Color2) : stone.Darkened(0.4f);
            Vector2 left = new(-1.4f, -1.2f), right = new(1.4f, -1.2f);
            CastleDrawing.DrawPrism(this, iso, left, 0.55f, iso.WallHigh * 0.9f, stone);
            CastleDrawing.DrawPrism(this, iso, right, 0.55f, iso.WallHigh * 0.9f, stone);
            // Lintel between the pillars, at least 5 pixels thick (about 7.6 at scale 19), then a
            // 2-pixel accent line over it.
            DrawLine(iso.P(left, iso.WallHigh * 0.9f), iso.P(right, iso.WallHigh * 0.9f), stone.Darkened(0.2f), Mathf.Max(5, scale * 0.4f));
            DrawLine(iso.P(left, iso.WallHigh * 0.9f), iso.P(right, iso.WallHigh * 0.9f), accent, 2);
        }
        else if (_def.Category == "porte")
            foreach (Hex hex in new[] { new Hex(0, -2), new Hex(1, -2) })
            { Vector2 d = CastleDrawing.W(hex); _depth.Add(d.X + d.Y, () => CastleDrawing.DrawExitDoor(this, iso, hex, false, true)); }
        // Draws the queued wall or door pieces; the other categories queue nothing.
        _depth.Flush();
    }
}
