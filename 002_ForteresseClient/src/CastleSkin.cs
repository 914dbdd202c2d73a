/*
 * Resolves the colours and textures used to draw a castle. For each cosmetic category it takes the
 * try-on cosmetic when its category matches, and otherwise the one the castle wears. Each colour
 * comes from the cosmetic's HTML string when that string is valid, and otherwise from a fixed
 * fallback. Secondary tints fall back to a lightened or darkened base. Textures are looked up by
 * cosmetic id.
 */
using Godot;
using Forteresse.Simulation;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;

namespace Forteresse.Client;

/// <summary>Cosmétiques du château : teintes et textures portées, ou celles d'un
/// cosmétique à l'essai.</summary>
public sealed class CastleSkin
{
    public Color Floor, FloorAlt, Wall, WallTop, Door, DoorGlow, Terrain, TerrainAlt;
    /// <summary>Teintes de la porte d'entrée.</summary>
    public Color Gate, GateTrim;
    public FloorTiles FloorTex;
    /// <summary>Textures des murs du cosmétique porté.</summary>
    public Texture2D[] WallTex = System.Array.Empty<Texture2D>();
    /// <summary>Texture propre au cosmétique de porte.</summary>
    public Texture2D DoorClosed, DoorOpen;
    /// <summary>Motif du terrain, « terre » par défaut.</summary>
    public string Pattern = "terre";
    public Texture2D[] TerrainTex = System.Array.Empty<Texture2D>();

    /// <param name="tryOn">Cosmétique à essayer à la place de celui porté dans sa catégorie.</param>
    public static CastleSkin For(CastleData castle, CosmeticDef tryOn = null)
    {
        // A null castle is replaced by an empty one so the worn-cosmetic lookups still run.
        castle ??= new CastleData();
        // Only one category can be overridden per call, and the category string must match
        // exactly.
        var wall   = tryOn?.Category == "murs" ? tryOn : Cosmetics.Worn(castle, "murs");
        var floor  = tryOn?.Category == "sol" ? tryOn : Cosmetics.Worn(castle, "sol");
        var door   = tryOn?.Category == "porte" ? tryOn : Cosmetics.Worn(castle, "porte");
        var terr   = tryOn?.Category == "terrain" ? tryOn : Cosmetics.Worn(castle, "terrain");
        var gateway = tryOn?.Category == "porte-entree" ? tryOn : Cosmetics.Worn(castle, "porte-entree");
        // Null or invalid strings give the fallback colour instead of failing.
        static Color C(string html, Color fallback) => html is not null && Color.HtmlIsValid(html) ? Color.FromHtml(html) : fallback;
        var wallBase  = C(wall.Color,  new Color(0.48f, 0.41f, 0.36f));
        var floorBase = C(floor.Color, new Color(0.27f, 0.23f, 0.21f));
        var doorBase  = C(door.Color,  new Color(0.45f, 0.30f, 0.16f));
        var terrBase  = C(terr.Color,  new Color(0.35f, 0.26f, 0.19f));
        return new CastleSkin
        {
            Wall = wallBase,
            WallTop = C(wall.Color2, wallBase.Lightened(0.12f)),
            Floor = floorBase,
            FloorAlt = C(floor.Color2, floorBase.Lightened(0.05f)),
            Door = doorBase,
            DoorGlow = C(door.Color2, new Color(1f, 0.95f, 0.7f)),
            Terrain = terrBase,
            TerrainAlt = C(terr.Color2, terrBase.Darkened(0.10f)),
            Pattern = string.IsNullOrEmpty(terr.Pattern) ? "terre" : terr.Pattern,
            Gate = C(gateway.Color, new Color(0.48f, 0.32f, 0.20f)),
            GateTrim = C(gateway.Color2, new Color(0.23f, 0.23f, 0.23f)),
            FloorTex = Visuals.Floor(floor.Id),
            WallTex = Visuals.Walls(wall.Id),
            TerrainTex = Visuals.Terrain(terr.Id),
            DoorClosed = Visuals.Door(door.Id, false),
            DoorOpen = Visuals.Door(door.Id, true),
        };
    }
}
