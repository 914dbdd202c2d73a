/*
 * Draws a fixed, non-interactive view of one castle room with a trial cosmetic applied, reusing
 * the board's CastleDrawing routines. Each _Draw builds a fresh map and grid from the castle data
 * and picks the entrance or vault room. It fits the zoom to the control, then draws terrain,
 * floor, the optional start tile and finally the walls.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// A small, unclickable preview of the castle for cosmetic shops:
/// the current map with one cosmetic of the family swapped in. It borrows its
/// drawing from the main board (<see cref="CastleDrawing"/>); an optional start
/// tile shows above the entrance hall.
/// </summary>
public partial class CastleSkinPreview : Control
{
    private readonly CastleData _castle;
    /// <summary>The cosmetic worn in the preview.</summary>
    public CosmeticDef TryOn { get; set; }
    /// <summary>True shows the entrance hall, false the vault chamber.</summary>
    public bool Entrance { get; set; }
    /// <summary>The worn start tile, drawn above the start room.</summary>
    public CosmeticDef StartTile { get; set; }
    private readonly DepthList _depth = new DepthList();

    /// <summary>
    /// Leaves the castle null, so _Draw returns without drawing anything.
    /// </summary>
    public CastleSkinPreview()
    {
    }

    public CastleSkinPreview(CastleData castle, Vector2 size)
    {
        _castle = castle;
        CustomMinimumSize = size;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
    }

    public override void _Ready()
    {
        // Zoom and centering are derived from Size, so a resize has to trigger a redraw.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        if (_castle == null || _castle.RoomCount == 0)
        {
            return;
        }
        var map = new CastleMap(_castle);
        TileGrid grid = map.BuildGrid();
        int room = Entrance ? map.Entrance : map.Vault;
        CastleDrawing.Use(_castle, TryOn);
        // Taking the smaller of the two axis ratios makes the view fit both width and height, and
        // the 0.95 factor leaves a margin.
        float zoom = Mathf.Min(Size.X / 27.303f, Size.Y / 15.6515f) * 0.95f;
        Vector2 center = CastleDrawing.W(map.Center(room));
        // Nudged below center.
        var view = new IsoView(zoom, new Vector2(Size.X / 2f, Size.Y / 2f + zoom) - new Vector2((center.X - center.Y) * zoom, (center.X + center.Y) * zoom / 2f), 0, 0);
        CastleDrawing.DrawTerrain(this, view, new Rect2(Vector2.Zero, Size), map, grid, room);
        CastleDrawing.DrawFloor(this, view, map, grid, room);
        // The start tile, above the starting room.
        if (Entrance && StartTile != null)
        {
            CastleDrawing.DrawStartTile(this, view, map.HeroSpawnCell, StartTile);
        }
        // Walls are queued in the depth list and only drawn when Flush runs, so Flush must follow
        // AddWalls on every draw.
        CastleDrawing.AddWalls(_depth, this, view, map, grid, room);
        _depth.Flush();
    }
}
