/*
 * Draws the castle's placed elements: production buildings, obstacles, towers, turrets, traps, and
 * monsters shown by sprite or as a lettered body. AddElement picks a drawing method by ElementKind
 * and queues it as a closure in the DepthList, keyed on world X + Y. The Draw methods are public
 * too, so callers can draw states the queue never passes, such as broken, flash, triggered,
 * aiming, charging or swing. Every method takes an alpha that scales all its colours and its
 * shadow. Sprites from Visuals replace the geometric fallbacks when present, and the fallbacks are
 * built from DrawPrism, DrawSprite and DrawLetter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;

namespace Forteresse.Client;

/// <summary>
/// Dessin des éléments du château : bâtiments, obstacles, tours, pièges et monstres.
/// </summary>
public static partial class CastleDrawing
{
    /// <summary>Couleur de la ressource produite par un bâtiment : violet pour l'essence, ambre sinon.</summary>
    public static Color ResourceColor(string buildingId)
        => Domain.Def(buildingId ?? "")?.Resource == "essence" ? new Color(0.60f, 0.45f, 0.95f, 1f) : new Color(0.95f, 0.75f, 0.30f, 1f);

    /// <summary>Bâtiment de production : socle, étage sombre et fanal à la couleur de la ressource ;
    /// cassé, il ne reste qu'un socle bas et un éclat du fanal.</summary>
    public static void DrawProductionBuilding(CanvasItem ci, IsoView iso, Vector2 c, string id,
               float alpha = 1f, bool broken = false, bool flash = false)
    {
        // broken returns before the hull and beacon are drawn, leaving a low base and a dimmed
        // lamp dot.
        var lamp = ResourceColor(id);
        if (broken)
        {
            DrawPrism(ci, iso, c, 0.7f, iso.WallLow * 0.35f, new Color(0.32f, 0.28f, 0.25f), alpha);
            ci.DrawColoredPolygon(iso.Circle(c + new Vector2(0.15f, -0.1f), 0.12f, 8), new Color(lamp.Darkened(0.4f), alpha));
            return;
        }
        // flash whitens the lower hull only; the upper storey and the beacon keep their colours.
        var hull = flash ? new Color(1.0f, 0.95f, 0.9f, 1f) : new Color(0.55f, 0.42f, 0.30f, 1f);
        DrawPrism(ci, iso, c, 0.82f, iso.WallLow * 1.6f, hull, alpha);
        // The upper storey starts at z = 1.6 WallLow, the top of the lower one, and ends at 2.3
        // WallLow, where the beacon is placed.
        DrawPrism(ci, iso, c, 0.62f, iso.WallLow * 0.7f, new Color(0.45f, 0.18f, 0.14f), alpha, iso.WallLow * 1.6f);
        // Fanal en losange, à la couleur de la ressource.
        var beacon = iso.P(c, iso.WallLow * 2.3f);
        float d = iso.HalfW * 0.16f;
        // The diamond's points, in pixels from the beacon, are (0, -2.2d), (d, -d), (0, 0) and
        // (-d, -d) with d = 0.16 HalfW, so it rises above the roof.
        ci.DrawColoredPolygon(new[] { beacon + new Vector2(0, -d * 2.2f), beacon + new Vector2(d, -d),
            beacon + new Vector2(0, 0), beacon + new Vector2(-d, -d) }, new Color(lamp, alpha));
    }

    /// <summary>
    /// Kinds without a letter return an empty string.
    /// </summary>
    public static string Initial(ElementKind kind) => kind switch
    {
        ElementKind.Goblin => "G", ElementKind.Necromancer => "N", ElementKind.Priest => "+",
        ElementKind.Skeleton => "S", ElementKind.GoblinBomber => "!",
        ElementKind.FrostTower => "❄", ElementKind.LightningTower => "ϟ", ElementKind.MiniBoss => "♛",
        _ => ""
    };

    /// <summary>Ajoute un élément à la liste triée en profondeur ; les pièges au sol passent sous tout le reste,
    /// les monstres sont dessinés par leur sprite ou, à défaut, par un corps lettré.</summary>
    public static void AddElement(DepthList list, CanvasItem ci, IsoView iso, ElementKind kind,
        Vector2 c, Vector2 dir, float alpha = 1f, MonsterBehavior behavior = MonsterBehavior.Aggressive,
        string? id = null)
    {
        // The colour is fetched once per call, outside the closures.
        var col = ElementColor(kind);
        // Structures are keyed at X + Y + 0.5 and monsters at X + Y, so at the same point a
        // structure's key is 0.5 higher than a monster's.
        float Order() => c.X + c.Y + 0.5f;

        switch (kind)
        {
            case ElementKind.Crates:
            case ElementKind.Barricade:
            case ElementKind.Rubble:
                list.Add(Order(), () => DrawObstacle(ci, iso, kind, c, alpha));
                break;

            case ElementKind.ProductionBuilding:
                // Production buildings need id, which selects the beacon colour through
                // ResourceColor.
                list.Add(Order(), () => DrawProductionBuilding(ci, iso, c, id!, alpha));
                break;

            case ElementKind.Flamethrower:
                list.Add(Order(), () => DrawFlamethrower(ci, iso, c, dir, alpha));
                break;

            case ElementKind.CrossbowTurret:
                // Crossbow turrets are queued with zero aim, so the sprite is never flipped and
                // the fallback barrel takes its default side.
                list.Add(Order(), () => DrawTurret(ci, iso, c, Vector2.Zero, alpha));
                break;

            case ElementKind.Mortar:
            case ElementKind.FrostTower:
            case ElementKind.LightningTower:
                list.Add(Order(), () => DrawTower(ci, iso, kind, c, alpha));
                break;

            case ElementKind.PendulumBlade:
                list.Add(Order(), () => DrawBlade(ci, iso, c, dir, alpha));
                break;

            case ElementKind.DartLauncher:
                list.Add(Order(), () => DrawDartLauncher(ci, iso, c, dir, alpha));
                break;

            // Ground traps take a fixed key of -1000 instead of their position, and are always
            // queued untriggered.
            case ElementKind.Spikes:
            case ElementKind.LavaFlow:
            case ElementKind.SteelJaw:
            case ElementKind.AlarmPlate:
            case ElementKind.GasVent:
            case ElementKind.Brambles:
            case ElementKind.ExplosiveRune:
                // Pièges au sol : toujours sous les corps.
                list.Add(-1000f, () => DrawGroundTrap(ci, iso, kind, c, alpha, false));
                break;

            default:
                // Mini-bosses take their stats by id and other monsters by kind. Missing stats
                // fall back to radius 0.5.
                var stats = kind == ElementKind.MiniBoss ? ContentDb.MiniBoss(id!)?.Stats : ContentDb.Monsters.GetValueOrDefault(kind);
                float radius = stats?.Radius.ToFloat() ?? 0.5f;
                list.Add(c.X + c.Y, () =>
                {
                    // The sprite is looked up when the closure runs, not when it is queued.
                    var sprite = kind == ElementKind.MiniBoss ? Visuals.Guardian(id!) : Visuals.Monster(kind);
                    if (sprite is not null)
                    {
                        // With a sprite, the behaviour ring is drawn under it. Without one, the
                        // ring goes over the body but under the letter.
                        if (behavior != MonsterBehavior.Aggressive)
                            ci.DrawPolyline(Closed(iso.Circle(c, radius + 0.15f, 24)), new Color(BehaviorColor(behavior), alpha), 2f);
                        DrawSprite(ci, iso, sprite, c, MonsterHeight(iso, radius), false, new Color(1, 1, 1, alpha));
                        return;
                    }
                    var head = DrawBody(ci, iso, c, radius, col, new Color(0, 0, 0, 0.5f), 2f, alpha);
                    if (behavior != MonsterBehavior.Aggressive)
                        ci.DrawPolyline(Closed(iso.Circle(c, radius + 0.15f, 24)), new Color(BehaviorColor(behavior), alpha), 2f);
                    DrawLetter(ci, head, iso.Px(radius), Initial(kind), alpha);
                    // The crown is the upper half of a 6 px arc, starting 4 px above the top of
                    // the head.
                    if (kind == ElementKind.MiniBoss)   // couronne dorée au-dessus de la tête
                        ci.DrawArc(head + new Vector2(0f, -iso.Px(radius) - 4f), 6f, Mathf.Pi, Mathf.Tau, 8, new Color(Ui.Gold, alpha), 2f);
                });
                break;
        }
    }

    /// <summary>Couleur de l'anneau de comportement d'un monstre.</summary>
    public static Color BehaviorColor(MonsterBehavior behavior) => behavior switch
    {
        MonsterBehavior.Relentless => new Color(0.6f, 0.8f, 1.0f, 1f),
        _ => new Color(1, 1, 1, 0f),
    };

    /// <summary>Lettre centrée sur la tête ; taille donnée, sinon tirée du rayon.</summary>
    public static void DrawLetter(CanvasItem ci, Vector2 head, float r, string text, float alpha = 1f,
        int? size = null, Color? color = null)
    {
        // Default font size is 1.2 r with a floor of 10 px. The text is centred in a 120 px box
        // starting 60 px left of the head, and the baseline sits 0.36 of the font size lower, so
        // the glyph's middle lands on the head. The with expression replaces the colour's alpha
        // with the argument.
        int fontSize = size ?? Math.Max(10, (int)(r * 1.2f));
        ci.DrawString(ThemeDB.FallbackFont, head + new Vector2(-60, fontSize * 0.36f), text,
            HorizontalAlignment.Center, 120, fontSize, (color ?? new Color(0.08f, 0.06f, 0.05f, 1f)) with { A = alpha });
    }

    /// <summary>Caisses, barricade ou éboulis ; <c>broken</c> = débris, <c>flash</c> = élément blanchi.</summary>
    public static void DrawObstacle(CanvasItem ci, IsoView iso, ElementKind kind, Vector2 c, float alpha = 1f, bool broken = false, bool flash = false)
    {
        // flash swaps the kind's colour for near white. It also forces the prism fallback, so the
        // whitening shows.
        var col = flash ? new Color(1.0f, 0.95f, 0.9f, 1f) : ElementColor(kind);
        // broken returns after two darkened debris discs, before the shadow is drawn.
        if (broken)  // débris
        {
            ci.DrawColoredPolygon(iso.Circle(c + new Vector2(-0.12f, 0.05f), 0.16f, 6), new Color(col.Darkened(0.35f), alpha * 0.9f));
            ci.DrawColoredPolygon(iso.Circle(c + new Vector2(0.14f, -0.08f), 0.11f, 6), new Color(col.Darkened(0.45f), alpha * 0.9f));
            return;
        }
        ci.DrawColoredPolygon(iso.Circle(c, 0.42f, 14), new Color(Shadow.R, Shadow.G, Shadow.B, Shadow.A * alpha));
        switch (kind)
        {
            default:  // le sprite s'il existe, deux prismes sinon
                if (!flash && Visuals.Element(kind) is { } obstacle) DrawSprite(ci, iso, obstacle, c, iso.PillarHeight * 1.2f, false, new Color(1, 1, 1, alpha));
                else
                {
                    DrawPrism(ci, iso, c + new Vector2(-0.10f, 0.08f), 0.70f, iso.WallLow * 1.1f, col, alpha);
                    DrawPrism(ci, iso, c + new Vector2(0.15f, -0.12f), 0.50f, iso.WallLow * 0.8f, col.Darkened(0.12f), alpha);
                }
                break;
        }
    }

    /// <summary>Piège au sol ; <paramref name="triggered"/> montre l'état déclenché.</summary>
    public static void DrawGroundTrap(CanvasItem ci, IsoView iso, ElementKind kind, Vector2 c, float alpha = 1f, bool triggered = false)
    {
        var col = ElementColor(kind);
        switch (kind)
        {
            case ElementKind.Spikes:
                ci.DrawColoredPolygon(iso.Cell(c, 0.88f), new Color(0.20f, 0.19f, 0.20f, alpha));
                // With a sprite, spikes at rest stop at the sprite. When triggered, the
                // sprite is brightened (grey 1.6) and the seven spikes are still drawn over it.
                if (Visuals.Element(kind) is { } spike)
                {
                    DrawSprite(ci, iso, spike, c, iso.HalfW * 1.05f, false, Gray(triggered ? 1.6f : 0.8f, alpha));
                    if (!triggered) break;   // au repos, le sprite suffit
                }
                // Seven spots: the centre and the six hexagon corners at half scale. Triggered
                // they are 16 px spikes; at rest they are 2.2 px dots.
                for (int k = 0; k < 7; k++)
                {
                    var o = k == 0 ? Vector2.Zero : IsoView.HexCorner(k - 1) * 0.5f;
                    var pc = iso.P(c + o);
                    if (triggered) ci.DrawColoredPolygon(new[] { pc + new Vector2(-4, 0), pc + new Vector2(4, 0),
                        pc + new Vector2(0, -16) }, new Color(0.92f, 0.92f, 0.96f, alpha));
                    else ci.DrawCircle(pc, 2.2f, new Color(col, alpha));
                }
                break;
            case ElementKind.LavaFlow:
            {
                // Every lava flow uses frame seed 0, so all of them show the same frame.
                var lava = Visuals.EffectFrame("lave", 0, 3);
                if (lava is not null)
                {
                    DrawTexturedCell(ci, iso, lava, c, 0.78f, Gray(0.9f, alpha));
                    ci.DrawPolyline(Closed(iso.Cell(c, 0.78f)), new Color(0.15f, 0.05f, 0.03f, alpha), 2f);
                    break;
                }
                ci.DrawColoredPolygon(iso.Circle(c, 0.4f, 24), new Color(0.22f, 0.07f, 0.04f, alpha));
                ci.DrawPolyline(Closed(iso.Circle(c, 0.3f, 24)), new Color(col, alpha), 3f);
                ci.DrawColoredPolygon(iso.Circle(c, 0.12f, 24), new Color(col, alpha));
                break;
            }
            // Kinds with no case here, such as SteelJaw from AddElement, use their flat sprite or a
            // crossed circle.
            default:  // le sprite à plat s'il existe, un cercle barré sinon
                if (Visuals.Element(kind) is { } flat)
                {
                    DrawFlat(ci, iso, flat, c, 0.36f, new Color(1, 1, 1, alpha));
                    break;
                }
                ci.DrawPolyline(Closed(iso.Circle(c, 0.34f, 24)), new Color(col, alpha), 3f);
                ci.DrawLine(iso.P(c.X - 0.22f, c.Y - 0.22f), iso.P(c.X + 0.22f, c.Y + 0.22f), new Color(col, alpha), 2f);
                ci.DrawLine(iso.P(c.X + 0.22f, c.Y - 0.22f), iso.P(c.X - 0.22f, c.Y + 0.22f), new Color(col, alpha), 2f);
                break;
        }
    }

    /// <summary>Lance-flammes : le sprite tourné vers le tir et une flammèche à la buse, sinon un prisme et un jet.</summary>
    public static void DrawFlamethrower(CanvasItem ci, IsoView iso, Vector2 c, Vector2 dir, float alpha = 1f)
    {
        // The sprite is mirrored when iso.Dir(dir) has a positive X. The nozzle glow sits 0.5
        // units along dir, 0.45 HalfW up.
        if (Visuals.Element(ElementKind.Flamethrower) is { } sprite)
        {
            var away = iso.Dir(dir);
            DrawSprite(ci, iso, sprite, c, iso.HalfW * 1.3f, away.X > 0f,
                new Color(1, 1, 1, alpha));
            var tip = iso.P(c + dir * 0.5f, iso.HalfW * 0.45f);
            ci.DrawCircle(tip, 4.5f, new Color(ElementColor(ElementKind.Flamethrower), alpha));
            ci.DrawCircle(tip, 2.5f, new Color(1.0f, 0.85f, 0.40f, alpha));
            return;
        }
        // Without a sprite, a jet runs from the top of the prism to 0.55 units along dir at 0.6 of
        // the prism's height.
        DrawPrism(ci, iso, c, 0.70f, iso.HalfW * 0.55f, new Color(0.32f, 0.30f, 0.32f, 1f), alpha);
        float height = iso.HalfW * 0.55f;
        var foot = iso.P(c, height);
        var jetTip = iso.P(c + dir * 0.55f, height * 0.6f);
        ci.DrawLine(foot, jetTip, new Color(ElementColor(ElementKind.Flamethrower), alpha), 5f);
        ci.DrawCircle(jetTip, 3.5f, new Color(1.0f, 0.80f, 0.30f, alpha));
    }

    /// <summary>Lance-fléchettes : socle et tube orienté ; <c>aiming</c> éclaircit la pointe.</summary>
    public static void DrawDartLauncher(CanvasItem ci, IsoView iso, Vector2 c, Vector2 dir, float alpha = 1f, bool aiming = false)
    {
        float height = iso.HalfW * 0.50f;
        DrawPrism(ci, iso, c, 0.65f, height, new Color(0.34f, 0.33f, 0.30f, 1f), alpha);
        // The tube runs from 0.7 of the base height to a tip 0.5 units along dir at 0.6 of it.
        // aiming lightens the tip by 40 percent.
        var foot = iso.P(c, height * 0.7f);
        var tip = iso.P(c + dir * 0.5f, height * 0.6f);
        var accent = ElementColor(ElementKind.DartLauncher);
        ci.DrawLine(foot, tip, new Color(0.15f, 0.14f, 0.12f, alpha), 6f);
        ci.DrawCircle(tip, 3f, new Color(aiming ? accent.Lightened(0.4f) : accent, alpha));
    }

    /// <summary>Tourelle : le sprite retourné vers la cible, sinon un prisme avec tête et canon orienté.</summary>
    public static void DrawTurret(CanvasItem ci, IsoView iso, Vector2 c, Vector2 aim, float alpha = 1f)
    {
        if (Visuals.Element(ElementKind.CrossbowTurret) is { } sprite)
        {
            // The sprite flips only for a non-zero aim whose iso.Dir has a positive X.
            var size = iso.HalfW * 1.4f;
            ci.DrawColoredPolygon(iso.Circle(c, 0.4f, 14), new Color(Shadow.R, Shadow.G, Shadow.B, Shadow.A * alpha));
            DrawSprite(ci, iso, sprite, c, size, aim != Vector2.Zero && iso.Dir(aim).X > 0, new Color(1, 1, 1, alpha));
            return;
        }
        float height = iso.HalfW * 0.7f;
        DrawPrism(ci, iso, c, 0.85f, height, new Color(0.32f, 0.34f, 0.42f, 1f), alpha);
        var head = iso.P(c, height);
        ci.DrawCircle(head + new Vector2(0, -4f), iso.HalfW * 0.32f, new Color(ElementColor(ElementKind.CrossbowTurret), alpha));
        // A zero aim uses iso.Dir of (-1, 0) for the barrel.
        var barrel = aim == Vector2.Zero ? iso.Dir(new Vector2(-1, 0)).Normalized() : iso.Dir(aim).Normalized();
        ci.DrawLine(head + new Vector2(0, -4f), head + new Vector2(0, -4f) + barrel * iso.HalfW * 0.55f, new Color(0.12f, 0.12f, 0.16f, alpha), 5f);
    }

    /// <summary>Tour : le sprite s'il existe (éclairci pendant la charge), sinon un prisme coiffé d'une tête
    /// colorée portant l'initiale de l'élément.</summary>
    public static void DrawTower(CanvasItem ci, IsoView iso, ElementKind kind, Vector2 c, float alpha = 1f, bool charging = false)
    {
        // Charging brightens the sprite with grey 1.5, or the fallback head by 35 percent.
        if (Visuals.Element(kind) is { } tower)
        {
            ci.DrawColoredPolygon(iso.Circle(c, 0.4f, 14), new Color(Shadow.R, Shadow.G, Shadow.B, Shadow.A * alpha));
            DrawSprite(ci, iso, tower, c, iso.HalfW * 1.4f, false, charging ? Gray(1.5f, alpha) : new Color(1, 1, 1, alpha));
            return;
        }
        var col = ElementColor(kind);
        float h = iso.HalfW * 0.95f;
        DrawPrism(ci, iso, c, 0.75f, h, new Color(0.30f, 0.30f, 0.34f, 1f), alpha);
        var head = iso.P(c, h);
        // The head is drawn 0.6 r above the prism top, and its initial is sized at 1.3 r, at least
        // 10 px.
        float r = iso.HalfW * 0.30f;
        ci.DrawCircle(head + new Vector2(0f, -r * 0.6f), r, new Color(charging ? col.Lightened(0.35f) : col, alpha));
        DrawLetter(ci, head + new Vector2(0f, -r * 0.6f), r, Initial(kind), alpha, Math.Max(10, (int)(r * 1.3f)));
    }

    /// <summary>Lame sur son pilier ; <c>swing</c> entre 0 et 1 avance le fer dans la direction.</summary>
    public static void DrawBlade(CanvasItem ci, IsoView iso, Vector2 c, Vector2 dir, float alpha = 1f, float swing = 0f)
    {
        // A half-scale dark cell marks the base of the pillar.
        ci.DrawColoredPolygon(iso.Cell(c, 0.5f), new Color(0.18f, 0.17f, 0.18f, alpha));
        // swing moves the blade 0.2 + 0.7 × swing units along dir: 0 gives 0.2, 0.5 gives 0.55 and
        // 1 gives 0.9. dir is used as given, without normalising.
        var mid = c + dir * (0.20f + 0.70f * swing);
        float height = iso.HalfW * 0.9f;
        ci.DrawLine(iso.P(c, height * 1.4f), iso.P(mid, height * 0.35f), new Color(0.30f, 0.30f, 0.32f, alpha), 3f);
        // cant is dir turned a quarter turn and scaled to 0.28, which sets the blade's width
        // across its direction.
        var cant = new Vector2(-dir.Y, dir.X) * 0.28f;
        ci.DrawColoredPolygon(new[] { iso.P(mid + cant, height * 0.30f), iso.P(mid - cant, height * 0.30f), iso.P(mid, height * 0.05f) },
            new Color(ElementColor(ElementKind.PendulumBlade), alpha));
        // A half-alpha guide line spans 0.45 units on either side of the pillar along dir.
        ci.DrawLine(iso.P(c - dir * 0.45f), iso.P(c + dir * 0.45f), new Color(ElementColor(ElementKind.PendulumBlade), alpha * 0.5f), 1.5f);
    }

    /// <summary>Couleur d'un élément selon sa catégorie : rouge sang pour les monstres, orange pour
    /// les pièges, bois pour les structures.</summary>
    public static Color ElementColor(ElementKind kind) => ContentDb.CategoryOf(kind) switch
    {
        ElementCategory.Monster => new Color(0.80f, 0.24f, 0.18f, 1f),
        ElementCategory.Trap => Ui.Accent,
        _ => Wood,
    };
}
