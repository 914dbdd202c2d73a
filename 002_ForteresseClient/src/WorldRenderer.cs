/*
 * Draws the raid each frame from a bound RaidSimulation, blending moving things between the
 * previous and current tick by a factor set through SetAlpha. _Process ages the floating texts and
 * requests a redraw every frame. _Draw paints in a fixed order. Flat layers go first and are drawn
 * directly: terrain, floor, start tile, ground traps, vision cones, stains and hazards. Upright
 * objects are queued into a DepthList keyed by world X+Y and drawn when it is flushed. Fog, the
 * hero silhouette and floating texts come after the flush so they stay on top. Nothing is drawn
 * until Bind has been called.
 */
using System.Collections.Generic;
using Godot;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Client;

/// <summary>
/// Renders the raid world in isometric view. Moving entities are interpolated
/// between simulation ticks, projected through IsoView and drawn in depth order.
/// </summary>
public partial class WorldRenderer : Node2D
{
	/// <summary>
	/// Half-width fed to the shared IsoView; it also sets the 3 × 46 = 138 pixel culling margin and
	/// the base height of floating texts.
	/// </summary>
	public const float HalfW = 46f;
	public static readonly IsoView Iso = new(HalfW, Vector2.Zero);

	/// <summary>
	/// Sprite height passed for every hero draw, including the silhouette: 46 × 1.6 = 73.6 pixels.
	/// </summary>
	float HeroHeight => Iso.HalfW * 1.6f;

	private readonly List<Hazard> _hazards = [];
	private readonly List<FloatingText> _floats = [];
	/// <summary>
	/// Holds draw callbacks queued during _Draw, each with an X+Y key; they run only when Flush is
	/// called.
	/// </summary>
	private readonly DepthList _depth = new();
	/// <summary>
	/// Ids of monsters last seen alive. A monster leaves this set once, when it is first seen dead,
	/// so each such death adds exactly one stain.
	/// </summary>
	private readonly HashSet<int> _alive = [];
	/// <summary>
	/// Each stain keeps its world position, the monster id as the seed for picking a texture, and a
	/// scale derived from the monster radius.
	/// </summary>
	private readonly List<(Vector2 At, int Seed, float Scale)> _stains = [];
	private RaidSimulation? _sim;
	/// <summary>
	/// Blend factor for Lerp: 0 gives previous-tick positions and 1 gives current ones.
	/// </summary>
	private float _alpha;
	private double _time;
	private CharacterSprite? _heroSprite;
	/// <summary>
	/// Holds -1 while the hero is alive; otherwise it holds the _time at which death was first
	/// drawn, which drives the death animation.
	/// </summary>
	private double _heroDeathTime = -1;
	/// <summary>
	/// Pose chosen while the depth list is flushed. DrawHeroSilhouette reads it afterwards so the
	/// silhouette matches the sprite in the same frame.
	/// </summary>
	private (string Pose, int Dir, float Frame) _heroPose = ("repos", 0, 0f);

	/// <summary>
	/// Cosmetic drawn on the hero's start tile. When unset, the raider's
	/// default worn cosmetic is used.
	/// </summary>
	public CosmeticDef? StartTile { get; set; }

	/// Overlay of monster visions: sight cone and close circle.
	public bool ShowVisionCones { get; set; }
	/// <summary>
	/// The cosine is clamped before Acos so a value slightly outside [-1, 1] cannot produce NaN; a
	/// cosine of 0.5 gives about 1.047 rad, a 120° cone.
	/// </summary>
	static float ConeHalfAngle => Mathf.Acos(Mathf.Clamp(ContentDb.Raid.ConeCos.ToFloat(), -1f, 1f));

	/// <summary>
	/// Must run before any drawing. If Visuals.Hero yields null, the hero is drawn with shapes
	/// instead of a sprite.
	/// </summary>
	public void Bind(RaidSimulation sim)
	{
		_sim = sim;
		_heroSprite = Visuals.Hero(sim.Setup.HeroClass);
	}

	/// <summary>
	/// Covers every room that is not revealed with a dark hexagon and a label. It runs after the
	/// depth flush, so it hides objects inside those rooms too.
	/// </summary>
	private void DrawFog(RaidSimulation sim)
	{
		var fog = new Color(0.02f, 0.02f, 0.03f, 0.82f);
		for (var i = 0; i < sim.RoomCount; ++i)
		{
			if (sim.IsRevealed(i)) continue;
			var center = sim.Map.Center(i);
			// One slot per direction; HexDirs.All must yield at most six entries or the index
			// overflows.
			var pts = new Vector2[6];
			var n = 0;
			foreach (var dir in HexDirs.All)
				pts[n++] = Iso.P(CastleDrawing.W(center + HexDirs.Offset(dir) * RoomShape.Radius));
			DrawColoredPolygon(pts, fog);
			// The text box is 180 pixels wide and starts 90 pixels left of the projected room
			// centre, which centres the label on the room.
			DrawString(ThemeDB.FallbackFont, Iso.P(CastleDrawing.W(center)) + new Vector2(-90f, 0f), "Salle inconnue",
				HorizontalAlignment.Center, 180f, 16, new Color(0.75f, 0.7f, 0.65f, 0.8f));
		}
	}

	/// Interpolated hero position in world coordinates.
	public Vector2 HeroWorldPos => _sim != null ? Lerp(_sim.Hero.PrevPos, _sim.Hero.Pos) : Vector2.Zero;
	/// <summary>
	/// Height 0 gives the hero's ground point on screen.
	/// </summary>
	public Vector2 HeroScreenPos => Iso.P(HeroWorldPos, 0f);
	public Vector2 MouseWorldPos => Iso.ToWorld(GetGlobalMousePosition());

	/// Adds a floating text at a sim position.
	public void AddFloat(FixVec2 pos, string text, Color color) => _floats.Add(new FloatingText
	{
		World = CastleDrawing.F(pos) + new Vector2(
			(float)GD.RandRange(-0.2, 0.2), (float)GD.RandRange(-0.2, 0.2)),
		Text = text, Color = color, Ttl = 0.9f
	});

	public void SetAlpha(float alpha) => _alpha = alpha;

	/// <summary>
	/// Walks the list backwards so RemoveAt does not skip the next entry. Each text rises 45 pixels
	/// per second, so after 0.5 s its Rise is 22.5 and its Ttl is 0.4.
	/// </summary>
	public override void _Process(double delta)
	{
		_time += delta;
		for (var i = _floats.Count - 1; i >= 0; --i)
		{
			_floats[i].Ttl -= (float)delta;
			_floats[i].Rise += 45f * (float)delta;
			if (_floats[i].Ttl <= 0f) _floats.RemoveAt(i);
		}
		// A redraw is needed every frame because interpolation, bobbing and fades all depend on
		// time.
		QueueRedraw();
	}

	/// <summary>
	/// Both tick positions pass through CastleDrawing.F, then blend by _alpha; with _alpha 0.25 the
	/// result lies a quarter of the way from previous to current.
	/// </summary>
	Vector2 Lerp(FixVec2 prev, FixVec2 cur) => CastleDrawing.F(prev).Lerp(CastleDrawing.F(cur), _alpha);

	public override void _Draw()
	{
		if (_sim == null) return;
		var sim = _sim;
		var iso = Iso;
		var xf = GetCanvasTransform();
		// The visible area is converted back through the canvas transform so that
		// only what falls on screen (plus a margin) is iterated.
		var origin = xf.AffineInverse() * Vector2.Zero;
		// The culling rectangle is grown by 138 pixels so tall objects whose base is just off
		// screen are still drawn; terrain on the next lines uses the rectangle without this
		// margin.
		var view = new Rect2(origin, GetViewportRect().Size / xf.Scale).Grow(3f * HalfW);

		// The castle is handed to CastleDrawing before any of its drawing calls in this frame.
		CastleDrawing.Use(sim.Castle, null);
		CastleDrawing.DrawTerrain(this, iso, new Rect2(origin, GetViewportRect().Size / xf.Scale), sim.Map, sim.Grid);
		CastleDrawing.DrawFloor(this, iso, sim.Map, sim.Grid, -1, view);

		// Start tile under the hero's spawn, drawn flat (no depth sorting).
		CastleDrawing.DrawStartTile(this, iso, sim.Map.HeroSpawnCell,
			StartTile ?? Cosmetics.WornByRaider(new PlayerProfile(), "depart"));
		// These kinds lie flat and are drawn directly under everything sorted. The upright trap
		// kinds are queued in the second trap loop below.
		foreach (var t in sim.Traps)
			if (t.Kind is ElementKind.Spikes or ElementKind.GasVent
				or ElementKind.AlarmPlate or ElementKind.SteelJaw or ElementKind.Brambles
				or ElementKind.LavaFlow or ElementKind.ExplosiveRune) DrawGroundTrap(t);

		// Cones are drawn before the sorted pass, so walls and bodies cover them.
		if (ShowVisionCones) DrawVisionCones(sim);

		DrawStains(sim);
		sim.CollectHazards(_hazards);
		foreach (var hazard in _hazards) CastleDrawing.DrawHazard(this, iso, hazard);

		// Walls go into the depth list, clipped to the view.
		CastleDrawing.AddWalls(_depth, this, iso, sim.Map, sim.Grid, -1, view, sim.ExitOpen, (sim.ChestsLootedTick >= 0), sim.DungeonDoorOpen);
		foreach (var o in sim.Breakables)
		{
			// Queued lambdas run at Flush, after the loop, so each one captures its own locals.
			var obstacle = o;
			var c = CastleDrawing.F(o.Pos);
			// Obstacles whose ground point falls outside the grown view are never queued.
			if (!view.HasPoint(iso.P(c, 0f))) continue;
			// Cell-bound objects add 0.5 to X+Y, while moving entities use plain X+Y.
			_depth.Add(c.X + c.Y + 0.5f, () =>
			{
				CastleDrawing.DrawObstacle(this, iso, obstacle.Kind, c, 1f, obstacle.Broken, obstacle.HitFlashTicks > 0);
				// Bars appear only on damaged, unbroken obstacles; the float cast keeps the ratio
				// fractional, so Hp 30 of 40 gives 0.75.
				if (!obstacle.Broken && obstacle.Hp < obstacle.MaxHp)
					CastleDrawing.DrawBar(this, iso.P(c, iso.WallLow * 2.2f), 32f, (float)obstacle.Hp / obstacle.MaxHp, new Color(0.85f, 0.8f, 0.7f, 1f));
			});
		}

		foreach (var t in sim.Traps)
		{
			var c = CastleDrawing.F(t.Center);
			var trap = t;
			if (t.Kind == ElementKind.Flamethrower)
				_depth.Add(c.X + c.Y + 0.5f, () => CastleDrawing.DrawFlamethrower(this, iso, c, CastleDrawing.F(trap.Aim), 1f));
			else if (t.Kind == ElementKind.PendulumBlade)
			{
				// Pendulum blade: full swing while striking, idle sway otherwise.
				var swing = t.State == TrapState.Active ? 1f : 0.35f * Mathf.Sin((float)_time * 2f + t.Id);
				// Adding t.Id to the phase keeps blades from swaying in step.
				_depth.Add(c.X + c.Y + 0.5f, () => CastleDrawing.DrawBlade(this, iso, c, CastleDrawing.F(trap.Aim), 1f, swing));
			}
			else if (t.Kind == ElementKind.CrossbowTurret)
				_depth.Add(c.X + c.Y + 0.5f, () => DrawTurret(trap));
			else if (t.Kind == ElementKind.DartLauncher)
				_depth.Add(c.X + c.Y + 0.5f, () => CastleDrawing.DrawDartLauncher(this, iso, c, CastleDrawing.F(trap.Aim), 1f, trap.State == TrapState.Rearm));
			else if (t.IsTower)
				_depth.Add(c.X + c.Y + 0.5f, () => CastleDrawing.DrawTower(this, iso, trap.Kind, c, 1f, trap.State == TrapState.Rearm));
		}
		// Production buildings, with a health bar once damaged.
		foreach (var b in sim.Buildings)
		{
			var building = b;
			var c = CastleDrawing.F(b.Pos);
			_depth.Add(c.X + c.Y + 0.5f, () =>
			{
				CastleDrawing.DrawProductionBuilding(this, iso, c, building.Id, 1f, building.Broken, building.HitFlashTicks > 0);
				if (!building.Broken && building.Hp < building.MaxHp)
					CastleDrawing.DrawBar(this, iso.P(c, iso.WallLow * 3.2f), 40f, (float)building.Hp / building.MaxHp, CastleDrawing.ResourceColor(building.Id));
			});
		}

		// Portcullises and goal labels are queued into the same depth list as the objects above.
		DrawLocks(sim);
		DrawExitMarker(sim);

		foreach (var m in sim.Monsters)
		{
			// Dead monsters are not drawn; DrawStains marks where they fell.
			if (!m.Alive) continue;
			var monster = m;
			var w = Lerp(m.PrevPos, m.Pos);
			_depth.Add(w.X + w.Y, () => DrawMonster(monster, w));
		}
		foreach (var d in sim.Drops)
		{
			if (d.Picked) continue;
			var drop = d;
			var w = CastleDrawing.F(d.Pos);
			_depth.Add(w.X + w.Y, () => DrawLoot(drop, w));
		}

		var heroPos = HeroWorldPos;
		// The hero is always drawn at full alpha here; only channelling lowers it.
		_depth.Add(heroPos.X + heroPos.Y, () => DrawHero(sim.Hero, heroPos, 1f));
		foreach (var p in sim.Projectiles)
		{
			var projectile = p;
			var w = Lerp(p.PrevPos, p.Pos);
			_depth.Add(w.X + w.Y, () => DrawProjectile(projectile, w));
		}

		// Must follow every Add for this frame and precede the fog, silhouette and texts so those
		// layers stay on top.
		_depth.Flush();
		DrawFog(sim);
		// The silhouette is drawn after walls and fog, so the hero's position stays visible behind
		// them.
		DrawHeroSilhouette(heroPos);

		var font = ThemeDB.FallbackFont;
		foreach (var floating in _floats)
		{
			// Floating text rises above its world position.
			var p = iso.P(floating.World, HalfW + floating.Rise);
			// Alpha is Ttl × 1.5 clamped to [0, 1]: opaque while Ttl ≥ 0.67, and Ttl 0.3 gives
			// 0.45.
			DrawString(font, p + new Vector2(-40f, 0f), floating.Text,
				HorizontalAlignment.Center, 80f, 18, new Color(floating.Color, Mathf.Clamp(floating.Ttl * 1.5f, 0f, 1f)));
		}
	}

	/// <summary>
	/// The gem bobs between 3 and 9 pixels above a ground ring, and d.Index offsets the phase
	/// between drops.
	/// </summary>
	private void DrawLoot(LootDrop d, Vector2 w)
	{
		var iso = Iso;
		var color = new Color(0.92f, 0.92f, 0.85f, 1f);
		// Vertical bob animation (visual only).
		var bob = 6f + 3f * Mathf.Sin((float)_time * 3f + d.Index);
		DrawPolyline(CastleDrawing.Closed(iso.Circle(w, 0.28f)), new Color(color, 0.35f), 2f);
		var top = iso.P(w, 16f + bob);
		var mid = iso.P(w, 8f + bob);
		var bot = iso.P(w, bob);
		// A diamond 16 pixels tall and 14 wide: top and bottom points plus two side points at
		// mid-height.
		var pts = new[] { top, mid + new Vector2(7f, 0f), bot, mid - new Vector2(7f, 0f) };
		DrawColoredPolygon(pts, color);
		DrawPolyline(CastleDrawing.Closed(pts), new Color(0f, 0f, 0f, .6f), 1.5f);
	}

	/// <summary>
	/// Also records deaths by comparing each monster with _alive. The early return skips that
	/// tracking, so deaths while no blood texture exists leave no stain. A monster never seen alive
	/// leaves none either.
	/// </summary>
	private void DrawStains(RaidSimulation sim)
	{
		var textures = Visuals.Effect("sang");
		if (textures.Length == 0) return;
		foreach (var m in sim.Monsters)
		{
			if (m.Alive) _alive.Add(m.Id);
			else if (_alive.Remove(m.Id))
				_stains.Add((CastleDrawing.F(m.Pos), m.Id, 0.3f + m.Radius.ToFloat() * 0.7f));
		}
		foreach (var (at, seed, scale) in _stains)
			CastleDrawing.DrawFlat(this, Iso, Visuals.Pick(textures, seed), at, scale, new Color(1f, 1f, 1f, 0.8f));
	}

	/// <summary>
	/// _sim is non-null here because only _Draw calls this, after its null check. An unawakened
	/// room dims alarm plates.
	/// </summary>
	private void DrawGroundTrap(Trap t)
	{
		var lit = _sim!.IsRoomAwake(t.RoomIndex);
		var center = CastleDrawing.F(t.Center);
		switch (t.Kind)
		{
			case ElementKind.Spikes:
				CastleDrawing.DrawGroundTrap(this, Iso, t.Kind, center, 1f, t.State == TrapState.Active);
				break;
			case ElementKind.AlarmPlate:
				if (t.Alive)
				{
					// Pulses while armed, steady while cooling down.
					var pulse = t.State == TrapState.Rearm ? 1f : 0.55f + 0.2f * Mathf.Sin((float)_time * 3f);
					// While armed the pulse swings between 0.35 and 0.75; during cooldown it holds
					// at 1; in a room that is not awake it stays at 0.4.
					CastleDrawing.DrawGroundTrap(this, Iso, t.Kind, center, lit ? pulse : 0.4f);
				}
				else
					DrawColoredPolygon(Iso.Circle(center, 0.3f), new Color(0.1f, 0.08f, 0.08f, 1f));
				break;
			default:
				CastleDrawing.DrawGroundTrap(this, Iso, t.Kind, center);
				break;
		}
	}

	private void DrawTurret(Trap t)
	{
		var c = CastleDrawing.F(t.Center);
		// A zero locked direction is passed as Vector2.Zero rather than converted.
		var dir = t.LockedDir.IsZero ? Vector2.Zero : CastleDrawing.F(t.LockedDir);
		CastleDrawing.DrawTurret(this, Iso, c, dir);
	}

	/// <summary>
	/// The monsters' visions (overlay): the sight cone and the close circle, for
	/// calm, living, non-guardian monsters. Drawn directly, before the depth-sorted pass.
	/// </summary>
	private void DrawVisionCones(RaidSimulation sim)
	{
		var iso = Iso;
		var halfAngle = ConeHalfAngle;
		// Dividing by 100f keeps the ratio fractional; a sight of 6 at 50 percent draws the close
		// circle at radius 3.
		var nearRatio = ContentDb.Raid.NearSightPercent / 100f;
		foreach (var m in sim.Monsters)
		{
			// Aggroed, dead and guardian monsters get no overlay.
			if (!m.Alive || m.Aggro || m.IsGuardian) continue;
			var c = CastleDrawing.F(m.Pos);
			var range = m.Sight.ToFloat();
			var facing = CastleDrawing.F(m.Facing);
			var a0 = Mathf.Atan2(facing.Y, facing.X);

			var pts = new List<Vector2> { iso.P(c) };
			// Fifteen arc points from a0 − half to a0 + half, plus the centre, form a fan; with a
			// 60° half angle each step is about 8.6°.
			for (var i = 0; i <= 14; ++i)
			{
				var a = a0 - halfAngle + 2f * halfAngle * i / 14f;
				pts.Add(iso.P(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * range));
			}
			DrawColoredPolygon(pts.ToArray(), new Color(1f, .95f, .6f, .07f));
			DrawPolyline(CastleDrawing.Closed(pts.ToArray()), new Color(1f, .9f, .55f, .22f));
			DrawPolyline(CastleDrawing.Closed(iso.Circle(c, range * nearRatio, 28)), new Color(1f, .9f, .55f, .16f));
		}
	}

	private void DrawLocks(RaidSimulation sim)
	{
		var iso = Iso;
		foreach (var cell in sim.LockedCells)
		{
			var p = CastleDrawing.W(cell);
			_depth.Add(p.X + p.Y + 0.5f, () => CastleDrawing.DrawPortcullis(this, iso, p));
		}
	}

	/// <summary>
	/// Goal markers: "Vaincre le boss" or the pursuer count while the dungeon door is closed,
	/// "SORTIE" once the exit is open.
	/// </summary>
	private void DrawExitMarker(RaidSimulation sim)
	{
		// One bob shared by both labels, ±3 pixels.
		var bob = 3f * Mathf.Sin((float)_time * 2.5f);
		if (!sim.DungeonDoorOpen)
		{
			var at = CastleDrawing.F(sim.Map.DungeonDoorPosition);
			// Adding 1 to the key moves the labels ahead of objects at the same X+Y in the depth
			// order.
			_depth.Add(at.X + at.Y + 1f, () =>
			{
				var pursuers = sim.Pursuers;
				// The pattern is false when Guardian is null, so the boss label shows until a
				// guardian exists and is dead. Then the pursuer count shows, with an "s" above 1.
				var label = sim.Guardian is { Alive: false }
					? $"{pursuers} poursuivant{(pursuers > 1 ? "s" : "")}"
					: "Vaincre le boss";
				DrawString(ThemeDB.FallbackFont, Iso.P(at, Iso.WallHigh * 1.25f + bob) + new Vector2(-80f, 0f),
					label, HorizontalAlignment.Center, 160f, 15, new Color(1f, 0.75f, 0.7f, 1f));
			});
		}
		// The exit label appears only once ExitOpen is true, independently of the door label.
		if (!sim.ExitOpen) return;
		var p = CastleDrawing.F(sim.Map.ExitPosition);
		_depth.Add(p.X + p.Y + 1f, () =>
			DrawString(ThemeDB.FallbackFont, Iso.P(p, Iso.WallHigh * 1.25f + bob) + new Vector2(-80f, 0f),
				"SORTIE", HorizontalAlignment.Center, 160f, 15, new Color(1f, 0.9f, 0.5f, 1f)));
	}

	/// <summary>
	/// A hit flash overrides the guardian colour and the kind colour with white.
	/// </summary>
	private void DrawMonster(Monster m, Vector2 w)
	{
		var iso = Iso;
		var r = m.Radius.ToFloat();
		var color = m.IsGuardian ? new Color(0.9f, 0.35f, 0.12f, 1f) : CastleDrawing.ElementColor(m.Kind);
		if (m.HitFlashTicks > 0) color = Colors.White;
		// Non-guardian monsters with a behaviour get a coloured ring slightly wider than the body.
		if (m.Behavior != MonsterBehavior.Aggressive && !m.IsGuardian)
			DrawPolyline(CastleDrawing.Closed(iso.Circle(w, r + 0.15f)), new Color(CastleDrawing.BehaviorColor(m.Behavior), 0.5f), 1.5f);

		var windup = m.State == MonsterState.Windup;
		// During the wind-up, point along the locked direction (sacrificial units
		// keep their facing).
		var facingWorld = CastleDrawing.F(windup && !m.Stats.Sacrifice ? m.LockedDir : m.Facing);

		// Bosses use their guardian sprite, other monsters their kind's sprite;
		// without one, the drawn body below is the fallback.
		var sprite = m.Boss != null ? Visuals.Guardian(m.Boss.Id) : Visuals.Monster(m.Kind);
		// The sprite path returns here, so the shape body below is drawn only when no sprite is
		// found.
		if (sprite != null) { DrawMonsterSprite(m, w, sprite, windup, facingWorld); return; }

		// Body with a dark outline, thicker and telegraphed during the wind-up.
		var center = CastleDrawing.DrawBody(this, iso, w, r, color,
			windup ? CastleDrawing.Telegraph : new Color(0f, 0f, 0f, .6f), windup ? 4 : 2);
		// s is the radius in pixels; the facing line runs from 0.3 s to s + 7 pixels from the
		// centre.
		var s = iso.Px(r);
		var fd = iso.Dir(facingWorld).Normalized();
		DrawLine(center + fd * s * 0.3f, center + fd * (s + 7f), new Color(0.1f, 0.1f, 0.1f, 1f), 4f);
		// Guardians get a longer label with font size 12; others get their kind initial with a
		// null size.
		CastleDrawing.DrawLetter(this, center, s, m.IsGuardian ? "GARDIEN" : CastleDrawing.Initial(m.Kind), 1f, m.IsGuardian ? 12 : null);

		if (m.StunTicks > 0) DrawArc(center + new Vector2(0f, -s - 8f), 9f, 0f, Mathf.Tau, 12, Ui.Gold, 2f);
		// Bosses always show a bar, even at full health; widths are 70 for guardians, 50 for other
		// bosses and 34 otherwise.
		if (m.Hp < m.MaxHp || m.Boss != null)
			CastleDrawing.DrawBar(this, center + new Vector2(0f, -s - 14f), m.IsGuardian ? 70 : m.Boss != null ? 50 : 34, (float)m.Hp / m.MaxHp, m.Enraged ? Ui.Bad : Ui.Good);
	}

	/// <summary>
	/// Monster drawn with its sprite: a shadow, wind-up ring and ground pointer,
	/// white hit flash, red tint if enraged — sprite anchored and scaled to
	/// its height.
	/// </summary>
	private void DrawMonsterSprite(Monster m, Vector2 w, Texture2D sprite, bool windup, Vector2 facingWorld)
	{
		var iso = Iso;
		var r = m.Radius.ToFloat();
		// Bosses are drawn 25 percent taller than the radius-based height.
		var height = CastleDrawing.MonsterHeight(iso, r) * (m.Boss != null ? 1.25f : 1f);
		var dir = iso.Dir(facingWorld);

		DrawColoredPolygon(iso.Circle(w, r * 0.95f, 18), CastleDrawing.Shadow);
		if (m.Behavior != MonsterBehavior.Aggressive && !m.IsGuardian)
			DrawPolyline(CastleDrawing.Closed(iso.Circle(w, r + 0.15f)), new Color(CastleDrawing.BehaviorColor(m.Behavior), 0.5f), 1.5f);
		if (windup) DrawPolyline(CastleDrawing.Closed(iso.Circle(w, r + 0.05f)), CastleDrawing.Telegraph, 3f);
		// Forward pointer on the ground shows where the monster is facing.
		if (facingWorld.LengthSquared() > 1e-4f)
		{
			var fd = facingWorld.Normalized();
			// fp is perpendicular to the facing; the triangle tip sits at r + 0.32 and its
			// 0.26-wide base at r + 0.08.
			var fp = new Vector2(-fd.Y, fd.X);
			var tip = r + 0.32f;
			var back = r + 0.08f;
			DrawColoredPolygon([iso.P(w + fd * tip), iso.P(w + fd * back + fp * 0.13f),
				iso.P(w + fd * back - fp * 0.13f)], windup ? CastleDrawing.Telegraph : new Color(0f, 0f, 0f, .55f));
		}

		// Channels above 1 brighten the sprite. A hit flash wins over enrage, and enrage wins over
		// wind-up.
		var tint = m.HitFlashTicks > 0 ? new Color(2.4f, 2.4f, 2.4f, 1f)
			: m.Enraged ? new Color(1.25f, .8f, .75f, 1f)
			: windup ? new Color(1.15f, 1f, .85f, 1f) : Colors.White;
		// Mirror the sprite when it faces right on screen.
		CastleDrawing.DrawSprite(this, iso, sprite, w, height, dir.X > 0, tint);

		var head = iso.P(w, height);
		if (m.StunTicks > 0) DrawArc(head + new Vector2(0f, -4f), 9f, 0f, Mathf.Tau, 12, Ui.Gold, 2f);
		if (m.Hp < m.MaxHp || m.Boss != null)
			CastleDrawing.DrawBar(this, head + new Vector2(0f, -12f), m.IsGuardian ? 70 : m.Boss != null ? 50 : 34, (float)m.Hp / m.MaxHp,
				m.Enraged ? Ui.Bad : Ui.Good);
	}

	/// <summary>Chooses the sprite pose and animation ratio from the raw state of the sim.</summary>
	private (string Pose, int Dir, float Frame) HeroPose(Hero h, CharacterSprite sprite, Vector2 facingWorld)
	{
		// Priority runs death, then channel spin, attack, dash, and finally idle or walk.
		var dir = CharacterSprite.Direction(Iso.Dir(facingWorld));
		if (!h.Alive)
		{
			if (_heroDeathTime < 0) _heroDeathTime = _time;
			var death = sprite.Animation("mort");
			// The ratio is elapsed × fps / frames, capped at 0.999 to hold the last frame; at 10
			// fps with 8 frames, 0.4 s gives 0.5.
			return ("mort", dir, Mathf.Min(0.999f, (float)((_time - _heroDeathTime) * death.Fps / death.Frames)));
		}
		// Cleared while alive, so a later death restarts the animation from its first frame.
		_heroDeathTime = -1;
		var strike = sprite.Has("attaque2") ? "attaque2" : "attaque";
		// Channeling: strike pose spinning through the 8 directions.
		if (h.ChannelTicks > 0) return (strike, (int)(_time * 18) % 8, 0.55f);
		if (h.AttackAnimTicks > 0)
		{
			// Remaining ticks count down, so progress climbs from 0 to 1 and the frame from 0.2 to
			// 0.65. Max(1, …) avoids dividing by zero; 5 left of 10 gives 0.425.
			var progress = 1f - h.AttackAnimTicks / (float)Mathf.Max(1, HeroDef.AttackAnimTicks);
			return ("attaque", dir, 0.2f + 0.45f * progress);
		}
		if (h.State == HeroState.Dashing) return (strike, dir, 0.3f);
		// The hero counts as stepping if it moved more than about 0.003 since the previous tick;
		// a channelling hero walks even when still.
		var step = CastleDrawing.F(h.Pos).DistanceSquaredTo(CastleDrawing.F(h.PrevPos)) > 1e-5f;
		if (!step && h.ChannelTicks == 0) return ("repos", dir, sprite.Loop("repos", _time));
		return ("marche", dir, sprite.Loop("marche", _time));
	}

	/// <summary>
	/// Hero drawn with his class sprite. The pose (walk / attack / cast / death)
	/// and the animation ratio come from the simulation.
	/// </summary>
	private void DrawHeroSprite(Hero h, Vector2 w, CharacterSprite sprite, Vector2 facingWorld, float alpha)
	{
		var iso = Iso;
		// Stored in the field so the silhouette drawn after the flush reuses this pose.
		_heroPose = HeroPose(h, sprite, facingWorld);
		if (h.SlowTicks > 0)
			DrawPolyline(CastleDrawing.Closed(iso.Circle(w, HeroDef.Radius.ToFloat() + 0.15f)),
				CastleDrawing.GlueColor, 2f);
		// Dashing: two faint ghosts trail behind the hero.
		if (h.State == HeroState.Dashing)
			for (var i = 2; i >= 1; --i)
				sprite.Draw(this, _heroPose.Pose, _heroPose.Dir, _heroPose.Frame,
					iso.P(w - facingWorld * 0.3f * i), HeroHeight, new Color(0.6f, 0.8f, 1f, 0.22f));
		// Channelling overrides the alpha with 0.45 for the whole sprite.
		var tint = h.HurtFlashTicks > 0 ? new Color(1.6f, 0.5f, .45f, 1f) : Colors.White;
		tint.A = h.ChannelTicks > 0 ? 0.45f : alpha;
		sprite.Draw(this, _heroPose.Pose, _heroPose.Dir, _heroPose.Frame,
			iso.P(w), HeroHeight, tint);
	}

	/// <summary>
	/// Buff, channel and swing effects are drawn before the body in both paths. The sprite path
	/// then returns, and the shape body follows only without a sprite.
	/// </summary>
	private void DrawHero(Hero h, Vector2 w, float alpha)
	{
		var iso = Iso;
		var r = HeroDef.Radius.ToFloat();
		var dir = CastleDrawing.F(h.Facing);
		if (h.BuffTicks > 0)
		{
			// p oscillates between 0 and 1 six radians per second, widening and brightening the
			// buff ring together.
			var p = 0.5f + 0.5f * Mathf.Sin((float)_time * 6f);
			DrawPolyline(CastleDrawing.Closed(iso.Circle(w, r + 0.3f + 0.05f * p)), new Color(1f, 0.8f, 0.3f, 0.55f + 0.3f * p), 2f);
		}

		// Channeling: a spinning arc at the channeled spell's radius.
		if (h.ChannelTicks > 0)
		{
			// No arc is drawn when the spell lookup yields null.
			var def = _sim?.Spell(h.ChannelSpell);
			if (def != null)
			{
				var rr = def.Radius.ToFloat();
				var ph = (float)_time * 14f;
				var pts = new Vector2[16];
				for (var i = 0; i < pts.Length; ++i)
				{
					// Sixteen points cover 4.5 radians, about 258°, rotating at 14 radians per
					// second at height 10.
					var a = ph + 4.5f * i / (pts.Length - 1);
					pts[i] = iso.P(w.X + Mathf.Cos(a) * rr, w.Y + Mathf.Sin(a) * rr, 10f);
				}
				DrawPolyline(pts, new Color(0.7f, 0.9f, 1f, 0.75f), 4f);
			}
		}
		if (h.AttackAnimTicks > 0)
		{
			// The swing arc spans ±0.87 rad, about ±50°, around the facing, at 85 percent of
			// attack range.
			var reach = HeroDef.AttackRange.ToFloat() * 0.85f;
			var a0 = Mathf.Atan2(dir.Y, dir.X);
			var arc = new Vector2[12];
			for (var i = 0; i < arc.Length; ++i)
			{
				var a = a0 - 0.87f + 1.74f * i / (arc.Length - 1);
				arc[i] = iso.P(w.X + Mathf.Cos(a) * reach, w.Y + Mathf.Sin(a) * reach, 12f);
			}
			DrawPolyline(arc, new Color(1f, 1f, 1f, 0.8f), 5f);
		}
		if (_heroSprite != null) { DrawHeroSprite(h, w, _heroSprite, dir, alpha); return; }
		// Without a sprite, dashing shows one faint body 0.35 units behind along the facing.
		if (h.State == HeroState.Dashing)
			CastleDrawing.DrawBody(this, iso, w - dir * 0.35f, r * 0.9f, new Color(.3f, .55f, .95f, 1f),
				new Color(0f, 0f, 0f, 0f), 0f, 0.3f);

		var color = h.HurtFlashTicks > 0 ? new Color(1f, .35f, .3f, 1f) : new Color(.3f, .55f, .95f, 1f);
		var bodyAlpha = h.ChannelTicks > 0 ? 0.45f : alpha;
		if (h.SlowTicks > 0)
			DrawPolyline(CastleDrawing.Closed(iso.Circle(w, r + 0.15f)), CastleDrawing.GlueColor, 2f);
		var center = CastleDrawing.DrawBody(this, iso, w, r, color, new Color(0.9f, 0.95f, 1f, 1f), 2f, bodyAlpha);
		var s = iso.Px(r);
		var fd = iso.Dir(dir).Normalized();
		var fp = new Vector2(-fd.Y, fd.X);
		// The long line marks the facing; the short thick line, offset sideways by 0.9 s, is drawn
		// across it.
		DrawLine(center + fd * s * 0.3f, center + fd * (s + 16f), new Color(0.92f, 0.92f, 0.95f, bodyAlpha), 4f);
		DrawLine(center + fp * s * 0.9f - fd * 4f, center + fp * s * 0.9f + fd * 8f, new Color(0.75f, 0.6f, 0.3f, bodyAlpha), 7f);
	}

	/// <summary>Silhouette through walls: player position, always on top.</summary>
	private void DrawHeroSilhouette(Vector2 w)
	{
		// Uses the pose cached during the flush; before any hero draw it holds the default idle
		// pose.
		if (_heroSprite != null)
		{
			_heroSprite.Draw(this, _heroPose.Pose, _heroPose.Dir, _heroPose.Frame,
				Iso.P(w), HeroHeight, new Color(0.7f, 0.85f, 1f, 0.3f));
			return;
		}
		// Without a sprite: a ring at the height of the body's centre.
		var r = Iso.Px(HeroDef.Radius.ToFloat());
		// The ring has the body's pixel radius and sits 1.3 radii above the ground.
		var c = Iso.P(w, r * 1.3f);
		DrawArc(c, r, 0f, Mathf.Tau, 24, new Color(0.6f, 0.8f, 1f, 0.35f), 2f);
	}

	/// <summary>
	/// Projectile in flight: a ground shadow, then the bolt texture for damaging
	/// shots when available, otherwise a streak along the trajectory.
	/// </summary>
	private void DrawProjectile(Projectile p, Vector2 w)
	{
		var iso = Iso;
		// The direction is converted to screen space so the bolt and streak follow the on-screen
		// trajectory.
		var dir = iso.Dir(CastleDrawing.F(p.Velocity)).Normalized();
		var head = iso.P(w, 18f);

		DrawColoredPolygon(iso.Circle(w, .08f, 8), CastleDrawing.Shadow);
		// Damaging shots: the bolt texture, rotated along the trajectory.
		if (p.Damage > 0)
		{
			var carreau = Visuals.Effect("carreau");
			if (carreau is { Length: > 0 })
			{
				// The 40 × 40 texture is centred on the head and rotated. The transform is reset
				// right after so later draws are not rotated.
				DrawSetTransform(head, dir.Angle(), Vector2.One);
				DrawTextureRect(carreau[0], new Rect2(-20f, -20f, 40f, 40f), false);
				DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
				return;
			}
		}
		// The streak runs 16 pixels behind the head and 6 ahead; harmless shots are faint white.
		DrawLine(head - dir * 16f, head + dir * 6f, p.Damage > 0 ? new Color(1f, .9f, .6f, 1f) : new Color(1f, 1f, 1f, .3f), 3f);
	}

	/// <summary>
	/// Mutable so _Process can lower Ttl and raise Rise in place each frame.
	/// </summary>
	private sealed class FloatingText
	{
		public string Text = "";
		public Vector2 World;
		public float Rise;
		public Color Color;
		public float Ttl;
	}
}
