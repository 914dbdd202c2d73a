/*
 * The plan of a castle seen from above: every area of its CastleMap (rooms, entrance, vault) as
 * hexagon cells, the passages in the corridor tint and each room in the tint of its kind, fitted
 * to the control. With fill it sits on a framed panel. An interactive plan lights the room under
 * the pointer and names it in its tooltip; otherwise it ignores the mouse. RoomName gives the
 * name of an area, lower-case so callers can put it mid-sentence or capitalise it.
 */
using System;
using System.Linq;
using Forteresse.Simulation.Castle;
using Godot;

namespace Forteresse.Client;

/// <summary>Plan d'un château vu de dessus ; la salle survolée s'éclaire et se nomme.</summary>
public partial class CastlePlan : Control
{
    private readonly CastleData? _castle;
    private readonly bool _fill;
    private CastleMap? _map;
    private int _hover = -1;
    // Set by each draw: world -> control mapping, read back by the hover test.
    private Vector2 _origin;
    private float _scale = 1f;

    public CastlePlan() { }

    public CastlePlan(CastleData castle, Vector2 size, bool fill = true, bool interactive = true)
    {
        _castle = castle;
        _fill = fill;
        CustomMinimumSize = size;
        MouseFilter = interactive ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
        MouseExited += () => Hover(-1);
    }

    /// <summary>Nom d'une zone du château, en minuscules : « entrée », « salle des coffres »,
    /// « salle du boss » ou « salle N ».</summary>
    public static string RoomName(CastleMap map, int area) =>
        map.IsEntrance(area) ? "entrée"
        : map.IsVault(area) ? "salle des coffres"
        : area == map.ExitRoom ? "salle du boss"
        : $"salle {area + 1}";

    private CastleMap? Map => _map ??= _castle is { RoomCount: > 0 } ? new CastleMap(_castle) : null;

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        if (_fill) DrawStyleBox(Ui.Box(Ui.Panel, Ui.Frame), rect);
        if (Map is not { } map) return;
        var cells = Enumerable.Range(0, map.AreaCount).SelectMany(a => map.Cells(a).Select(h => (Area: a, Cell: h))).ToList();
        if (cells.Count == 0) return;
        // Fit the cells' world extent (plus a cell radius) into the control, less a 6 px margin.
        var lo = new Vector2(cells.Min(c => CastleDrawing.W(c.Cell).X), cells.Min(c => CastleDrawing.W(c.Cell).Y)) - Vector2.One * CastleDrawing.CellRadius;
        var hi = new Vector2(cells.Max(c => CastleDrawing.W(c.Cell).X), cells.Max(c => CastleDrawing.W(c.Cell).Y)) + Vector2.One * CastleDrawing.CellRadius;
        _scale = Math.Min((Size.X - 12) / Math.Max(0.001f, hi.X - lo.X), (Size.Y - 12) / Math.Max(0.001f, hi.Y - lo.Y));
        _origin = (Size - (hi - lo) * _scale) / 2 - lo * _scale;
        foreach (var (area, cell) in cells)
        {
            var type = map.Type(area);
            var tint = type.IsPassageCell(map.ToLocal(area, cell)) ? CastleDrawing.CorridorTint : CastleDrawing.RoomKindTint(type.Kind);
            var pts = new Vector2[6];
            // Each hexagon is enlarged by 2%, so neighbouring cells overlap and leave no seam.
            for (var i = 0; i < 6; i++) pts[i] = _origin + (CastleDrawing.W(cell) + IsoView.HexCorner(i) * 1.02f) * _scale;
            DrawColoredPolygon(pts, area == _hover ? tint.Lightened(0.35f) : tint);
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only the pointer's moves are read; clicks go on to the parent (a card, a row).
        if (e is InputEventMouseMotion m && Map is { } map)
            Hover(map.AreaAt(CastleDrawing.CellAt((m.Position - _origin) / _scale)));
    }

    private void Hover(int area)
    {
        if (area == _hover) return;
        _hover = area;
        TooltipText = area >= 0 && Map is { } map ? char.ToUpperInvariant(RoomName(map, area)[0]) + RoomName(map, area)[1..] : "";
        QueueRedraw();
    }
}
