/*
 * Renders the castle view onto a Godot CanvasItem, turning hex cells into world points (one unit
 * per cell) and passing those through IsoView. A static Skin, set by Use, supplies the colours and
 * textures, and every draw reads it when it runs, queued closures included. Terrain and floor
 * cells are gathered into shared static batches and flushed at the end of each pass, coloured
 * triangles before textured tiles. Walls, gates, doors, chests and trees are not drawn at once:
 * AddWalls and AddEntranceGate queue closures in a DepthList keyed by world X + Y plus a small
 * offset, so they interleave with other elements. Hazards and helpers such as DrawPrism,
 * DrawSprite and Closed draw immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Sim;
using Forteresse.Simulation.Maths;

namespace Forteresse.Client;

/// <summary>
/// Dessin de la vue iso du château : champ, sols, murs, portes, sorties et dangers.
/// Une unité du monde = une cellule hexagonale.
/// </summary>
public static partial class CastleDrawing
{
    /// <summary>Décor du château porté par l'écran courant et son habillage.</summary>
    public static CastleSkin Skin { get; private set; } = CastleSkin.For(null);

    /// <summary>Mémorise le décor courant : sol, mur, sortie.</summary>
    public static void Use(CastleData castle, CosmeticDef? tryOn = null)
        => Skin = CastleSkin.For(castle, tryOn);
    /// <summary>
    /// Floor, FloorAlt and Stone read Skin on every access, so they follow the last call to Use.
    /// Closures queued before a later Use will see the newer decor when they run.
    /// </summary>
    public static Color Floor => Skin.Floor;
    public static Color FloorAlt => Skin.FloorAlt;
    public static Color Stone => Skin.Wall;

    /// <summary>Rayon d'une cellule dans l'espace du monde.</summary>
    public const float CellRadius = 0.57735f;
    /// <summary>
    /// W places row R at Y = R times this value and CellAt divides by it, so the two stay inverse
    /// only while both use the same constant.
    /// </summary>
    private const float RowHeight = 0.8660254f;                  // écartement entre rangées

    /// <summary>
    /// Converts a fixed-point simulation vector to a float Vector2, one component at a time. Hazard
    /// positions and radii go through this before any world-space geometry.
    /// </summary>
    public static Vector2 F(FixVec2 p) => new Vector2(p.X.ToFloat(), p.Y.ToFloat());

    /// <summary>Centre d'une cellule dans le monde.</summary>
    public static Vector2 W(Hex h) => new Vector2(h.Q + h.R / 2f, h.R * RowHeight);

    /// <summary>Rayon de la salle.</summary>
    public const float RoomExtent = 9.58f;
    public const float RoomScreenHalfWidth = 13.6515f;

    /// <summary>
    /// Both products wrap under unchecked arithmetic and are XORed, then the mask clears the sign
    /// bit. The hash is therefore never negative, and hash % n always falls in 0..n-1. Terrain
    /// patterns, texture picks and lava frames all key off it, so each cell keeps the same variant
    /// from frame to frame.
    /// </summary>
    public static int CellHash(Hex cell) => unchecked(cell.Q * 73856093 ^ cell.R * 19349663) & 0x7FFFFFFF;

    /// <summary>Gris uniforme (valeur 0-1), pour moduler une texture.</summary>
    private static Color Gray(float v, float alpha = 1f) => new Color(v, v, v, alpha);

    public static readonly Color Wood = new(0.58f, 0.42f, 0.26f, 1f);
    /// <summary>
    /// Sprite height grows linearly with radius: a monster of radius 0.5 gets HalfW × (0.75 + 0.95)
    /// = 1.7 HalfW.
    /// </summary>
    public static float MonsterHeight(IsoView iso, float radius) => iso.HalfW * (0.75f + 1.9f * radius);
    /// <summary>
    /// Telegraph and ActiveDanger are DrawHazard's fallback colours for damaging zones before and
    /// after impact; GlueColor covers non-damaging ones.
    /// </summary>
    public static readonly Color Telegraph = new(1.00f, 0.60f, 0.15f, 1f);
    public static readonly Color ActiveDanger = new(0.95f, 0.20f, 0.12f, 1f);
    public static readonly Color GlueColor = new(0.45f, 0.85f, 0.35f, 1f);
    /// <summary>
    /// Callers multiply Shadow's alpha by the element's alpha, so a fading element fades its shadow
    /// too.
    /// </summary>
    public static readonly Color Shadow = new(0f, 0f, 0f, 0.35f);
    /// <summary>UVs des six coins d'une cellule dans le carré de la texture.</summary>
    public static readonly Vector2[] HexUv = Enumerable.Range(0, 6)
        .Select(i => new Vector2(0.5f, 0.5f) + IsoView.HexCorner(i) / 1.1547f * 0.96f).ToArray();

    /// <summary>
    /// Grass and GrassAlt colour entrance cells when the clearing decor has no textures.
    /// </summary>
    public static readonly Color Grass = new(0.24f, 0.36f, 0.18f, 1f);
    public static readonly Color GrassAlt = new(0.27f, 0.40f, 0.20f, 1f);
    public static readonly Color Foliage = new(0.18f, 0.42f, 0.20f, 1f);
    public static readonly Color Bark = new(0.36f, 0.25f, 0.16f, 1f);
    public static readonly Color DoorWood = new(0.45f, 0.30f, 0.16f, 1f);

    /// <summary>Côtés arrière et avant d'une cellule (sens écran).</summary>
    private static readonly HexDir[] BackDirs = { HexDir.West, HexDir.NorthWest, HexDir.NorthEast };
    /// <summary>
    /// The six neighbours are split by screen side. AddWalls tests BackDirs to decide whether a
    /// wall would hide floor behind it, and AddSkyUnderside tests FrontDirs to find floor cells on
    /// the castle's front rim.
    /// </summary>
    private static readonly HexDir[] FrontDirs = { HexDir.SouthWest, HexDir.SouthEast, HexDir.East };

    /// <summary>Cellules colorées du champ.</summary>
    private static readonly TriangleBatch TerrainBatch = new();
    /// <summary>Cellules texturées du champ.</summary>
    private static readonly TextureBatch TerrainTiles = new();
    /// <summary>Cellules colorées des sols.</summary>
    private static readonly TriangleBatch FloorBatch = new();
    /// <summary>Cellules texturées des sols.</summary>
    private static readonly TextureBatch FloorTiles = new();

    /// <summary>Sprite posé sur une cellule, pied sur la tuile.</summary>
    public static void DrawSprite(CanvasItem ci, IsoView iso, Texture2D texture, Vector2 world, float height, bool flip = false, Color? modulate = null)
    {
        // The foot is iso.P of the world position, and the width keeps the texture's aspect ratio.
        // The rectangle starts 0.92 of the height above the foot, so the bottom 8 percent of the
        // sprite overlaps the tile. A flip passes a negative width.
        var foot = iso.P(world);
        float width = height * texture.GetWidth() / texture.GetHeight();
        float top = foot.Y - height * 0.92f; // le pied repose sur la tuile
        var rect = new Rect2(foot.X - width / 2, top, flip ? -width : width, height);
        ci.DrawTextureRect(texture, rect, false, modulate ?? Colors.White);
    }

    /// <summary>Texture étendue à plat au sol autour d'un point.</summary>
    public static void DrawFlat(CanvasItem ci, IsoView iso, Texture2D texture, Vector2 world, float radius, Color? modulate = null)
    {
        // The half-extent scales the radius separately by HalfW and HalfH, so the texture is
        // squashed to the view's proportions instead of staying square.
        var half = new Vector2(radius * 1.4142135f * iso.HalfW, radius * 1.4142135f * iso.HalfH);
        ci.DrawTextureRect(texture, new Rect2(iso.P(world) - half, half * 2), false, modulate ?? Colors.White);
    }

    /// <summary>
    /// All six vertices share one colour that modulates the texture, and HexUv supplies the
    /// matching texture coordinates for iso.Cell's six corners.
    /// </summary>
    private static void DrawTexturedCell(CanvasItem ci, IsoView iso, Texture2D texture, Vector2 center, float scale, Color color)
        => ci.DrawPolygon(iso.Cell(center, scale), new[] { color, color, color, color, color, color }, HexUv, texture);

    /// <summary>Point du monde -> cellule la plus proche (arrondi des axiales en repère cube).</summary>
    public static Hex CellAt(Vector2 p)
    {
        // Inverts W. r undoes the row spacing and x removes the half-cell shift per row, with y as
        // the third cube coordinate so that x + y + r = 0.
        float r = p.Y / RowHeight;
        float x = p.X - r / 2f;
        float y = -x - r;
        // Rounding each coordinate on its own can break the rule that q + r + s = 0, which the
        // next line restores.
        int q = Mathf.RoundToInt(x), rr = Mathf.RoundToInt(r), s = Mathf.RoundToInt(y);
        float qd = Mathf.Abs(q - x), rd = Mathf.Abs(rr - r), sd = Mathf.Abs(s - y);
        // The coordinate with the largest rounding error is rebuilt from the other two. Example: p
        // = (0.6, 0.6) gives r ≈ 0.693, x ≈ 0.254 and y ≈ -0.946, rounded to (0, 1, -1). r has the
        // largest error (0.307), so rr = -0 - (-1) = 1. The result is cell (0, 1), whose centre
        // (0.5, 0.866) is the nearest to p.
        if (qd > rd && qd > sd) q = -rr - s; else if (rd > sd) rr = -q - s;
        return new Hex(q, rr);
    }

    /// <summary>
    /// Turns a direction into a world-space vector: its neighbour offset passed through W.
    /// </summary>
    public static Vector2 W(HexDir d) => W(HexDirs.Offset(d));

    /// <summary>Murs bordant les sols de la salle, chacun rattaché à une zone.</summary>
    public static Dictionary<Hex, int> ShapeWalls(CastleMap map, TileGrid grid, int onlyArea)
    {
        // Only wall cells touching a non-wall cell of a scanned area are returned; walls
        // surrounded by other walls never appear.
        var result = new Dictionary<Hex, int>();
        for (int index = 0; index < map.AreaCount; index++)
        {
            // A non-negative onlyArea limits the scan to that area's cells, so walls bordering
            // only other areas drop out.
            if (onlyArea >= 0 && index != onlyArea) continue;
            foreach (var cell in map.Cells(index))
            {
                if (grid.IsWall(cell)) continue;
                foreach (var direction in HexDirs.All)
                {
                    var neighbor = cell.Neighbor(direction);
                    // The first area to reach a wall keeps it, because areas are scanned in index
                    // order. For example, a wall with no area of its own that borders areas 2 and
                    // 5 is assigned to 2.
                    if (!grid.IsWall(neighbor) || result.ContainsKey(neighbor)) continue;
                    // Le mur se rattache à sa propre zone s'il en a une, sinon au sol voisin.
                    int wallArea = map.AreaAt(neighbor);
                    result[neighbor] = wallArea >= 0 ? wallArea : index;
                }
            }
        }
        return result;
    }

    /// <summary>Champ hors de la salle : une dalle par case visible à l'écran.</summary>
    public static void DrawTerrain(CanvasItem ci, IsoView iso, Rect2 screen, CastleMap? map = null, TileGrid? grid = null, int onlyArea = -1)
    {
        // The whole pass reads the decor once through this local.
        var skin = Skin;
        // A sky fills the screen with Terrain and lays eight bands over it. Other patterns fill it
        // with TerrainAlt, which shows through gaps such as those between the 0.94-scale slabs.
        bool sky = skin.Pattern == "ciel";
        ci.DrawRect(screen, sky ? skin.Terrain : skin.TerrainAlt);
        // Band l covers one eighth of the height plus one pixel of overlap against seams,
        // lightened by 0.25 × l / 8. Band 0 is unchanged and band 7 is lightened by about 0.22.
        if (sky) for (int l = 0; l < 8; l++)        // rubans horizontaux : plus clairs vers le bas
        {
            float low = l / 8f;
            ci.DrawRect(new Rect2(screen.Position + new Vector2(0, screen.Size.Y * low),
                new Vector2(screen.Size.X, screen.Size.Y / 8f + 1)), new Color(skin.Terrain.Lightened(0.25f * low), 1f));
        }

        // Cellules ne touchant pas l'écran exclues.
        var corners = new[] { iso.ToWorld(screen.Position), iso.ToWorld(screen.End), iso.ToWorld(new Vector2(screen.Position.X, screen.End.Y)), iso.ToWorld(new Vector2(screen.End.X, screen.Position.Y)) };
        // The four screen corners mapped back to world space bound the visible region. One world
        // unit of margin on each side keeps border cells that are only partly visible.
        float minW = corners.Min(c => c.X) - 1, maxW = corners.Max(c => c.X) + 1;
        float minZ = corners.Min(c => c.Y) - 1, maxZ = corners.Max(c => c.Y) + 1;
        // Rows come from Y / RowHeight. Because W shifts each row by R / 2, the Q range is shifted
        // by row / 2: for example, row 4 with minW = 0 starts at Q = -2.
        int rowMin = Mathf.FloorToInt(minZ / RowHeight), rowMax = Mathf.CeilToInt(maxZ / RowHeight);
        var batch = TerrainBatch;
        for (int row = rowMin; row <= rowMax; row++)
        {
            int q0 = Mathf.FloorToInt(minW - row / 2f), q1 = Mathf.CeilToInt(maxW - row / 2f);
            for (int q = q0; q <= q1; q++)
            {
                var cell = new Hex(q, row);
                int hash = CellHash(cell);
                // The screen test grows by two HalfW, so a cell whose centre is just off-screen
                // but whose edge shows is still drawn.
                if (!screen.Grow(iso.HalfW * 2).HasPoint(iso.P(W(cell)))) continue;
                DrawTerrainCell(ci, batch, iso, skin, cell, hash);
            }
        }
        // Coloured cells flush before textured tiles, so textures lie over coloured shapes from
        // the same pass. Both batches are static and shared with DrawTerrainWorld, so each pass
        // must flush before the next one starts.
        batch.Flush(ci);
        TerrainTiles.Flush(ci);
        // Le ciel laisse voir le dessous du château.
        if (skin.Pattern == "ciel" && map is not null && grid is not null)
            AddSkyUnderside(ci, iso, map, grid, onlyArea);
    }

    /// <summary>Champ sur un rectangle du monde : les cases hors des sols et les murs.</summary>
    public static void DrawTerrainWorld(CanvasItem ci, IsoView iso, Rect2 world, CastleMap map, TileGrid grid)
    {
        var skin = Skin;
        // Walks rows and Q ranges as DrawTerrain does, but bounded by a world rectangle with no
        // margin and no per-cell screen test.
        int rowMin = Mathf.FloorToInt(world.Position.Y / RowHeight);
        int rowMax = Mathf.CeilToInt(world.End.Y / RowHeight);
        var batch = TerrainBatch;
        for (int row = rowMin; row <= rowMax; row++)
        {
            int q0 = Mathf.FloorToInt(world.Position.X - row / 2f);
            int q1 = Mathf.CeilToInt(world.End.X - row / 2f);
            for (int q = q0; q <= q1; q++)
            {
                var cell = new Hex(q, row);
                // Floor cells are skipped because DrawFloor covers them. Wall cells and cells
                // outside every area still get terrain beneath them.
                if (map.AreaAt(cell) >= 0 && !grid.IsWall(cell)) continue;
                DrawTerrainCell(ci, batch, iso, skin, cell, CellHash(cell));
            }
        }
        batch.Flush(ci);
        TerrainTiles.Flush(ci);
        // Here the underside is always built for every area (onlyArea -1).
        if (skin.Pattern == "ciel")
            AddSkyUnderside(ci, iso, map, grid, -1);   // dessous du château
    }

    /// <summary>Une cellule de champ : texture du décor si elle existe, sinon motif coloré modulé par le hachage.</summary>
    private static void DrawTerrainCell(CanvasItem ci, TriangleBatch batch, IsoView iso, CastleSkin skin, Hex cell, int hash)
    {
        var c = W(cell);
        // t is hash % 7 scaled to 0..1 in sixths: the per-cell tint amount shared by every
        // pattern.
        float t = hash % 7 / 6f;
        // Decor textures replace the coloured patterns except on the sky, which keeps its clouds.
        // The texture is picked with hash >> 3, as every texture pick in this file is.
        if (skin.TerrainTex.Length > 0 && skin.Pattern != "ciel")
        {
            // Brightness falls from 0.78 at t = 0 to 0.72 at t = 1.
            TerrainTiles.Add(Visuals.Pick(skin.TerrainTex, hash >> 3), iso.Cell(c, 1.02f), HexUv, Gray(0.78f - 0.06f * t));
            return;
        }
        switch (skin.Pattern)
        {
            case "ciel":     // nappes claires éparses
                // About one cell in 23 gets a cloud of four overlapping discs, spread from X -0.8
                // to +0.85 with alternating Y offsets. Bit s of the hash gives disc s a radius of
                // 0.55 or 0.70.
                if (hash % 23 == 0)
                    for (int s = 0; s < 4; s++)
                    {
                        var off = new Vector2(s * 0.55f - 0.8f, (s % 2) * 0.25f);
                        batch.Add(iso.Circle(c + off, 0.55f + 0.15f * ((hash >> s) & 1), 14), new Color(skin.TerrainAlt, 0.55f));
                    }
                break;
            case "dalles":    // dalles de deux teintes
                // Hash parity picks the plain or the slightly darker slab.
                batch.Add(iso.Cell(c, 0.94f), (hash & 1) == 0 ? skin.Terrain : skin.Terrain.Darkened(0.06f));
                break;
            case "pierre":    // pierre et gravier
                batch.Add(iso.Cell(c, 1.02f), skin.Terrain.Darkened(0.12f * t));
                // One cell in five gets a lighter gravel dot.
                if (hash % 5 == 0) batch.Add(iso.Circle(c + new Vector2(0.15f, -0.1f), 0.18f, 8), skin.TerrainAlt.Lightened(0.1f));
                break;
            case "herbe":     // touffes d'herbe claire
                batch.Add(iso.Cell(c, 1.02f), skin.Terrain.Lerp(skin.TerrainAlt, t));
                // One cell in four gets two grass blades. They are given as pixel offsets from the
                // cell's screen point, so their size ignores zoom.
                if (hash % 4 == 0)
                {
                    var bp = iso.P(c, 0f);
                    var green = skin.TerrainAlt.Lightened(0.2f);
                    batch.AddLine(bp, bp + new Vector2(-2f, -6f), 1.5f, green);
                    batch.AddLine(bp, bp + new Vector2(2f, -7f), 1.5f, green);
                }
                break;
            default:
                batch.Add(iso.Cell(c, 1.02f), skin.Terrain.Lerp(skin.TerrainAlt, t));
                // One cell in nine gets a small dark speck.
                if (hash % 9 == 0) batch.Add(iso.Circle(c + new Vector2(0.1f, 0.05f), 0.09f, 6), skin.TerrainAlt.Darkened(0.25f));
                break;
        }
    }

    /// <summary>Dessous du château vu sur le ciel : prismes sombres sous les cellules du bord avant et sous les murs.</summary>
    private static void AddSkyUnderside(CanvasItem ci, IsoView iso, CastleMap map, TileGrid grid, int onlyArea)
    {
        // Prisms go under floor cells on the front rim and under every wall that borders a floor.
        var walls = ShapeWalls(map, grid, onlyArea);
        // Rim cells are floor cells with at least one front neighbour outside InSet. The union
        // with the walls is deduplicated and sorted by increasing X + Y, the same depth measure as
        // the DepthList keys, so later prisms overlap earlier ones.
        var target = Enumerable.Range(0, map.AreaCount)
            .Where(a => onlyArea < 0 || a == onlyArea).SelectMany(map.Cells)
            .Where(h => !grid.IsWall(h) && FrontDirs.Any(d => !InSet(h.Neighbor(d))))
            .Concat(walls.Keys).Distinct().OrderBy(h => W(h).X + W(h).Y);
        // Each prism hangs from z = -2.2 HalfW up to 0 with no top face, so only its sides show
        // below the cell.
        var paint = Skin.Wall.Darkened(0.45f);
        foreach (var cell in target)
            DrawPrism(ci, iso, W(cell), 1.02f, iso.HalfW * 2.2f, paint, 1f, -iso.HalfW * 2.2f, top: false);

        // A cell counts as castle if it is not a wall and lies in any area, or in onlyArea when
        // one is given.
        bool InSet(Hex h) => !grid.IsWall(h) && (onlyArea < 0 ? map.AreaAt(h) >= 0 : map.AreaAt(h) == onlyArea);
    }

    /// <summary>Sols de la salle : décor de clairière à l'entrée, textures de l'habillage, sinon trois tons de couleur ;
    /// un liseré fin sépare les cellules.</summary>
    public static void DrawFloor(CanvasItem ci, IsoView iso, CastleMap map, TileGrid grid, int onlyArea = -1, Rect2? cull = null)
    {
        // Coloured cells go to FloorBatch, textured ones to FloorTiles, and every cell's outline
        // to edges. The three are drawn in that order after the loop, so the outlines sit on top.
        var batch = FloorBatch;
        var tiles = FloorTiles;
        // Here floorTex is the floor texture set, and it is null when the decor has none.
        var floorTex = Skin.FloorTex;
        var entranceDecor = Visuals.Decor("clairiere");
        var edges = new List<Vector2>();
        for (int index = 0; index < map.AreaCount; index++)
        {
            if (onlyArea >= 0 && index != onlyArea) continue;
            bool isEntrance = map.IsEntrance(index);
            var position = map.Position(index);
            // tone comes from the area's position and shades a whole area. Adding 3 before the
            // second % 3 keeps negative differences in 0..2: for example, Q - R = -4 gives 2.
            int tone = ((position.Q - position.R) % 3 + 3) % 3;
            foreach (var cell in map.Cells(index))
            {
                if (grid.IsWall(cell) || !Visible(iso, cell, cull)) continue;
                // This is a per-cell shade by the same formula, not CellHash. Cells with (Q - R)
                // mod 3 = 0 take the alternate colour or texture set.
                int shade = ((cell.Q - cell.R) % 3 + 3) % 3;
                var color = isEntrance ? (shade == 0 ? GrassAlt : Grass) : (shade == 0 ? FloorAlt : Floor);
                // Outside the entrance, tone 2 darkens the colour and tone 1 lightens it by 4
                // percent, so adjacent areas read apart.
                if (!isEntrance) color = tone == 2 ? color.Darkened(0.04f) : tone == 1 ? color.Lightened(0.04f) : color;
                var points = iso.Cell(cell, 1f);
                // The entrance uses the clearing decor when it exists. Without the decor it falls
                // through to plain grass colours in the batch.
                if (isEntrance && entranceDecor.Length > 0) tiles.Add(Visuals.Pick(entranceDecor, CellHash(cell) >> 3), points, HexUv, Colors.White);
                else if (!isEntrance && floorTex is not null)
                {
                    // Textured floors get the per-area tone as a grey modulation of 0.88, 1.0 or
                    // 0.94 times the texture brightness.
                    var textures = shade == 0 && floorTex.Alt.Length > 0 ? floorTex.Alt : floorTex.Tiles;
                    tiles.Add(Visuals.Pick(textures, CellHash(cell) >> 3), points, HexUv,
                        Gray(floorTex.Brightness * (tone == 2 ? 0.88f : tone == 1 ? 1.0f : 0.94f)));
                }
                else batch.Add(points, color);
                // Every cell adds all six of its edges, so an edge shared by two cells is drawn
                // twice.
                for (int i = 0; i < points.Length; i++) { edges.Add(points[i]); edges.Add(points[(i + 1) % points.Length]); }
            }
        }
        batch.Flush(ci);
        tiles.Flush(ci);
        // The outline is black at 12 percent alpha, and it is skipped when no cell was visible.
        if (edges.Count > 0) ci.DrawMultiline(edges.ToArray(), new Color(0.0f, 0.0f, 0.0f, 0.12f), 1f);
    }

    /// <summary>Murs, herses, sorties, coffres, arbres de l'entrée et porte de la salle, ajoutés à la liste triée en profondeur.</summary>
    public static void AddWalls(DepthList list, CanvasItem ci, IsoView iso, CastleMap map, TileGrid grid, int onlyArea = -1, Rect2? cull = null, bool exitOpen = false, bool chestsLooted = false, bool dungeonDoorOpen = false)
    {
        // exitCells holds the exit cells. Those and the dungeon door cells are excluded from the
        // wall pass below, so no wall is drawn over them.
        var exitCells = new HashSet<Hex>(map.ExitCells);

        // Herses du donjon (fermées seulement) et cellules de sortie.
        var doorCells = new HashSet<Hex>(map.DungeonDoorCells);
        var chestCells = new HashSet<Hex>(map.ChestCells);
        // A closed portcullis replaces the wall with a floor cell and bars. When dungeonDoorOpen
        // is true, these cells draw nothing here.
        foreach (var cell in doorCells)
            if (!dungeonDoorOpen && (onlyArea < 0 || map.AreaAt(cell) == onlyArea) && Visible(iso, cell, cull))
                list.Add(W(cell).X + W(cell).Y + 0.5f, () => { DrawFloorCell(ci, iso, cell); DrawPortcullis(ci, iso, W(cell)); });
        // Exit cells draw only their base, because a single door sprite for all of them is queued
        // below.
        foreach (var cell in exitCells)
            if ((onlyArea < 0 || map.AreaAt(cell) == onlyArea) && Visible(iso, cell, cull))
                list.Add(W(cell).X + W(cell).Y + 0.5f, () => DrawExitDoor(ci, iso, cell, exitOpen, sprite: false));

        AddEntranceGate(list, ci, iso, map, onlyArea, cull);
        // Exits are filtered by area but not by cull, so the door sprite stays put when some exit
        // cells leave the screen.
        var exits = exitCells.Where(h => onlyArea < 0 || map.AreaAt(h) == onlyArea).ToList();
        if (exits.Count > 0)
        {
            // Porte de la salle : un sprite au milieu des cellules de sortie (ouverte ou fermée).
            var door = exitOpen ? Skin.DoorOpen : Skin.DoorClosed;
            if (door is not null)
            {
                // The sprite sits at the average position of the exit cells: exits at (0, 0) and
                // (1, 0) put it at (0.5, 0). Its key offset of 0.55 queues it after the exit
                // cells' 0.5.
                var middle = exits.Aggregate(Vector2.Zero, (sum, c) => sum + W(c)) / exits.Count;
                if (cull is null || cull.Value.HasPoint(iso.P(middle)))
                    list.Add(middle.X + middle.Y + 0.55f, () => DrawSprite(ci, iso, door, middle, iso.WallHigh * 1.7f));
            }
        }

        // Murs : bas quand ils cachent un sol derrière eux, hauts sinon.
        foreach (var (cell, area) in ShapeWalls(map, grid, onlyArea))
        {
            if (exitCells.Contains(cell) || doorCells.Contains(cell)) continue;
            if (!Visible(iso, cell, cull)) continue;
            var w = W(cell);
            // A wall with floor among its back neighbours is drawn low, so it does not hide that
            // floor.
            bool hidesFloor = BackDirs.Any(d => InSet(cell.Neighbor(d)));
            if (chestCells.Contains(cell))   // coffre posé sur un sol
                list.Add(w.X + w.Y + 0.5f, () => { DrawFloorCell(ci, iso, cell); DrawChest(ci, iso, w, chestsLooted); });
            else if (map.IsEntrance(area))   // l'entrée est bordée d'arbres
            {
                // Deux tailles d'arbre selon la cellule, réduites quand ils cachent un sol ; variante tirée du hachage.
                float size = 0.75f + 0.25f * (((cell.Q * 7 + cell.R * 13) % 5 + 5) % 5) / 4f;
                // Tree size is 0.75 + 0.25 × k / 4, where k = (7Q + 13R) mod 5 kept non-negative.
                // Cell (1, 2) gives k = 3 and size 0.9375, cut to 0.65625 when the tree hides
                // floor. The shifted CellHash is passed to DrawTree as the variant.
                int variant = CellHash(cell) >> 3;
                list.Add(w.X + w.Y + 0.5f, () => DrawTree(ci, iso, w, hidesFloor ? size * 0.7f : size, variant));
            }
            else
            {
                // Low and high wall heights come from the view.
                float h = hidesFloor ? iso.WallLow : iso.WallHigh;
                var tiles = Skin.WallTex;
                if (tiles.Length > 0)
                {
                    // The texture is chosen before queuing, so the closure always draws the same
                    // tile for this cell.
                    var texture = Visuals.Pick(tiles, CellHash(cell) >> 3);
                    list.Add(w.X + w.Y + 0.5f, () => DrawWall(ci, iso, w, h, texture));
                }
                else list.Add(w.X + w.Y + 0.5f, () => DrawPrism(ci, iso, w, 1f, h, Stone, 1f, 0f, true, Skin.WallTop));
            }
        }

        // Unlike AddSkyUnderside's test, with no onlyArea any non-wall cell counts, even one
        // outside every area.
        bool InSet(Hex h) => !grid.IsWall(h) && (onlyArea < 0 || map.AreaAt(h) == onlyArea);
    }

    /// <summary>
    /// A null cull disables culling. Otherwise only the screen point of the cell's centre is
    /// tested.
    /// </summary>
    private static bool Visible(IsoView iso, Hex cell, Rect2? cull)
        => cull is null || cull.Value.HasPoint(iso.P(W(cell)));

    /// <summary>Portail d'entrée : deux piliers encadrant chaque porte de l'entrée, reliés par une traverse.</summary>
    public static void AddEntranceGate(DepthList list, CanvasItem ci, IsoView iso, CastleMap map, int onlyArea, Rect2? cull)
    {
        // Only the entrance area has a gate, so a filter on any other area returns at once.
        int area = map.Entrance;
        if (onlyArea >= 0 && onlyArea != area) return;
        var skin = Skin;
        float post = iso.WallHigh * 1.05f;
        foreach (var side in map.Doors(area))
        {
            var cells = map.DoorCells(area, side).Select(W).ToList();
            // A side needs at least two door cells to give the pillars a direction.
            if (cells.Count < 2) continue;
            var start = cells[0];
            var end = cells[^1];
            var direction = (end - start).Normalized();
            // The pillars stand 0.7 world units beyond the first and last door cells, along the
            // line between them.
            var left = start - direction * 0.7f;
            var right = end + direction * 0.7f;
            var middle = (left + right) / 2f;
            // Culling tests only the gate's midpoint.
            if (cull is not null && !cull.Value.HasPoint(iso.P(middle))) continue;
            void Pillar(Vector2 world)
                => list.Add(world.X + world.Y + 0.55f,
                    () => DrawPrism(ci, iso, world, 0.55f, post, skin.Gate, 1f, 0f, true, skin.Gate.Lightened(0.15f)));
            Pillar(left);
            Pillar(right);
            // The crossbar's key is the larger pillar key plus 0.6, so it is queued after both
            // pillars (0.55) and spans them at post height. It is at least 6 px thick, with a 2 px
            // trim line and a knob at its middle.
            list.Add(Mathf.Max(left.X + left.Y, right.X + right.Y) + 0.6f,
                () =>
                {
                    var l = iso.P(left, post);
                    var r = iso.P(right, post);
                    ci.DrawLine(l, r, skin.Gate.Darkened(0.2f), Mathf.Max(6f, iso.HalfW * 0.35f));
                    ci.DrawLine(l, r, skin.GateTrim, 2f);
                    var mid = (l + r) / 2f;
                    ci.DrawCircle(mid + new Vector2(0f, -2f), Mathf.Max(4f, iso.HalfW * 0.14f), skin.GateTrim);
                });
        }
    }

    public static void DrawStartTile(CanvasItem ci, IsoView iso, Hex cell, CosmeticDef skin)
    {
        // HtmlColorOr falls back to a grey when the cosmetic colour is missing or invalid. The outline
        // defaults to that paint darkened by 30 percent.
        var paint = HtmlColorOr(skin.Color, new Color(0.54f, 0.54f, 0.50f, 1f));
        var outline = HtmlColorOr(skin.Color2, paint.Darkened(0.3f));
        var center = W(cell);
        ci.DrawColoredPolygon(iso.Cell(cell, 0.92f), new Color(paint, 0.85f));
        ci.DrawPolyline(Closed(iso.Cell(cell, 0.92f)), outline, 2f);
        ci.DrawPolyline(Closed(iso.Circle(center, 0.3f, 18)), outline, 2f);
        // Six dots sit at the hexagon corners scaled by 0.38, between the inner ring (0.3) and the
        // tile edge (0.92).
        for (int i = 0; i < 6; i++)
        {
            var offset = IsoView.HexCorner(i) * 0.38f;
            ci.DrawCircle(iso.P(center + offset), Mathf.Max(1.5f, iso.HalfW * 0.05f), outline);
        }
    }

    /// <summary>Prisme hexagonal : faces visibles ombrées, dessus plat facultatif.</summary>
    public static void DrawPrism(CanvasItem ci, IsoView iso, Vector2 center, float scale, float h,
        Color baseColor, float alpha = 1f, float z0 = 0f, bool top = true, Color? topColor = null)
    {
        // low and high are the same hexagon at heights z0 and z0 + h. Side face i joins corners i
        // and i + 1 of both.
        var low = iso.Cell(center, scale, z0);
        var high = iso.Cell(center, scale, z0 + h);
        for (int i = 0; i < 6; i++)
        {
            int j = (i + 1) % 6;
            // The sum of the two corners points outward from face i. Faces whose sum has X + Y at
            // or below 0.01 face away and are skipped; of the rest, those with X > Y get the
            // darker shade.
            var side = IsoView.HexCorner(i) + IsoView.HexCorner(j);
            if (side.X + side.Y <= 0.01f) continue; // face arrière, invisible
            float shade = side.X > side.Y ? 0.38f : 0.18f;
            ci.DrawColoredPolygon(new[] { low[i], low[j], high[j], high[i] }, new Color(baseColor.Darkened(shade), alpha));
        }
        // The top is drawn after the sides so it covers their upper edges. With top false the
        // prism stays open, as the sky underside uses it.
        if (top)
        {
            ci.DrawColoredPolygon(high, new Color(topColor ?? baseColor.Lightened(0.12f), alpha));
            ci.DrawPolyline(Closed(high), new Color(0, 0, 0, 0.25f * alpha), 1f);
        }
    }

    /// <summary>Mur texturé : la tuile répétée par segments sur chaque face visible, ombrée selon la face, et sur le dessus.</summary>
    public static void DrawWall(CanvasItem ci, IsoView iso, Vector2 center, float h, Texture2D tile)
    {
        var low = iso.Cell(center, 1f, 0f);
        // Heights are in the view's pixel units: each face is built by shifting the base corners
        // up the screen by bottom and top.
        var segment = iso.HalfW * 0.95f;
        for (int i = 0; i < 6; i++)
        {
            int j = (i + 1) % 6;
            var side = IsoView.HexCorner(i) + IsoView.HexCorner(j);
            if (side.X + side.Y <= 0.01f) continue;
            // Face shading is baked into a grey vertex colour: 0.58 for faces with X > Y and 0.80
            // for the others.
            var faceColor = Gray(side.X > side.Y ? 0.58f : 0.80f);
            var colors = new[] { faceColor, faceColor, faceColor, faceColor };
            // Même tuile sur chaque segment de hauteur bornée : la maçonnerie n'est pas étirée.
            for (float bottom = 0; bottom < h - 0.5f; bottom += segment)
            {
                // Each segment is at most one tile high. The last segment is cut short and its top
                // UV lowered to match, so the tile is cropped, not squeezed: h = 2.5 segments
                // gives two full tiles and a third showing its lower half (topBlend 0.5). The loop
                // also stops once less than half a pixel remains.
                float top = Mathf.Min(h, bottom + segment);
                float topBlend = 1f - (top - bottom) / segment;
                var poly = new[] { low[i] + new Vector2(0f, -bottom), low[j] + new Vector2(0f, -bottom),
                    low[j] + new Vector2(0f, -top), low[i] + new Vector2(0f, -top) };
                var uv = new[] { new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, topBlend), new Vector2(0f, topBlend) };
                ci.DrawPrimitive(poly, colors, uv, tile);
            }
        }
        // The top reuses the same tile through HexUv, untinted, with a darker outline than
        // DrawPrism's.
        var high = iso.Cell(center, 1f, h);
        ci.DrawPolygon(high, new[] { Colors.White, Colors.White, Colors.White, Colors.White, Colors.White, Colors.White }, HexUv, tile);
        ci.DrawPolyline(Closed(high), new Color(0, 0, 0, 0.30f), 1f);
    }

    /// <summary>Mur d'une cellule : texturé si l'habillage porte des murs, sinon prisme de pierre.</summary>
    public static void DrawWallCell(CanvasItem ci, IsoView iso, Hex cell, float h)
    {
        // Makes the same textured or stone choice as the wall pass of AddWalls, but draws at once
        // instead of queuing.
        var walls = Skin.WallTex;
        if (walls.Length > 0)
            DrawWall(ci, iso, W(cell), h, Visuals.Pick(walls, CellHash(cell) >> 3));
        else DrawPrism(ci, iso, W(cell), 1f, h, Stone, top: true, topColor: Skin.WallTop);
    }

    /// <summary>Sol d'une cellule : texture de l'habillage, sinon couleur alternée.</summary>
    public static void DrawFloorCell(CanvasItem ci, IsoView iso, Hex cell)
    {
        // Uses DrawFloor's per-cell shade rule, but without the per-area tone or the entrance
        // grass, so such a cell can differ slightly from its neighbours.
        var shade = ((cell.Q - cell.R) % 3 + 3) % 3;
        var tiles = Skin.FloorTex;
        if (tiles is not null)
        {
            var textures = shade == 0 && tiles.Alt.Length > 0 ? tiles.Alt : tiles.Tiles;
            DrawTexturedCell(ci, iso, Visuals.Pick(textures, CellHash(cell) >> 3), W(cell), 1f, Gray(tiles.Brightness));
        }
        else ci.DrawColoredPolygon(iso.Cell(cell, 1f), shade == 0 ? FloorAlt : Floor, null, null);
    }

    /// <summary>Teinte des cellules de passage sur les plans vus de dessus.</summary>
    public static readonly Color CorridorTint = new(0.42f, 0.36f, 0.30f, 1f);

    /// <summary>Teinte d'une salle sur les plans, selon son genre : entrée herbeuse, salle du boss
    /// rouge, salle des coffres dorée, pierre sinon.</summary>
    public static Color RoomKindTint(RoomKind kind) => kind switch
    {
        RoomKind.Entrance => new Color(0.30f, 0.45f, 0.22f, 1f),
        RoomKind.Exit => new Color(0.55f, 0.20f, 0.15f, 1f),
        RoomKind.Vault => new Color(0.70f, 0.56f, 0.28f, 1f),
        _ => new Color(0.30f, 0.26f, 0.24f, 1f),
    };

    /// <summary>Coffre de la salle des coffres : caisse de bois cerclée d'or, couvercle ouvert et
    /// vide une fois pillé.</summary>
    public static void DrawChest(CanvasItem ci, IsoView iso, Vector2 w, bool looted)
    {
        DrawPrism(ci, iso, w, 0.55f, iso.HalfW * 0.45f, DoorWood);
        var top = iso.P(w) - new Vector2(0, iso.HalfW * 0.45f);
        if (looted)
            ci.DrawLine(top - new Vector2(iso.HalfW * 0.3f, 0), top - new Vector2(iso.HalfW * 0.3f, iso.HalfW * 0.4f), Wood, 3f);
        else
            ci.DrawCircle(top, Mathf.Max(2f, iso.HalfW * 0.1f), Ui.Gold);
    }

    /// <summary>Arbre de la lisière : tronc et houppier ; la variante décale la teinte et la forme
    /// d'un arbre à l'autre.</summary>
    public static void DrawTree(CanvasItem ci, IsoView iso, Vector2 w, float size, int variant)
    {
        DrawPrism(ci, iso, w, 0.18f * size, iso.HalfW * 0.7f * size, Bark);
        var crown = iso.P(w) - new Vector2(0, iso.HalfW * (0.7f + 0.45f) * size);
        var leaf = Foliage.Lightened(variant % 3 * 0.08f);
        float r = iso.HalfW * 0.55f * size;
        ci.DrawCircle(crown + new Vector2(0, r * 0.3f), r, leaf.Darkened(0.2f));
        ci.DrawCircle(crown + new Vector2((variant % 2 == 0 ? -1 : 1) * r * 0.35f, 0), r * 0.7f, leaf);
    }

    /// <summary>Herse : socle bas et barreaux verticaux.</summary>
    public static void DrawPortcullis(CanvasItem ci, IsoView iso, Vector2 w)
    {
        // A dark base a quarter of the low wall's height, then five bars spaced 0.16 HalfW apart
        // rising to 0.85 of the high wall, capped by a crossbar 0.8 HalfW wide.
        DrawPrism(ci, iso, w, 0.90f, iso.WallLow * 0.25f, new Color(0.20f, 0.20f, 0.22f, 1f));
        var bottom = iso.P(w);
        var top = iso.P(w, iso.WallHigh * 0.85f);
        for (int b = -2; b <= 2; b++)
        {
            var o = new Vector2(b * iso.HalfW * 0.16f, 0f);
            ci.DrawLine(bottom + o, top + o, new Color(0.35f, 0.33f, 0.32f, 1f), 3f);
        }
        ci.DrawLine(top + new Vector2(-iso.HalfW * 0.4f, 0f), top + new Vector2(iso.HalfW * 0.4f, 0f), new Color(0.30f, 0.28f, 0.27f, 1f), 4f);
    }

    /// <summary>Sortie : ouverte, la cellule luit ; fermée, socle et sprite de porte du décor, ou palissade de bois
    /// si le décor ne porte pas de porte. <c>sprite</c> à faux laisse le sprite à l'appelant.</summary>
    public static void DrawExitDoor(CanvasItem ci, IsoView iso, Hex cell, bool open, bool sprite = true)
    {
        var c = W(cell);
        var skin = Skin;
        // Open exits glow with DoorGlow. Closed ones show a short stone base under the decor's
        // closed-door sprite, or a full low-wall base with a wooden post when the decor has no
        // closed door.
        if (open)
        {
            ci.DrawColoredPolygon(iso.Cell(cell, 1f), new Color(skin.DoorGlow, 0.55f));
            ci.DrawPolyline(Closed(iso.Cell(cell, 0.8f)), skin.DoorGlow, 2f);
            // The sprite is drawn here only when sprite is true. AddWalls passes false and queues
            // one sprite for all the exit cells.
            if (skin.DoorOpen is not null && sprite) DrawSprite(ci, iso, skin.DoorOpen, c, iso.WallHigh * 1.2f);
        }
        else if (skin.DoorClosed is not null)
        {
            DrawPrism(ci, iso, c, 1f, iso.WallLow * 0.4f, Stone.Darkened(0.35f));
            if (sprite) DrawSprite(ci, iso, skin.DoorClosed, c, iso.WallHigh * 1.2f);
        }
        else  // palissade de bois
        {
            DrawPrism(ci, iso, c, 1f, iso.WallLow, Stone.Darkened(0.2f));
            var top = iso.P(c, iso.WallHigh * 0.9f);
            var foot = iso.P(c, iso.WallLow);
            ci.DrawLine(foot, top, skin.Door, Mathf.Max(4f, iso.HalfW * 0.4f));
            // Three rungs cross the post at a quarter, a half and three quarters of its height,
            // with a DoorGlow knob on top.
            for (int b = 1; b <= 3; b++)
            {
                var p = foot.Lerp(top, b / 4f);
                ci.DrawLine(p + new Vector2(-iso.HalfW * 0.25f, 0f), p + new Vector2(iso.HalfW * 0.25f, 0f), skin.Door.Darkened(0.55f), 2f);
            }
            ci.DrawCircle(top, Mathf.Max(2f, iso.HalfW * 0.08f), skin.DoorGlow);
        }
    }

    /// <summary>Corps d'un acteur : ombre, pied conique aplati, tête ronde ; renvoie le centre de la tête.</summary>
    public static Vector2 DrawBody(CanvasItem ci, IsoView iso, Vector2 world, float radius, Color color,
        Color outline, float outlineWidth = 2f, float alpha = 1f)
    {
        // The shadow disc is slightly wider than the body, and its alpha is scaled by the body's.
        ci.DrawColoredPolygon(iso.Circle(world, radius * 1.05f, 18), new Color(Shadow.R, Shadow.G, Shadow.B, Shadow.A * alpha));
        // headPx is the radius in pixels, and the head sits 1.3 headPx above the feet.
        float headPx = iso.Px(radius);
        var feet = iso.P(world);
        var head = iso.P(world, headPx * 1.3f);
        var body = new Color(color.Darkened(0.2f), alpha);
        // The body is a trapezoid 1.6 headPx wide at the feet and 2 headPx wide at the head, drawn
        // over a ground disc of radius 0.65.
        ci.DrawColoredPolygon(new[] { feet + new Vector2(-headPx * 0.8f, 0), feet + new Vector2(headPx * 0.8f, 0),
            head + new Vector2(headPx, 0), head + new Vector2(-headPx, 0) }, body);
        ci.DrawColoredPolygon(iso.Circle(world, radius * 0.65f, 16), body);
        ci.DrawCircle(head, headPx, new Color(color, alpha));
        ci.DrawArc(head, headPx, 0f, Mathf.Tau, 24, new Color(outline, outline.A * alpha), outlineWidth);
        // The head centre is returned so callers can place a letter or a crown on it.
        return head;
    }

    /// <summary>Fermé d'un chemin : ajoute le premier point en fin de liste, pour un tracé continu.</summary>
    public static Vector2[] Closed(Vector2[] pts)
    {
        // The copy is one element longer, with the first point repeated at the end. An empty array
        // throws on pts[0].
        var closed = new Vector2[pts.Length + 1];
        pts.CopyTo(closed, 0);
        closed[^1] = pts[0];
        return closed;
    }

    /// <summary>Danger : disque ou capsule, annoncé par un front qui avance, plein une fois actif.</summary>
    public static void DrawHazard(CanvasItem ci, IsoView iso, in Hazard hz)
    {
        bool active = hz.Phase == HazardPhase.Active;
        // Damaging hazards take the telegraph colour before impact and the danger colour after;
        // the others take the glue colour.
        var accent = hz.Damaging ? (active ? ActiveDanger : Telegraph) : GlueColor;
        // t is telegraph progress from 0 to 1, and a zero total counts as complete, which avoids
        // dividing by zero. Example: TelegraphTotal 20 and TicksToImpact 5 give t = 0.75 and a
        // fill alpha of 0.14 + 0.15 = 0.29.
        float t = active || hz.TelegraphTotal == 0 ? 1f : 1f - hz.TicksToImpact / (float)hz.TelegraphTotal;
        var fill = new Color(accent, active ? 0.45f : 0.14f + 0.20f * t);
        var line = new Color(accent, 0.95f);
        var accentLine = new Color(accent, 0.30f);
        var a = F(hz.A);
        var b = F(hz.B);
        float r = hz.Radius.ToFloat();
        // An active lava flow lays animated lava when the lava effect has frames.
        if (active && hz.Source == HazardSource.Lava && Visuals.Effect("lave") is { Length: > 0 } lava)
        {
            // Nappe de lave au sol, frames décalées d'une cellule à l'autre.
            foreach (var cell in HexGeometry.Disc(CellAt(a), Mathf.CeilToInt(r))
                .Where(h => (W(h) - a).Length() <= r - 0.35f))
            {
                // The cells are those within ceil(r) of the nearest cell whose centres lie at
                // least 0.35 inside the radius. Each frame advances every 350 ms and is offset by
                // the cell hash, so neighbouring cells run out of step.
                int frame = (int)(((long)(Time.GetTicksMsec() / 350) + CellHash(cell)) % lava.Length);
                ci.DrawPolygon(iso.Cell(cell, 1f), new[] { Colors.White, Colors.White, Colors.White, Colors.White, Colors.White, Colors.White }, HexUv, lava[frame]);
            }
            // The zone fill drops to 0.15 alpha so the lava stays visible under it.
            fill = new Color(fill, 0.15f);
        }
        // front stays null once the hazard is active, so only a telegraphed hazard draws a growing
        // front.
        Vector2[] zone, front = null!;
        if (hz.Shape == HazardShape.Circle)
        {
            zone = iso.Circle(a, r);
            // The circular front grows from at least 0.02 up to the full radius as t rises.
            if (!active) front = iso.Circle(a, Mathf.Max(0.02f, r * t));
        }
        else
        {
            zone = iso.Capsule(a, b, r);
            // A capsule's front is a thinner capsule (0.6 r) reaching from A towards B for t of
            // the length.
            if (!active) front = iso.Capsule(a, a + (b - a) * t, r * 0.6f);
        }
        // Drawing order: fill, outline, front, then animated effects on top.
        ci.DrawColoredPolygon(zone, fill);
        ci.DrawPolyline(Closed(zone), line, 2f);
        if (front is not null) ci.DrawColoredPolygon(front, accentLine);

        DrawHazardEffect(ci, iso, hz, a, b, r, active);
    }

    /// <summary>Effets animés par-dessus un danger : glu, feu, ligne de flammes.</summary>
    private static void DrawHazardEffect(CanvasItem ci, IsoView iso, in Hazard hz, Vector2 a, Vector2 b, float r, bool active)
    {
        // The seed comes from the hazard's position, so hazards in different places run their
        // frames out of step. Because it truncates to an int, nearby positions can share a seed.
        int seed = (int)(a.X * 7 + a.Y * 13); // décale l'animation d'un danger à l'autre
        switch (hz.Source)
        {
            // Glue draws in either phase; fireballs, embers and flame jets draw only while active.
            case HazardSource.Glue when Visuals.EffectFrame("glu", seed, 3) is { } glue:
                DrawFlat(ci, iso, glue, a, r * 1.05f, new Color(1, 1, 1, 0.75f));
                break;
            case HazardSource.Fireball or HazardSource.Ember when active && Visuals.EffectFrame("feu", seed, 8) is { } flame:
                DrawFlat(ci, iso, flame, a, r * 1.10f);
                DrawSprite(ci, iso, flame, a, iso.HalfW * (0.8f + r), false, new Color(1, 1, 1, 0.85f));
                break;
            case HazardSource.Flames when active && hz.Shape == HazardShape.Capsule:
                // One sprite about every 0.55 units, with at least three. A line of length 2 gives
                // steps = ceil(3.64) = 4, so five sprites sit at 0, 0.25 … 1 along it. They
                // alternate fire and flame textures, are mirrored on odd indices, and grow from
                // 0.75 to 1.25 HalfW.
                int steps = Mathf.Max(2, Mathf.CeilToInt((b - a).Length() / 0.55f));
                for (int k = 0; k <= steps; k++)
                    if (Visuals.EffectFrame(k % 2 == 0 ? "feu" : "flamme", seed + k, 10) is { } burst)
                        DrawSprite(ci, iso, burst, a.Lerp(b, k / (float)steps), iso.HalfW * (0.75f + 0.5f * k / steps), (k & 1) == 1);
                break;
        }
    }

    /// <summary>Barre horizontale centrée sur un point, remplie à <paramref name="ratio"/>.</summary>
    public static void DrawBar(CanvasItem ci, Vector2 center, float width, float ratio, Color color)
    {
        // The bar is 5 px tall with its top edge at the centre's Y. The dark background is always
        // full width, and the fill covers the ratio clamped to 0..1 of it.
        var bar = new Rect2(center - new Vector2(width / 2f, 0), new Vector2(width, 5f));
        ci.DrawRect(bar, new Color(0, 0, 0, 0.7f));
        ci.DrawRect(new Rect2(bar.Position, new Vector2(width * Mathf.Clamp(ratio, 0f, 1f), 5f)), color);
    }

    /// <summary>
    /// Parses an HTML colour string, returning fallback for null or invalid input.
    /// </summary>
    internal static Color HtmlColorOr(string? html, Color fallback) => html != null && Color.HtmlIsValid(html) ? Color.FromHtml(html) : fallback;
}
