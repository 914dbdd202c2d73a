/*
 * Three mouse-transparent Godot controls draw menu previews. Each takes its content in a
 * constructor and paints it with the CastleDrawing and IsoView helpers. ElementPreview sets up an
 * isometric view around one floor tile and draws either an element kind or a named special case on
 * it. CastleMiniMap gathers the castle cell of every area, scales their world positions to fit the
 * control, and fills them with tints, with one room index shown highlighted. HeroPortrait advances
 * a timer every frame only when it has a sprite, and shows that sprite grey with a lock glyph when
 * locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Godot;

namespace Forteresse.Client;

/// <summary>An element shown on a floor tile; a guardian without a sprite falls back to a drawn body.</summary>
public partial class ElementPreview : Control {
    /// <summary>
    /// When set, this takes precedence over _special in _Draw.
    /// </summary>
    private readonly ElementKind? _kind;
    private readonly string? _id;
    private readonly GuardianDef? _boss;
    /// <summary>
    /// Left empty, the switch in _Draw falls to its default branch and draws a corridor corner.
    /// </summary>
    private readonly string _special = "";
    /// <summary>
    /// Reused across redraws; it is passed to AddElement and flushed right after, and only on the
    /// element-kind path.
    /// </summary>
    private readonly DepthList _depth = new();

    /// <summary>
    /// Leaves _kind null and _special empty, so a default-built preview draws the corridor corner.
    /// </summary>
    public ElementPreview() {}
    public ElementPreview(ElementKind kind, Vector2 size, string? id = null) {
        _kind = kind; _id = id;
        // Ignore lets mouse events pass through to the controls underneath.
        CustomMinimumSize = size; MouseFilter = MouseFilterEnum.Ignore;
    }
    public ElementPreview(string special, Vector2 size, GuardianDef? boss = null) {
        _special = special; _boss = boss;
        CustomMinimumSize = size; MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw() {
        // The cell size fits the tile to the control, e.g. 96×66 gives s = min(30, 30) = 30; the
        // origin sits at 62% of the height raised by s/2, here 40.92 − 15 = 25.92.
        var s = Math.Min(Size.X / 3.2f, Size.Y / 2.2f);
        var view = new IsoView(s, new Vector2(Size.X / 2, Size.Y * 0.62f - s / 2), 0, 0);
        // A floor tile anchoring the element.
        var diamond = view.Cell(Vector2.Zero, 1.6f);
        DrawColoredPolygon(diamond, new Color(CastleDrawing.Floor.Lightened(0.12f), 0.85f));
        DrawPolyline(CastleDrawing.Closed(diamond), new Color(0, 0, 0, 0.35f));
        if (_kind is { } k) {
            // The element is drawn at the tile centre, facing NE, as a Guard monster, with the
            // optional id.
            CastleDrawing.AddElement(_depth, this, view, k, Vector2.Zero, CastleDrawing.W(HexDir.NorthEast), 1f, MonsterBehavior.Guard, _id);
            _depth.Flush();
            return;
        }
        switch (_special) {
            case "gardien":
                // A null _boss falls back to ContentDb.GuardianDef.
                var boss = _boss ?? ContentDb.GuardianDef;
                // The guardian's radius sets the sprite height, or the size of the fallback body.
                var h = boss.Stats.Radius.ToFloat();
                if (Visuals.Guardian(boss.Id) is { } gardien) CastleDrawing.DrawSprite(this, view, gardien, Vector2.Zero, CastleDrawing.MonsterHeight(view, h));
                else {
                    // With no sprite, a body at 80% of the radius is drawn and labelled "G".
                    var head = CastleDrawing.DrawBody(this, view, Vector2.Zero, h * 0.8f, new Color(0.9f, 0.35f, 0.12f), new Color(0, 0, 0, 0.5f));
                    CastleDrawing.DrawLetter(this, head, view.Px(h * 0.8f), "G");
                }
                break;
            case "salle-de-sortie":
                CastleDrawing.DrawExitDoor(this, view, Hex.Zero, false, true);
                break;
            default:
                // A corridor: two walls meeting at a corner.
                CastleDrawing.DrawWallCell(this, view, new Hex(0, -1), view.WallHigh * 0.5f);
                CastleDrawing.DrawWallCell(this, view, new Hex(-1, 0), view.WallHigh * 0.5f);
                break;
        }
    }
}

/// <summary>The castle seen from above. The current room can be highlighted.</summary>
public partial class CastleMiniMap : Control {
    private readonly CastleData _castle;
    private readonly int _onlyRoom = -1;
    public int Highlight { get; set; } = -1;

    public CastleMiniMap() {}
    public CastleMiniMap(CastleData castle, Vector2 size, int onlyRoom = -1) {
        _castle = castle; _onlyRoom = onlyRoom;
        CustomMinimumSize = size; MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw() {
        // Each area of the castle (rooms, then entrance and vault) stands on one castle cell.
        // Hex.Zero is always included, so Min and Max below never run on an empty set.
        var hexes = new HashSet<Hex> { Hex.Zero };
        var map = new CastleMap(_castle);
        var roomCells = new Dictionary<Hex, int>();
        for (var i = 0; i < map.AreaCount; i++) { hexes.Add(map.Position(i)); roomCells.TryAdd(map.Position(i), i); }
        // Only the room fills are filtered; hexes still holds every cell, so the fit and the
        // outline cover the whole castle.
        if (_onlyRoom >= 0) roomCells = roomCells.Where(kv => kv.Value == _onlyRoom).ToDictionary(kv => kv.Key, kv => kv.Value);

        var lo = new Vector2(hexes.Min(c => CastleDrawing.W(c).X), hexes.Min(c => CastleDrawing.W(c).Y));
        var hi = new Vector2(hexes.Max(c => CastleDrawing.W(c).X), hexes.Max(c => CastleDrawing.W(c).Y));
        // The 0.001 floor avoids dividing by zero when all cells share an X or Y. E.g. a 200×100
        // control over a 10×4 extent gives scale = min(20, 25) = 20 and a vertical margin of (100
        // − 80)/2 = 10.
        var scale = Math.Min(Size.X / Math.Max(0.001f, hi.X - lo.X), Size.Y / Math.Max(0.001f, hi.Y - lo.Y));
        var origin = new Vector2((Size.X - (hi.X - lo.X) * scale) / 2 - lo.X * scale,
                                 (Size.Y - (hi.Y - lo.Y) * scale) / 2 - lo.Y * scale);
        Vector2 P(Vector2 w) => origin + w * scale;
        Vector2[] Cell(Hex h) {
            var pts = new Vector2[6];
            // Each hexagon is enlarged by 2%, so neighbouring polygons overlap slightly.
            for (var i = 0; i < 6; i++) pts[i] = P(CastleDrawing.W(h) + IsoView.HexCorner(i) * 1.02f);
            return pts;
        }

        // Highlight is compared with the room's position in _castle.Rooms; the default −1 matches
        // none.
        foreach (var (h, i) in roomCells)
            DrawColoredPolygon(Cell(h), i == Highlight ? new Color(1f, 0.93f, 0.7f) : CastleDrawing.RoomKindTint(map.Type(i).Kind));
        // The doors between areas, midway between their two cells.
        for (var i = 0; i < map.AreaCount; i++)
        foreach (var side in map.Doors(i))
            DrawCircle(P((CastleDrawing.W(map.Position(i)) + CastleDrawing.W(map.Position(i).Neighbor(side))) / 2), 1.3f, new Color(0.95f, 0.9f, 0.75f));
        // The outline of the castle.
        var round = new Color(0.16f, 0.12f, 0.1f);
        var middle = new Color(0.1f, 0.07f, 0.05f);
        foreach (var h in hexes)
        foreach (var n in Sides.All)
        {
            var neighbor = h.Neighbor(n);
            // The CompareTo test draws a shared wall only once per pair of cells.
            if (hexes.Contains(neighbor)) { if ((h.Q, h.R).CompareTo((neighbor.Q, neighbor.R)) < 0) DrawWindow(P, h, neighbor, round, middle); continue; }
            var here = CastleDrawing.W(h); var there = CastleDrawing.W(neighbor); var midpoint = here.Lerp(there, 0.5f);
            DrawDashedLine(P((here + midpoint) / 2), P((there + midpoint) / 2), round, 1.2f, 0.9f);
            DrawDashedLine(P(CastleDrawing.W(h - Hex.Zero)), P(here), round, 1.2f, 0.9f);
            DrawDashedLine(P(CastleDrawing.W(neighbor - Hex.Zero)), P(there), round, 1.2f, 0.9f);
        }
    }

    /// <summary>A wall with a window, seen from above, between two cells of the castle.</summary>
    private void DrawWindow(Func<Vector2, Vector2> P, Hex h, Hex n, Color round, Color middle) {
        var a = CastleDrawing.W(h); var b = CastleDrawing.W(n);
        var mid = ((a + CastleDrawing.W(Hex.Zero)) / 2 + (b + CastleDrawing.W(Hex.Zero)) / 2) / 2;
        // outward is the unit direction from the world origin toward mid; the 0.06 and 0.14 offsets
        // below are measured along it in world units.
        var outward = mid - CastleDrawing.W(Hex.Zero); outward = outward.Normalized();
        var inner = mid - outward * 0.06f;
        // Line projects both ends through the supplied mapping and draws antialiased.
        void Line(Vector2 u, Vector2 v, Color c, float w) => DrawLine(P(u), P(v), c, w, true);
        Line((a + mid) / 2, (b + mid) / 2, round, 2.0f);
        Line((a + mid) / 2, (a + inner) / 2, round, 1.6f); Line((a + mid) / 2, (a + mid) / 2 - outward * 0.14f, round, 1.6f);
        Line((b + mid) / 2, (b + inner) / 2, round, 1.6f); Line((b + mid) / 2, (b + mid) / 2 - outward * 0.14f, round, 1.6f);
        var center = (mid + inner) / 2;
        Line(mid - outward * 0.14f, inner, round, 1.6f); Line((mid - outward * 0.14f + center) / 2, (inner + center) / 2, round, 1.3f);
        Line((mid - outward * 0.14f).Lerp(center, 0.5f), inner.Lerp(center, 0.5f), round, 1.3f);
        Line(center - outward * 0.14f, center + outward * 0.14f, round, 1.3f);
        Line((a + center) / 2, (b + center) / 2, middle, 0.8f);
        Line((a + (center + mid) / 2) / 2, (b + (center + mid) / 2) / 2, middle, 0.7f);
        Line((a + (center + inner) / 2) / 2, (b + (center + inner) / 2) / 2, middle, 0.7f);
        DrawLine(P(mid - outward * 0.14f), P(center - outward * 0.14f), new Color(0.93f, 0.88f, 0.7f), 0.8f, true);
        DrawLine(P(mid + outward * 0.14f), P(center + outward * 0.14f), new Color(0.93f, 0.88f, 0.7f), 0.8f, true);
        DrawDashedLine(P((a + mid) / 2), P(mid), new Color(0.16f, 0.12f, 0.1f, 0.7f), 0.9f, 0.8f);
        DrawDashedLine(P((b + mid) / 2), P(mid), new Color(0.16f, 0.12f, 0.1f, 0.7f), 0.9f, 0.8f);
    }
}

/// <summary>An animated hero. Locked: the image in grey, with a lock.</summary>
public partial class HeroPortrait : Control {
    private readonly Color _color;
    private readonly bool _locked;
    private readonly CharacterSprite? _sprite;
    private double _time;
    /// <summary>
    /// Any unlisted id, including the empty string, gets Ui.Text.
    /// </summary>
    public static Color ClassColor(string id) => id switch {
        "rempart" => new Color(0.85f, 0.62f, 0.3f), "arbaletriere" => new Color(0.45f, 0.75f, 0.45f),
        "arcaniste" => new Color(0.5f, 0.55f, 0.95f), "menestrelle" => new Color(0.9f, 0.4f, 0.65f), _ => Ui.Text,
    };
    public HeroPortrait() {}
    public HeroPortrait(Color color, bool locked, Vector2 size, string classId = "") {
        // An empty classId means no sprite is looked up.
        _color = color; _locked = locked; _sprite = classId.Length > 0 ? Visuals.Hero(classId) : null;
        CustomMinimumSize = size; MouseFilter = MouseFilterEnum.Ignore;
        // Processing is enabled only when there is a sprite, so the timer and per-frame redraw run
        // only then.
        SetProcess(_sprite is not null);
    }
    /// <summary>
    /// _time accumulates seconds and feeds sprite.Loop to choose the animation frame.
    /// </summary>
    public override void _Process(double delta) { _time += delta; QueueRedraw(); }
    /// <summary>Sans sprite, rien n'est dessiné.</summary>
    public override void _Draw() { if (_sprite is not null) DrawSprite(_sprite); }
    private void DrawSprite(CharacterSprite sprite) {
        // Height is limited by 74% of the height and 130% of the width, e.g. 100×120 gives 88.8,
        // with the feet at y = 60 + 44.4 = 104.4.
        var h = Math.Min(Size.Y * 0.74f, Size.X * 1.3f);
        var feet = new Vector2(Size.X / 2, Size.Y * 0.5f + h * 0.5f);
        // Scaling Y by 0.3 flattens the circle into an elliptical shadow under the feet; the reset
        // that follows keeps the sprite unsquashed.
        DrawSetTransform(feet, 0, new Vector2(1f, 0.3f));
        DrawCircle(Vector2.Zero, h * 0.28f, new Color(0, 0, 0, 0.45f));
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        sprite.Draw(this, "repos", 7, sprite.Loop("repos", _time), feet, h,
            _locked ? new Color(0.45f, 0.44f, 0.46f) : Colors.White);
        if (_locked) {
            // The lock glyph is 24% of the smaller side, centred on the control.
            var g = Math.Min(Size.X, Size.Y) * 0.24f;
            Glyph.Paint(this, GlyphKind.Lock, new Rect2(new Vector2(Size.X / 2 - g / 2, Size.Y * 0.5f - g / 2), new Vector2(g, g)), Ui.Muted);
        }
    }
}
