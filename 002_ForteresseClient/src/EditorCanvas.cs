/*
 * Turns mouse and key input into edits on the editor's draft castle, and draws that draft in
 * isometric view on two child layers. Rebuild derives the map, tile grid and posted guards from
 * the draft, and those are then read by the input, hover and drawing code. Every pointer move runs
 * UpdateHover, which works out the room, cell and local position under the pointer, checks whether
 * a placement there is allowed, and sends a text to the editor. Clicks go to ArchitectScreen
 * methods, and a press can start an aim drag that ends on release or when the pointer leaves. The
 * scene layer draws the world at its own origin and is moved by ApplyView, so panning does not
 * redraw it, while the hover layer redraws on every change.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Forteresse.Client;
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Client;

/// <summary>Dessiné sur une salle : on <b>clique pour placer</b>, le survol montre le plan de
/// pose (emprise des pièges, portée et angle de vision), <b>glisser</b> pour orienter, <b>R</b>
/// pour tourner par paliers de 15°.</summary>
public partial class EditorCanvas : Control
{
    /// <summary>
    /// World radius of a room hexagon. It is also the distance within which a free slot catches the
    /// pointer, and the margin that limits panning.
    /// </summary>
    const float RoomExtent = CastleDrawing.RoomExtent;
    /// <summary>
    /// Used, with varying alpha, for the pull radius, the arrows and the member rings that
    /// DrawPullGroup draws.
    /// </summary>
    static readonly Color PullColor = new(1.00f, 0.50f, 0.22f, 1.0f); // orange = tir de masse

    /// <summary>
    /// Holds the draft, the current tool, kind and selection. Every click, aim and hover text goes
    /// through it.
    /// </summary>
    readonly ArchitectScreen _editor;
    /// <summary>
    /// Queue of the scene's depth-keyed draw calls, refilled and flushed on each DrawScene.
    /// </summary>
    readonly DepthList _depth = new();
    TileGrid? _grid;
    CastleMap? _map;
    // Le monde isométrique, centré sur `_center` (monde) à l'écran. Vue ajustée à la salle
    // (`Fit`) au chargement et quand la disposition change ; molette pour y zoomer, glisser à la
    // souris milieu (ou maj+glisser) pour y déplacer.
    Vector2 _center;
    /// <summary>
    /// Fit clamps this to [MinZoom, 40], and the mouse wheel clamps it to [MinZoom, MaxZoom].
    /// ApplyView, DrawScene and DrawHover do nothing while it is negative.
    /// </summary>
    float _zoom = -1; // <0 tant que le contrôle n'a pas encore de taille
    public const float MinZoom = 8, MaxZoom = 48;
    /// <summary>
    /// Set by panning and wheel zoom, and cleared by Fit. While it is true, neither a resize nor a
    /// layout change reframes the view.
    /// </summary>
    bool _userView;
    /// <summary>
    /// True from a middle press or a shift+left press until the matching release or until the
    /// pointer leaves.
    /// </summary>
    bool _panning;
    /// <summary>
    /// Last pointer position, reused by AimAtMouse and RefreshHover when no new event supplies one.
    /// </summary>
    Vector2 _mouse;
    (int Area, Hex Cell, FixVec2 Local)? _hover;
    Hex? _hoverSlot; // la case où la souris est
    string? _hoverReason; // pourquoi la pose ne va pas
    (int Area, PlacedElement Element, Vector2 At, bool Moved, bool New)? _aiming; // orienter l'objet glissé
    /// <summary>
    /// Lets UpdateHover skip its work when the hovered area, cell and slot are unchanged.
    /// </summary>
    bool _hoverValid; // faux tant que le survol doit être reconstruit
    HoverLayer? _overlay; // couche qui ne dessine que le survol
    SceneLayer? _scene; // couche de fond qui retrace la salle (sol, murs, monstres)
    /// <summary>
    /// Rebuilt with the map. SelectedPosted, HoveredPosted and DrawPullGroup look guards up here by
    /// reference.
    /// </summary>
    List<PostedMonster> _posted = new(); // les gardes posés, pour le calcul du tir de masse
    /// <summary>
    /// Compared in Rebuild; only a change in room positions triggers an automatic Fit.
    /// </summary>
    string _layout = ""; // positions des salles, pour savoir quand recadrer la vue

    public EditorCanvas() { }
    public EditorCanvas(ArchitectScreen editor) { _editor = editor; }

    /// <summary>
    /// The origin offset is minus the projected center under the (x−y, (x+y)/2)·zoom mapping that
    /// Fit inverts, plus half the control size. For example, center (2,1) at zoom 10 gives
    /// (-10,-15)+Size/2, which puts that world point at the middle of the control.
    /// </summary>
    public IsoView Iso => new(_zoom, new Vector2(-(_center.X - _center.Y) * _zoom, -(_center.X + _center.Y) * _zoom / 2f) + Size / 2f);

    public override void _Ready()
    {
        // Stop keeps mouse events on this control so they reach _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;
        // Added first so it draws beneath the hover layer. It is not anchored: ApplyView positions
        // it.
        _scene = new SceneLayer(this);
        AddChild(_scene); // le sol, les murs et les monstres
        // The overlay fills the control and draws in screen space with the full Iso, origin
        // included.
        _overlay = new HoverLayer(this);
        _overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_overlay);
        // A resize reframes the rooms unless the user has panned or zoomed, then repositions the
        // scene layer.
        Resized += () => { if (!_userView) Fit(); ApplyView(); };
        // Builds the map before the first draw; the first Fit can also happen here once the size
        // is known.
        Rebuild();
    }

    /// <summary>
    /// Redraws the background, the scene layer and, through ApplyView, the hover layer.
    /// </summary>
    void Redraw() { QueueRedraw(); _scene?.QueueRedraw(); ApplyView(); }

    /// <summary>La couche de fond dessine le monde à l'origine : on la décale sur le centrage de
    /// la vue, et le survol est à refaire.</summary>
    void ApplyView()
    {
        // Nothing to place until the scene layer exists and Fit has set a zoom.
        if (_scene == null || _zoom < 0) return;
        // DrawScene uses an origin-free IsoView, so moving the layer by Iso.Origin applies
        // centering and panning without redrawing the scene.
        _scene.Position = Iso.Origin;
        // The screen-to-world mapping has changed, so the cached hover can no longer be trusted.
        _hoverValid = false;
        _overlay!.QueueRedraw();
    }

    public void Rebuild()
    {
        // Map, grid and posted guards are all derived from the current draft and must be rebuilt
        // together.
        _map = new CastleMap(_editor.Draft, null);
        _grid = _map.BuildGrid(true);
        _posted = CastleLayout.PostedMonsters(_editor.Draft, _map);
        // Joins every area position into one string, for example "p0;p1;p2", so that any added,
        // removed or moved room changes it.
        var layout = string.Join(";", Enumerable.Range(0, _map.AreaCount).Select(a => _map.Position(a).ToString()));
        if (layout != _layout) { _layout = layout; if (!_userView) Fit(); }
        Redraw();
    }

    /// <summary>Cadre toutes les salles, avec une marge pour les murs et les décorations qui
    /// dépassent.</summary>
    public void Fit()
    {
        // Skips the work until there is a map and the control is at least 10 px on each side.
        if (_map == null || Size.X < 10 || Size.Y < 10) return;
        // These are the room centers in world coordinates, and they are the points the framing
        // bounds.
        var centers = Enumerable.Range(0, _map.AreaCount).Select(a => CastleDrawing.W(_map.Center(a))).ToList();
        // Margin around the centers, scaled per side below: 1.30 on both u sides, 0.8 above and
        // 0.65 below.
        float half = CastleDrawing.RoomScreenHalfWidth;
        float u0 = centers.Min(c => c.X - c.Y) - half * 1.30f, u1 = centers.Max(c => c.X - c.Y) + half * 1.30f;
        float v0 = centers.Min(c => (c.X + c.Y) / 2f) - half * 0.8f, v1 = centers.Max(c => (c.X + c.Y) / 2f) + half * 0.65f;
        // Picks the tighter of width-fit and height-fit, after reserving 16 px of width and 150 px
        // of height. For example, a 1000×800 control with a u span of 60 and a v span of 40 gives
        // min(16.4, 16.25) = 16.25.
        _zoom = Mathf.Clamp(Mathf.Min((Size.X - 16) / (u1 - u0), (Size.Y - 150) / (v1 - v0)), MinZoom, 40);
        // Adding 6/_zoom in v moves the framed center by 6 screen pixels, whatever the zoom.
        float u = (u0 + u1) / 2f, v = (v0 + v1) / 2f + 6f / _zoom;
        // Inverse of u = x−y and v = (x+y)/2: x = v + u/2 and y = v − u/2.
        _center = new Vector2(v + u / 2f, v - u / 2f); // (u,v) = (x−y, (x+y)/2) → monde (x,z)
        _userView = false;
        Redraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        // No input is handled before Rebuild has made a map.
        if (_map == null) return;

        if (e is InputEventMouseMotion m)
        {
            // Subtracts the world distance the pointer moved, so the ground follows the cursor.
            // The center is then kept inside the room and slot bounds widened by RoomExtent. Only
            // ApplyView runs, so the scene is not redrawn.
            if (_panning) { var iso = Iso; _center -= iso.ToWorld(m.Position) - iso.ToWorld(m.Position - m.Relative); var (lo, hi) = WorldBounds(RoomExtent); _center = _center.Clamp(lo, hi); _userView = true; ApplyView(); return; }
            // Aiming continues while the left button is held anywhere over the canvas, not only
            // inside the element's room.
            if (_aiming is { } aim && (m.ButtonMask & MouseButtonMask.Left) != 0) // tracer la direction : elle te suit de partout dans la salle
            {
                var (area, element, start, moved, placing) = aim;
                _mouse = m.Position;
                // A 6 px dead zone: a shorter wobble still counts as a click, and a plain click on
                // an object turns it 15° on release.
                if (!moved && (m.Position - start).Length() <= 6) return;
                // Moved stays true from here on, so returning into the dead zone keeps aiming.
                _aiming = (area, element, start, true, placing);
                AimAtMouse(done: false);
                return;
            }
            // The hover is refreshed first so that drag edits act on the cell now under the
            // pointer.
            UpdateHover(m.Position);
            // Drag painting runs while the right button is held, or while the left button is held
            // with a group chosen and either the Erase tool or Place with a breakable kind.
            if (_hover is { } h && ((m.ButtonMask & MouseButtonMask.Right) != 0
                || ((m.ButtonMask & MouseButtonMask.Left) != 0 && _editor.Group != PaletteGroup.Rooms
                    && (_editor.Tool == EditorTool.Erase
                        || (_editor.Tool == EditorTool.Place && ElementIds.IsBreakable(_editor.Kind))))))
                _editor.ClickAt(h.Area, h.Local, erase: (m.ButtonMask & MouseButtonMask.Right) != 0, painting: true);
        }
        else if (e is InputEventMouseButton b)
        {
            // Press starts panning and release stops it, for the middle button or shift+left; the
            // event is consumed either way.
            if (b.ButtonIndex == MouseButton.Middle || (b.ButtonIndex == MouseButton.Left && (b.ShiftPressed || (!b.Pressed && _panning)))) { _panning = b.Pressed; AcceptEvent(); return; }
            // Of all releases, only a left release that ends an aim is acted on and accepted.
            if (!b.Pressed)
            {
                if (b.ButtonIndex == MouseButton.Left && _aiming is { } released)
                {
                    _mouse = b.Position;
                    FinishAim(released);
                    UpdateHover(b.Position);
                    AcceptEvent();
                }
                return;
            }
            // Each wheel notch scales zoom by 1.15 or by its inverse, around the pointer.
            if (b.Pressed && (b.ButtonIndex == MouseButton.WheelUp || b.ButtonIndex == MouseButton.WheelDown))
            { Zoom(b.Position, b.ButtonIndex == MouseButton.WheelUp ? 1.15f : 1 / 1.15f); }
            else if (b.Pressed && (b.ButtonIndex == MouseButton.Left || b.ButtonIndex == MouseButton.Right))
            {
                // A press may arrive without a prior move, so the hover is refreshed before
                // choosing the target.
                UpdateHover(b.Position);
                // A free slot takes the click first. A right click on a slot does nothing.
                if (_hoverSlot != null)
                {
                    if (b.ButtonIndex == MouseButton.Left) _editor.ClickSlot(_hoverSlot.Value);
                }
                else if (b.ButtonIndex == MouseButton.Left && !_editor.GuardianHeld && GuardianAt(b.Position)) _editor.ClickAt(_map.ExitRoom, CastleLayout.GuardianLocal(_editor.Draft), false, false); // sélectionner le Gardien
                else if (b.ButtonIndex == MouseButton.Left && _hover is { } hovered && _editor.AimableAt(hovered.Area, hovered.Local) is { } aimable) _aiming = (hovered.Area, aimable, b.Position, false, false); // viser juste en cliquant un objet orientable
                else if (b.ButtonIndex == MouseButton.Left && !_editor.GuardianHeld && _editor.Tool != EditorTool.Erase && MonsterAt(b.Position) is { } mon) _editor.ClickAt(mon.Area, mon.Element.Pos, false, false); // le monstre sous la souris
                else if (_hover is { } h) { if (_editor.ClickAt(h.Area, h.Local, erase: b.ButtonIndex == MouseButton.Right, painting: false) is { } placed) _aiming = (h.Area, placed, b.Position, false, true); } // l'objet posé s'oriente en glissant
                // The click may have changed the draft, so the hover reason and text are
                // recomputed.
                UpdateHover(b.Position); // le survol suit ce qu'on vient de changer
            }
            AcceptEvent();
        }
    }

    /// <summary>Oriente l'objet vers la souris ; <c>done</c> valide l'angle (au relâchement).</summary>
    void AimAtMouse(bool done)
    {
        // Called only while an aim is in progress; otherwise there is no element to turn.
        if (_aiming == null) return;
        var (area, el, _, _, _) = _aiming.Value;
        // The element's world position, the point the direction is measured from.
        var at = CastleDrawing.F(_map!.PositionOf(area, el));
        var delta = Iso.ToWorld(_mouse) - at;
        // Within 0.25 world units the direction is unreliable. On release the current world angle
        // is committed again so that the aim still ends.
        if (delta.Length() < 0.25f)
        {
            if (done) _editor.Aim(area, el, _map.ToWorldAngle(area, el.AngleTenths), true); // trop près de l'objet : il garde son angle
            return;
        }
        // done false gives a live preview during the drag; done true on release fixes the angle.
        _editor.Aim(area, el, Angles.Of(delta), done);
        _overlay!.QueueRedraw();
    }

    void FinishAim((int Area, PlacedElement Element, Vector2 At, bool Moved, bool New) aim)
    {
        // Cleared first so that the hover and overlay no longer treat the aim as live.
        _aiming = null;
        // Restored briefly because AimAtMouse reads _aiming, then cleared again.
        if (aim.Moved) { _aiming = aim; AimAtMouse(true); _aiming = null; } // glissé : l'angle suit la souris
        else if (!aim.New) _editor.Aim(aim.Area, aim.Element, _map!.ToWorldAngle(aim.Area, aim.Element.AngleTenths) + 150, true); // simple clic sur un objet : un cran de 15°
    }

    /// <summary>Le Gardien sous la souris (ses pieds ou sa tête).</summary>
    bool GuardianAt(Vector2 screen)
    {
        // No rooms, or no group chosen, means the Guardian cannot be picked.
        if (_map!.RoomCount == 0 || _editor.Group == PaletteGroup.Rooms) return false;
        var iso = Iso;
        // Screen point of the Guardian's feet, at height 0.
        var f = iso.P(CastleDrawing.F(_map.GuardianPos), 0);
        float r = iso.Px(ContentDb.GuardianFor(_editor.Draft).Stats.Radius.ToFloat()); // le corps à la taille réelle
        // Hit radius in pixels grows with zoom but never falls below 12. At zoom 20 it is 18 px.
        float px = Mathf.Max(12, _zoom * 0.9f);
        // A hit counts near the feet or near a point two body radii above them, which stands for
        // the head.
        return Mathf.Min((screen - f).Length(), (screen - (f - new Vector2(0, r * 2))).Length()) < px;
    }

    (int Area, PlacedElement Element)? MonsterAt(Vector2 screen) // le monstre sous la souris
    {
        var iso = Iso;
        var draft = _editor.Draft;
        (int Area, PlacedElement Element)? best = null;
        // The first threshold is the pick radius, never less than 10 px. After that, each closer
        // monster narrows it, so the nearest one wins.
        float bestPx = Mathf.Max(10, _zoom * 0.9f);
        for (int r = 0; r < draft.RoomCount; r++)
            foreach (var e in draft.Rooms[r].Elements.Where(e => ContentDb.Get(e.Kind).Category == ElementCategory.Monster))
            {
                var f = iso.P(CastleDrawing.F(_map!.PositionOf(r, e)), 0);
                // Elements without stats use the hex inner radius as their body size.
                float dpx = iso.Px((ContentDb.StatsOf(e)?.Radius ?? HexGeometry.InnerRadius).ToFloat()); // le corps à la taille réelle
                // As for the Guardian, the distance is the shorter of the distance to the feet and
                // to a head point 1.6 pixel radii above them.
                var d = Mathf.Min((screen - f).Length(), (screen - (f - new Vector2(0, dpx * 1.6f))).Length());
                if (d < bestPx) { bestPx = d; best = (r, e); }
            }
        return best;
    }

    /// <summary>Zoom centré sur le point visé : le monde sous le curseur reste sous le curseur.</summary>
    void Zoom(Vector2 at, float factor)
    {
        // World point under the cursor before zooming, which must stay under it afterwards.
        var before = Iso.ToWorld(at);
        float z = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
        // Once zoom is at a limit, nothing moves and _userView keeps its value.
        if (Mathf.IsEqualApprox(z, _zoom)) return; // plafond atteint : l'image ne bouge pas
        _zoom = z;
        // Moves the center by how far the cursor's world point drifted. From zoom 20, one notch up
        // gives 23.
        _center += before - Iso.ToWorld(at);
        _userView = true;
        Redraw();
    }

    /// <summary>R tourne l'angle de pose de 15° (maj : dans l'autre sens ; touche physique R).</summary>
    public override void _UnhandledKeyInput(InputEvent e)
    {
        // The physical key is used so that R works on any keyboard layout; shift reverses the
        // turn.
        if (e is InputEventKey k && k.Pressed && k.PhysicalKeycode == Key.R)
            _editor.RotatePlaceAngle(k.ShiftPressed ? -150 : 150);
    }

    public override void _Notification(int what)
    {
        // Only the pointer leaving the canvas matters here.
        if (what != NotificationMouseExit) return;
        // Leaving cancels panning and drops every hover target.
        _hover = null; _hoverSlot = null; _panning = false;
        if (_aiming is { } a) FinishAim(a); // une direction en cours se pose avant de partir
        _hoverValid = false;
        _editor.SetHover("");
        _overlay!.QueueRedraw();
    }

    /// <summary>Le zoom et le déplacement changent le rendu sans bouger la souris.</summary>
    public void RefreshHover() { _hoverValid = false; if (_hover != null || _hoverSlot != null) UpdateHover(_mouse); }

    void UpdateHover(Vector2 local)
    {
        _mouse = local;
        // Rebuilds if the editor swapped to another draft object or the room count changed since
        // the last Rebuild.
        if (!ReferenceEquals(_map!.Castle, _editor.Draft) || _map.RoomCount != _editor.Draft.RoomCount) Rebuild();
        var iso = Iso;
        var w = iso.ToWorld(local);
        var cell = CastleDrawing.CellAt(w);
        // Negative when the cell belongs to no area; the >= 0 test below relies on this.
        int area = _map.AreaAt(cell);
        (int Area, Hex Cell, FixVec2 Local)? hover = null;
        Hex? slot = null;
        // The vault cannot be edited, so it only shows its text. Marking the hover invalid makes
        // the next move recompute it.
        if (_map.IsVault(area))
        {
            _hover = null; _hoverSlot = null; _hoverValid = false;
            _editor.SetHover("La salle des coffres : posée d'office derrière la porte du donjon. Le pilleur y pille vos coffres, puis sort par la porte de sortie, qui s'ouvre dès qu'il y entre. Rien n'y se construit.");
            _overlay!.QueueRedraw(); return;
        }
        if (area >= 0)
        {
            // Offset from the area center, turned back by the room's 60° steps into room-local
            // axes.
            var rel = w - CastleDrawing.W(_map.Center(area));
            var unrot = rel.Rotated(-Mathf.DegToRad(60 * _map.Rotation(area)));
            // Converted to fixed point in thousandths, for example 1.2346 world units becomes
            // Fix.Milli(1235).
            var roomLocal = new FixVec2(Fix.Milli((long)System.Math.Round(unrot.X * 1000)), Fix.Milli((long)System.Math.Round(unrot.Y * 1000)));
            hover = (area, _map.ToLocal(area, cell), roomLocal);
        }
        else
        {
            // Outside every room, picks the nearest free slot whose center is within RoomExtent of
            // the pointer.
            slot = _editor.Slots.Select(s => (Cell: s, Dist: (CastleDrawing.W(RoomShape.CenterOf(s)) - w).Length()))
                .Where(x => x.Dist <= RoomExtent).OrderBy(x => x.Dist).Select(x => (Hex?)x.Cell).FirstOrDefault();
        }
        // Nothing changed, so the reason, the text and the overlay stay as they are.
        if (_hoverValid && Equals(hover, _hover) && slot == _hoverSlot) return;
        _hover = hover; _hoverSlot = slot; _hoverValid = true;
        // A null reason means either allowed or not a placement. When the Guardian is held, any
        // room other than the exit room is refused before GuardianMoveIssue is asked.
        _hoverReason = _hover is { } h && _map.IsRoom(h.Area)
            ? (_editor.GuardianHeld ? h.Area != _map.ExitRoom ? "le Gardien reste dans la salle de sortie" : CastleRules.GuardianMoveIssue(_editor.Draft, h.Local)
                : PlacingHere(h) ? CastleRules.CanPlace(_editor.Draft, h.Area, _editor.Kind, h.Local, PlaceId) : null)
            : null;
        _editor.SetHover(HoverText());
        _overlay!.QueueRedraw();
    }

    /// <summary>
    /// A placement needs a group chosen, the Place tool, no held Guardian and an empty spot at the
    /// hovered local point.
    /// </summary>
    bool PlacingHere((int Area, Hex Cell, FixVec2 Local) h) =>
        !_editor.GuardianHeld && _editor.Group != PaletteGroup.Rooms && _editor.Tool == EditorTool.Place && _editor.Draft.Rooms[h.Area].At(h.Local) == null;
    /// <summary>
    /// Compares squared distances so that no square root is taken in fixed point.
    /// </summary>
    bool OnGuardian((int Area, Hex Cell, FixVec2 Local) h) =>
        h.Area == _map!.ExitRoom && FixVec2.DistanceSquared(h.Local, CastleLayout.GuardianLocal(_editor.Draft)) <= ContentDb.GuardianFor(_editor.Draft).Stats.Radius * ContentDb.GuardianFor(_editor.Draft).Stats.Radius;

    /// <summary>Ce qu'on cliquerait ici, dit d'avance.</summary>
    string HoverText()
    {
        // A slot wins over everything else; the text depends on whether a room is being moved or
        // added.
        if (_hoverSlot is { } s) return _editor.Moving ? $"Case {s} : cliquer pour y déplacer la zone choisie." : $"Case {s} : cliquer pour ajouter une salle (orientée pour se relier).";
        if (_hover is not { } h) return "";
        // The entrance allows no monster or trap, so only selecting it is described.
        if (_map!.IsEntrance(h.Area)) return "L'entrée : une clairière, sans monstre ni piège. Cliquer pour la choisir (la déplacer, la tourner).";
        var draft = _editor.Draft;
        var loc = Capitalized(CastlePlan.RoomName(_map!, h.Area)) + " (" + _map.Type(h.Area).Name + ")";
        // Holding the Guardian overrides all other texts: placement or refusal.
        if (_editor.GuardianHeld) return _hoverReason == null ? loc + " · Poser le Gardien ici" : loc + " · Impossible : " + _hoverReason;
        // Shown before any element under the same point, and only when a group is chosen.
        if (OnGuardian(h) && _editor.Group != PaletteGroup.Rooms)
            return loc + $" · Gardien : {ContentDb.GuardianFor(draft).Name} · {ElementIds.NameOf(draft.GuardianBehaviorOrDefault)}" + (_editor.GuardianSelected ? " · cliquer pour le déplacer dans la salle." : " · cliquer pour régler son comportement.");
        if (draft.Rooms[h.Area].At(h.Local) is { } e)
        {
            var def = ContentDb.Get(e.Kind);
            // Monsters list their behaviour, plus their leash in cells when it is Guard.
            // Rotatable non-monsters give their world direction.
            var what = def.Category == ElementCategory.Monster ? " · " + ElementIds.NameOf(e.Behavior) + (e.Behavior == MonsterBehavior.Guard ? $" ({ContentDb.Raid.ClampGuardRadius(e.GuardRadius)} cases)" : "") + " · cliquer pour régler son comportement" : def.Rotatable ? " · vers " + Angles.Text(_map.ToWorldAngle(h.Area, e.AngleTenths)) : "";
            // For monsters the look direction goes first, then the behaviour part.
            if (def.Category == ElementCategory.Monster) what = " · regarde vers " + Angles.Text(_map.ToWorldAngle(h.Area, e.AngleTenths)) + what; // son regard
            var mods = CastleModifiers.ForElement(draft, h.Area, e.Kind);
            var mod = mods.IsEmpty ? "" : " · " + string.Join(", ", mods.Describe());
            // This kind replaces the description with its publication status, keyed on the element
            // id; a null id is looked up as an empty string.
            if (e.Kind == ElementKind.ProductionBuilding)
                what = Simulation.Economy.Domain.IsPlaced(_editor.Profile, e.Id ?? "") ? " · produit (posé dans le château publié)" : " · ne produira qu'une fois le château publié";
            // The line reads: place, name, cost in BM, then the description and any modifiers.
            return $"{loc} · {ContentDb.NameOf(e)} · {CastleRules.ElementCost(draft, h.Area, e)} BM{what}{mod}.";
        }
        // With no group chosen, a room can only be selected.
        if (_editor.Group == PaletteGroup.Rooms) return loc + " · cliquer pour la choisir.";
        var where = _map!.Type(h.Area).IsPassageCell(h.Cell) ? loc + ", dans le passage" : loc;
        if (_editor.Tool == EditorTool.Place)
        {
            var name = ContentDb.NameOf(new PlacedElement { Kind = _editor.Kind, Id = PlaceId });
            var turn = ContentDb.Get(_editor.Kind).Rotatable ? ", vers " + Angles.Text(_editor.PlaceAngle) + " (glisser pour l'orienter, R : ±15°)" : "";
            // A refusal replaces the placement preview text and gives the reason from UpdateHover.
            return where + (_hoverReason == null ? " · Poser : " + name + turn : " · Impossible : " + _hoverReason);
        }
        return where;
    }

    /// <summary>
    /// Upper-cases only the first character; null or empty strings come back unchanged.
    /// </summary>
    static string Capitalized(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Fills the whole control with the skin's terrain color, chosen by its pattern, under both
    /// layers.
    /// </summary>
    public override void _Draw() { CastleDrawing.Use(_editor.Draft); DrawRect(new Rect2(Vector2.Zero, Size), CastleDrawing.Skin.Pattern == "ciel" ? CastleDrawing.Skin.Terrain : CastleDrawing.Skin.TerrainAlt); } // le fond : la couche du dessous reprendra le même aplat

    /// <summary>La salle telle qu'elle va jouer : couche basse = sol, murs et monstres, retracés
    /// comme en jeu ; couche haute = le survol, qui ne bouge pas le reste du dessin.</summary>
    public void DrawScene(CanvasItem ci)
    {
        var draft = _editor.Draft;
        if (_map == null || _zoom < 0) return;
        // No origin: the layer itself is offset by ApplyView, so panning needs no redraw here.
        var iso = new IsoView(_zoom, Vector2.Zero); // repère du monde : la couche est décalée par ApplyView
        // The editor's room index is clamped so a stale index still highlights a real area.
        int area = Mathf.Clamp(_editor.RoomIndex, 0, _map.AreaCount - 1);

        CastleDrawing.Use(draft);
        // The 14.37 margin makes the terrain reach beyond the outermost rooms and slots.
        var (lo, hi) = WorldBounds(14.37f); // le terrain couvre les salles et les cases libres, avec une marge
        CastleDrawing.DrawTerrainWorld(ci, iso, new Rect2(lo, hi - lo), _map, _grid);
        // Free slots get a faint fill and outline; DrawHover adds the highlight and the +/⇢
        // marker.
        foreach (var cell in _editor.Slots) // les cases libres : l'hexagone d'une salle à venir
        {
            var c = CastleDrawing.W(RoomShape.CenterOf(cell));
            var poly = RoomOutline(iso, c, 0.96f);
            ci.DrawColoredPolygon(poly, new Color(Ui.Rooms, 0.04f));
            ci.DrawPolyline(CastleDrawing.Closed(poly), new Color(Ui.Rooms, 0.45f), 1.5f);
        }
        CastleDrawing.DrawFloor(ci, iso, _map, _grid);
        // Only passages that IsDeadEnd reports get their door cells outlined in red.
        for (int r = 0; r < _map.AreaCount; r++) // les portes qui mènent à une impasse, en rouge
            foreach (var edge in _map.Passages(r).Where(s => _map.IsDeadEnd(r, s)))
                foreach (var cell in _map.DoorCells(r, edge)) // la porte est une case entière
                    ci.DrawPolyline(CastleDrawing.Closed(iso.Cell(cell, 0.7f)), new Color(0.9f, 0.3f, 0.2f, 0.9f), 2f);

        var sel = _editor.SelectedElement;
        for (int r = 0; r < draft.RoomCount; r++)
            foreach (var e in draft.Rooms[r].Elements)
            {
                // Drawn for every element, at low alpha, so overlapping coverage stacks up
                // visibly.
                DrawFootprint(ci, iso, r, e, 0.16f); // tous les pièges en teinte discrète : on voit la couverture d'un coup d'œil
                var pp = CastleDrawing.F(_map.PositionOf(r, e));
                if (e.Behavior == MonsterBehavior.Guard && ContentDb.Get(e.Kind).Category == ElementCategory.Monster) // son rayon : la laisse, sélectionnée ou non
                {
                    float guardRadius = ContentDb.Raid.ClampGuardRadius(e.GuardRadius);
                    bool isSelected = ReferenceEquals(e, sel);
                    ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(pp, guardRadius, 48)), new Color(CastleDrawing.BehaviorColor(MonsterBehavior.Guard), isSelected ? 0.9f : 0.3f), isSelected ? 2f : 1f);
                }
            }
        // The Guardian's leash follows the same rule, using the draft's Guardian guard radius.
        if (_map.RoomCount > 0 && draft.GuardianBehaviorOrDefault == MonsterBehavior.Guard)
        { float guardRadius = ContentDb.Raid.ClampGuardRadius(draft.GuardianGuardRadius); bool isSelected = _editor.GuardianSelected; // celle du boss
            ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(CastleDrawing.F(_map.GuardianPos), guardRadius, 48)), new Color(CastleDrawing.BehaviorColor(MonsterBehavior.Guard), isSelected ? 0.9f : 0.3f), isSelected ? 2f : 1f); }
        // Every monster's cone is always drawn; the selected one uses alpha 0.9 instead of 0.25.
        for (int r = 0; r < draft.RoomCount; r++)
            foreach (var m in draft.Rooms[r].Elements.Where(e => ContentDb.Get(e.Kind).Category == ElementCategory.Monster))
                DrawCone(ci, iso, r, m, ReferenceEquals(m, sel) ? 0.9f : 0.25f); // regard + portée, toujours visibles
        // The gold ring is drawn only if the selected element's room index is still within the
        // draft.
        if (sel != null && _editor.SelectedElementRoom is int so && so < draft.RoomCount)
        { var o = CastleDrawing.F(_map.PositionOf(so, sel)); ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(o, Footprint + 0.05f, 32)), Ui.Gold, 2f); } // son emprise

        // The selected guard's pull group is shown at full alpha; DrawHover adds the hovered one.
        var posted = SelectedPosted();
        if (posted != null)
        {
            if (posted.IsGuardian) ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(CastleDrawing.F(_map.GuardianPos), Footprint + 0.05f, 32)), Ui.Gold, 2f);
            DrawPullGroup(ci, iso, posted, 1f);
        }
        // Each run of the current report that ended with a death room of 0 or more leaves a red
        // cross at its death position.
        if (_editor.CurrentReport is { } report)
            foreach (var rr in report.Runs.Where(rr => rr.DeathRoom >= 0))
            { var p = iso.P(CastleDrawing.F(rr.DeathPos)); ci.DrawLine(p + new Vector2(-7, -4), p + new Vector2(7, 4), Ui.Bad, 3f); ci.DrawLine(p + new Vector2(7, -4), p + new Vector2(-7, 4), Ui.Bad, 3f); }
        // Walls, elements, the Guardian and the hero spawn all share this depth list, keyed by
        // world X+Y, so Flush draws them interleaved.
        CastleDrawing.AddWalls(_depth, ci, iso, _map, _grid);
        for (int r = 0; r < draft.RoomCount; r++) foreach (var e in draft.Rooms[r].Elements)
                CastleDrawing.AddElement(_depth, ci, iso, e.Kind, CastleDrawing.F(_map.PositionOf(r, e)), CastleDrawing.F(_map.FacingOf(r, e)), 1f, e.Behavior, e.Id);
        if (_map.RoomCount > 0) // le Gardien : son sprite, sinon un disque
        { var g = CastleDrawing.F(_map.GuardianPos); // le monstre du panel : celui qui se posera
            // The closure runs at Flush: a sprite with a label when Visuals has one for this
            // Guardian, otherwise a colored disc.
            _depth.Add(g.X + g.Y, () => { var def = ContentDb.GuardianFor(draft); float gr = def.Stats.Radius.ToFloat();
                if (Visuals.Guardian(def.Id) is { } gt)
                { float h = CastleDrawing.MonsterHeight(iso, gr) * 1.25f; CastleDrawing.DrawSprite(ci, iso, gt, g, h); CastleDrawing.DrawLetter(ci, iso.P(g, h + 6), iso.Px(gr), "GARDIEN", 1f, 11, Ui.Text); }
                else { var c = CastleDrawing.DrawBody(ci, iso, g, gr, new Color(0.9f, 0.35f, 0.12f, 1f), new Color(0, 0, 0, 0.5f), 2f); CastleDrawing.DrawLetter(ci, c, iso.Px(gr), "GARDIEN", 1f, 11); } }); }
        var spawn = CastleDrawing.W(_map.HeroSpawnCell);
        // Hero spawn marker, with the same fallback to a disc when no hero sprite is found.
        _depth.Add(spawn.X + spawn.Y, () => { var ht = Visuals.Hero("rempart"); if (ht != null) { float h = iso.HalfW * 1.6f; ht.Draw(ci, "repos", 0, 0f, iso.P(spawn), h, Colors.White); CastleDrawing.DrawLetter(ci, iso.P(spawn, h + 6), iso.Px(HeroDef.Radius.ToFloat()), "DÉPART", 1f, 10, Ui.Text); }
            else { var c = CastleDrawing.DrawBody(ci, iso, spawn, HeroDef.Radius.ToFloat(), new Color(0.30f, 0.55f, 0.95f, 1f), new Color(0.90f, 0.95f, 1.00f, 1f), 2f); CastleDrawing.DrawLetter(ci, c, iso.Px(HeroDef.Radius.ToFloat()), "DÉPART", 1f, 10); } });
        _depth.Flush();
        // Drawn after Flush so the selected area's outline stays on top of the walls.
        var selOutline = RoomOutline(iso, CastleDrawing.W(_map.Center(area)));
        ci.DrawPolyline(CastleDrawing.Closed(selOutline), new Color(Ui.BloodBright, 0.9f), 2.5f);
    }

    (Vector2 Lo, Vector2 Hi) WorldBounds(float margin)
    {
        // Box around every room center and free slot center. Callers widen it by RoomExtent for
        // panning and by 14.37 for the terrain.
        var all = Enumerable.Range(0, _map!.AreaCount).Select(a => CastleDrawing.W(_map.Center(a))).Concat(_editor.Slots.Select(s => CastleDrawing.W(RoomShape.CenterOf(s)))).ToList();
        return (new Vector2(all.Min(p => p.X), all.Min(p => p.Y)) - Vector2.One * margin, new Vector2(all.Max(p => p.X), all.Max(p => p.Y)) + Vector2.One * margin);
    }

    /// <summary>Le survol seul, sur sa couche : bouger la souris ne redessine pas tout le plan.</summary>
    public void DrawHover(CanvasItem ci)
    {
        if (_map == null || _zoom < 0) return;
        // The overlay is not offset, so the full Iso with its screen origin is used here.
        var iso = Iso;
        var font = ThemeDB.FallbackFont;
        // Every slot gets a marker, and the hovered one also gets a strong fill and outline.
        foreach (var cell in _editor.Slots)
        {
            bool hot = _hoverSlot == cell;
            if (hot)
            {
                var poly = RoomOutline(iso, CastleDrawing.W(RoomShape.CenterOf(cell)), 0.96f);
                ci.DrawColoredPolygon(poly, new Color(Ui.Rooms, 0.20f));
                ci.DrawPolyline(CastleDrawing.Closed(poly), new Color(Ui.Rooms, 0.95f), 2.5f);
            }
            var cc = iso.P(CastleDrawing.W(RoomShape.CenterOf(cell)));
            // Glyph size follows zoom within [14, 48]: zoom 10 gives 24.
            int fs = (int)Mathf.Clamp(_zoom * 2.4f, 14, MaxZoom);
            ci.DrawString(font, cc + new Vector2(-40, fs * 0.35f), _editor.Moving ? "⇢" : "+", HorizontalAlignment.Center, 80, fs, new Color(Ui.Rooms, hot ? 1 : 0.7f));
        }
        // While the Guardian is held, its current spot is ringed and the hovered spot is previewed
        // in green or red.
        if (_editor.GuardianHeld) // on pose le boss : montrer où, et pourquoi, là maintenant
        {
            ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(CastleDrawing.F(_map.GuardianPos), Footprint + 0.05f, 32)), Ui.Gold, 2f);
            if (_hover is { } gh && _map.IsRoom(gh.Area))
            {
                bool ok = _hoverReason == null;
                var c = CastleDrawing.F(_map.ToWorld(gh.Area, gh.Local));
                // The preview circle is the Guardian's clearance plus the footprint radius.
                float r = (CastleRules.GuardianClearance + CastleRules.FootprintRadius).ToFloat();
                ci.DrawColoredPolygon(iso.Circle(c, r, 32), new Color(ok ? Ui.Good : Ui.Bad, 0.15f));
                ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(c, r, 32)), new Color(ok ? Ui.Good : Ui.Bad, 0.6f), 1.5f);
                float gr = ContentDb.GuardianFor(_editor.Draft).Stats.Radius.ToFloat();
                CastleDrawing.DrawBody(ci, iso, c, gr, new Color(0.9f, 0.35f, 0.12f, ok ? 0.6f : 0.3f), new Color(0, 0, 0, 0.3f), 2f);
            }
        }
        else
        {
            if (_aiming is { } aim) // on a commencé à orienter : on voit le regard et la direction choisie
            {
                var at = CastleDrawing.F(_map.PositionOf(aim.Area, aim.Element));
                ci.DrawLine(iso.P(at), iso.P(at + CastleDrawing.F(_map.FacingOf(aim.Area, aim.Element)) * 2.5f), Ui.Gold, 2.5f);
                ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(at, Footprint + 0.05f, 32)), Ui.Gold, 2f); // son emprise
                var turn = Angles.Text(_map.ToWorldAngle(aim.Area, aim.Element.AngleTenths));
                var p = iso.P(at + CastleDrawing.F(_map.FacingOf(aim.Area, aim.Element)) * 2.8f) + new Vector2(-40, 5);
                ci.DrawStringOutline(font, p, turn, HorizontalAlignment.Center, 80, 13, 5, new Color(0, 0, 0, 0.85f));
                ci.DrawString(font, p, turn, HorizontalAlignment.Center, 80, 13, Ui.Gold);
            }
            else if (_hover is { } hov && _map.IsRoom(hov.Area))
            {
                var c = CastleDrawing.F(_map.ToWorld(hov.Area, hov.Local));
                var occ = _editor.Draft.Rooms[hov.Area].At(hov.Local);
                // Off a placement, it outlines the occupant's footprint, or the cell when the spot
                // is empty.
                if (!PlacingHere(hov)) // sur un objet : son emprise, sinon la case
                    ci.DrawPolyline(CastleDrawing.Closed(occ == null ? iso.Cell(_map.ToWorld(hov.Area, hov.Cell), 1f) : iso.Circle(CastleDrawing.F(_map.PositionOf(hov.Area, occ)), Footprint + 0.05f, 32)), Ui.Accent, 2f);
                else
                {
                    bool ok = _hoverReason == null;
                    var preview = new PlacedElement { Kind = _editor.Kind, Pos = hov.Local, Id = PlaceId };
                    // PlaceAngle is a world angle, while elements store room-local tenths, so the
                    // room rotation is removed.
                    preview.AngleTenths = _editor.PlaceAngle - HexGeometry.RotationAngle(_map.Rotation(hov.Area)); // l'angle vécu : l'aperçu pointe où l'objet pointera
                    DrawFootprint(ci, iso, hov.Area, preview, 0.32f); // ce que la pose, pivotée comme viendra l'objet, couvrira
                    ci.DrawColoredPolygon(iso.Circle(c, Footprint, 32), new Color(ok ? Ui.Good : Ui.Bad, 0.18f));
                    ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(c, Footprint, 32)), ok ? Ui.Good : Ui.Bad, 2f);
                    var ghost = new DepthList();
                    // The ghost has its own depth list, flushed at once, so it draws over the
                    // scene rather than among its walls.
                    CastleDrawing.AddElement(ghost, ci, iso, preview.Kind, c, CastleDrawing.F(_map.FacingOf(hov.Area, preview)), ok ? 0.6f : 0.35f, default, preview.Id);
                    ghost.Flush();
                }
            }
            // The hovered guard's pull group is shown dimmer, unless it is already drawn as the
            // selection.
            if (!_editor.GuardianHeld && HoveredPosted() is { } hovered && !ReferenceEquals(hovered, SelectedPosted())) DrawPullGroup(ci, iso, hovered, 0.65f); // le groupe sous la souris : il se voit avant le clic
        }
        // The highlighted name uses the same clamped room index as DrawScene's outline.
        int shown = Mathf.Clamp(_editor.RoomIndex, 0, _map.AreaCount - 1);
        for (int r = 0; r < _map.AreaCount; r++) DrawAreaName(ci, iso, r, r == shown);
        DrawCompass(ci, iso);
    }

    /// <summary>
    /// Six corners at 60° steps, with radius RoomExtent × scale in world units, projected to the
    /// screen.
    /// </summary>
    static Vector2[] RoomOutline(IsoView iso, Vector2 center, float scale = 1) // l'hexagone de la salle
    {
        var p = new Vector2[6];
        for (int i = 0; i < 6; i++) { float a = Mathf.DegToRad(60 * i); p[i] = iso.P(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * RoomExtent * scale); }
        return p;
    }

    void DrawAreaName(CanvasItem ci, IsoView iso, int area, bool selected)
    {
        var font = ThemeDB.FallbackFont;
        string name = _map!.IsEntrance(area) ? "Entrée" : _map.IsVault(area) ? "Salle des coffres" : area == _map.ExitRoom ? "Salle de sortie (boss)" : $"Salle {area + 1} · {_map.Type(area).Name}";
        var center = CastleDrawing.W(_map.Center(area));
        // The label sits 8.38 world units from the center along the normalized (−1,−1) direction.
        var w = iso.P(center + new Vector2(-1, -1).Normalized() * 8.38f); // le coin Nord-Ouest de la salle
        int size = selected ? 14 : 12;
        // Measured so the name can be centered horizontally on that point.
        var ext = font.GetStringSize(name, HorizontalAlignment.Left, -1, size);
        var pos = w + new Vector2(-ext.X / 2, 0);
        ci.DrawStringOutline(font, pos, name, HorizontalAlignment.Left, -1, size, 5, new Color(0, 0, 0, 0.85f));
        ci.DrawString(font, pos, name, HorizontalAlignment.Left, -1, size, selected ? Ui.Gold : new Color(Ui.Text, 0.85f));
    }

    void DrawCompass(CanvasItem ci, IsoView iso)
    {
        var font = ThemeDB.FallbackFont;
        // Fixed 40 px in from the top-right corner, so it stays put when panning or zooming.
        var c = new Vector2(Size.X - 40, 40);
        ci.DrawCircle(c, 24, new Color(0, 0, 0, 0.35f));
        foreach (var s in Sides.All)
        {
            // Each side's neighbour offset, projected into a screen direction, so the rose turns
            // with the isometric view.
            var end = iso.Dir(CastleDrawing.W(RoomShape.CenterOf(Sides.Offset(s)))).Normalized();
            bool north = s == Forteresse.Simulation.Castle.Side.North;
            ci.DrawLine(c, c + end * (north ? 20 : 12), north ? Ui.Gold : new Color(1, 1, 1, 0.35f), north ? 3f : 1f);
            if (north) ci.DrawString(font, c + end * 30 + new Vector2(-6, 5), "N", HorizontalAlignment.Left, -1, 13, Ui.Gold);
        }
    }

    /// <summary>
    /// Only special kinds carry the editor's id; other kinds are previewed and checked with a null
    /// id.
    /// </summary>
    string? PlaceId => ElementIds.IsSpecial(_editor.Kind) ? _editor.PlaceId : null;

    PostedMonster? SelectedPosted()
    {
        // When the Guardian is selected, its entry wins over any selected element.
        if (_editor.GuardianSelected) return _posted.FirstOrDefault(p => p.IsGuardian);
        if (_editor.SelectedElement is { } e) return _posted.FirstOrDefault(p => ReferenceEquals(p.Element, e));
        return null;
    }
    PostedMonster? HoveredPosted()
    {
        // Nothing is hovered off rooms or when no group is chosen, matching the picking rules.
        if (_hover is not { } h || !_map!.IsRoom(h.Area) || _editor.Group == PaletteGroup.Rooms) return null;
        if (OnGuardian(h)) return _posted.FirstOrDefault(p => p.IsGuardian);
        if (_editor.Draft.Rooms[h.Area].At(h.Local) is { } e) return _posted.FirstOrDefault(p => ReferenceEquals(p.Element, e));
        return null;
    }

    /// <summary>Le groupe qu'entraîne ce monstre : son rayon d'appel en pointillés, une flèche
    /// vers chaque monstre entraîné.</summary>
    void DrawPullGroup(CanvasItem ci, IsoView iso, PostedMonster spotter, float alpha)
    {
        var spos = CastleDrawing.F(spotter.Pos);
        // The pull radius plus 0.5, as a 40-point circle.
        var range = iso.Circle(spos, ContentDb.Raid.PullRadius.ToFloat() + 0.5f, 40);
        // Drawing every other segment of the 40-gon gives 20 dashes.
        for (int i = 0; i < range.Length; i += 2) ci.DrawLine(range[i], range[(i + 1) % range.Length], new Color(PullColor, 0.55f * alpha), 1.5f);
        // One arrow for each monster that PullGroup returns for this spotter on the current grid.
        foreach (var m in CastleLayout.PullGroup(_posted, _grid!, spotter))
        {
            var pos = CastleDrawing.F(m.Pos);
            var a = iso.P(spos); var b = iso.P(pos);
            ci.DrawLine(a, b, new Color(0, 0, 0, 0.45f * alpha), 5f); // contour sombre
            ci.DrawLine(a, b, new Color(PullColor, 0.95f * alpha), 2.5f);
            var dir = (b - a).Normalized(); var normal = new Vector2(-dir.Y, dir.X);
            // The arrow tip stops 0.1 beyond the member's body radius so it does not cover the
            // body.
            var tip = b - dir * iso.Px(m.Radius.ToFloat() + 0.1f);
            // A triangle 9 px long and 10 px wide at the tip.
            ci.DrawColoredPolygon(new[] { tip, tip - dir * 9 + normal * 5, tip - dir * 9 - normal * 5 }, new Color(PullColor, alpha));
            ci.DrawPolyline(CastleDrawing.Closed(iso.Circle(pos, m.Radius.ToFloat() + 0.2f, 24)), new Color(PullColor, alpha), 2.5f);
        }
    }

    /// <summary>Le champ de vision tel qu'en combat : secteur par-dessus le sol, détection proche
    /// en pointillés.</summary>
    void DrawCone(CanvasItem ci, IsoView iso, int room, PlacedElement e, float alpha)
    {
        var at = CastleDrawing.F(_map!.PositionOf(room, e));
        float range = ArchitectScreen.SightOf(_editor.Draft, room, e);
        var facing = CastleDrawing.F(_map.FacingOf(room, e)).Normalized();
        // The cosine is clamped to [−1, 1] before Acos. For example, ConeCos 0.5 gives a 60° half
        // angle, a 120° cone.
        float halfAngle = Mathf.Acos(Mathf.Clamp(ContentDb.Raid.ConeCos.ToFloat(), -1, 1));
        float baseAngle = Mathf.Atan2(facing.Y, facing.X);
        var pts = new List<Vector2> { iso.P(at) };
        const int steps = 16;
        // 17 arc points plus the apex form the sector.
        for (int i = 0; i <= steps; i++)
        {
            float a = baseAngle - halfAngle + 2 * halfAngle * i / steps;
            pts.Add(iso.P(at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * range));
        }
        ci.DrawColoredPolygon(pts.ToArray(), new Color(1f, 0.95f, 0.6f, 0.08f * alpha));
        ci.DrawPolyline(CastleDrawing.Closed(pts.ToArray()), new Color(1f, 0.9f, 0.5f, 0.85f * alpha), alpha > 0.5f ? 1.5f : 1f);
        // The near-detection radius is a percentage of the sight range: 30 with a range of 6 gives
        // 1.8 units.
        var near = iso.Circle(at, range * ContentDb.Raid.NearSightPercent / 100f, 40); // sans ligne de vue
        for (int i = 0; i < near.Length; i += 2) ci.DrawLine(near[i], near[(i + 1) % near.Length], new Color(1f, 0.9f, 0.5f, 0.7f * alpha), 1f);
    }

    static float Footprint => CastleRules.FootprintRadius.ToFloat();
    void DrawFootprint(CanvasItem ci, IsoView iso, int room, PlacedElement e, float alpha)
    {
        // When Preview returns null, no footprint is drawn for that element.
        var h = TrapGeometry.Preview(_grid!, e.Kind, _map!.PositionOf(room, e), _map.FacingOf(room, e));
        if (h == null) return;
        // A circle around A, or a capsule from A to B, with the hazard radius.
        var poly = h.Value.Shape == HazardShape.Circle ? iso.Circle(CastleDrawing.F(h.Value.A), h.Value.Radius.ToFloat(), 32) : iso.Capsule(CastleDrawing.F(h.Value.A), CastleDrawing.F(h.Value.B), h.Value.Radius.ToFloat(), 8);
        ci.DrawColoredPolygon(poly, new Color(CastleDrawing.Telegraph, alpha));
        // The outline alpha is 2.5 times the fill alpha, capped at 1.
        ci.DrawPolyline(CastleDrawing.Closed(poly), new Color(CastleDrawing.Telegraph, Mathf.Min(1f, alpha * 2.5f)), 1f);
    }
}
