/*
 * Draws small vector icons for item slots and roles. A Glyph node holds one kind and one colour,
 * and it repaints itself through the static Paint method. Other canvas items can also call Paint
 * directly to draw the same icons into any rectangle. ForSlot turns a slot string into the kind to
 * show. Every shape is laid out in unit coordinates inside a square, so icons scale with the
 * control and stay centred whatever its aspect ratio.
 */
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Icône de métier ou d'emplacement, dessinée en vectoriel.
/// </summary>
public partial class Glyph : Control
{
    /// <summary>
    /// Set only by the two-argument constructor and read on every redraw, so a glyph's kind and
    /// colour are fixed for its lifetime; showing a different icon needs a new node.
    /// </summary>
    private readonly GlyphKind _kind;
    private readonly Color _color;

    /// <summary>
    /// Parameterless constructor for Godot to instantiate the node; kind, colour and mouse filter
    /// then keep their defaults.
    /// </summary>
    public Glyph()
    {
    }

    public Glyph(GlyphKind kind, Color color)
    {
        _kind = kind;
        _color = color;
        // Lets mouse events pass through to the control underneath, so an icon laid over a slot
        // does not swallow its clicks.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Any string not listed, null included, falls to the discard arm and yields Bag.
    /// </summary>
    public static GlyphKind ForSlot(string slot) => slot switch
    {
        "arme" => GlyphKind.Weapon,
        "tete" => GlyphKind.Head,
        "torse" => GlyphKind.Chest,
        "mains" => GlyphKind.Hands,
        "pieds" => GlyphKind.Feet,
        "amulette" => GlyphKind.Amulet,
        "anneau" => GlyphKind.Ring,
        _ => GlyphKind.Bag
    };

    public override void _Draw()
    {
        // Draws into the control's own local rectangle, from its origin to its current Size.
        Paint(this, _kind, new Rect2(Vector2.Zero, Size), _color);
    }

    /// <summary>
    /// Dessine une icône dans le rectangle donné sur n'importe quel élément de dessin.
    /// Le symbole occupe le plus grand carré possible, centré.
    /// </summary>
    public static void Paint(CanvasItem ci, GlyphKind kind, Rect2 r, Color c)
    {
        // s is the side of the largest square that fits in r, and o is that square's top-left
        // corner, centred along the longer axis; for r at (10, 20) sized 100x60, s is 60 and o is
        // (30, 20).
        float s = Mathf.Min(r.Size.X, r.Size.Y);
        Vector2 o = r.Position + (r.Size - new Vector2(s, s)) / 2f;
        // Maps a unit point into that square; with the numbers above, P(0.5f, 0.5f) is (60, 50).
        Vector2 P(float x, float y) => o + new Vector2(x * s, y * s);
        // Line width grows with size but never drops below 1.5 pixels: s = 60 gives 4.2, while s =
        // 20 gives 1.5 rather than 1.4.
        float w = Mathf.Max(1.5f, s * 0.07f);
        // Darker shade for details drawn over the main shape, such as slits, grips and doors.
        Color dk = c.Darkened(0.45f);

        // A kind with no case here draws nothing.
        switch (kind)
        {
            case GlyphKind.Swords:
                // Drawn twice, mirrored: side -1 runs a blade from the upper left to the lower
                // right with its guard and grip near x 0.82, side 1 does the reverse, so the two
                // blades cross.
                foreach (int side in new[] { -1, 1 })
                {
                    float hx = side < 0 ? 0.18f : 0.82f;
                    float tx = side < 0 ? 0.82f : 0.18f;
                    ci.DrawLine(P(hx, 0.12f), P(tx, 0.78f), c, w * 1.4f);
                    ci.DrawLine(P(tx - side * 0.12f, 0.66f), P(tx + side * 0.06f, 0.84f), c, w * 1.6f);
                    ci.DrawLine(P(tx - side * 0.04f, 0.8f), P(tx + side * 0.06f, 0.92f), dk, w * 1.8f);
                }
                break;
            case GlyphKind.Tower:
                ci.DrawRect(new Rect2(P(0.28f, 0.32f), new Vector2(s * 0.44f, s * 0.58f)), c);
                // Three merlons at x 0.24, 0.44 and 0.64, each 0.12 wide, leaving 0.08 gaps
                // between them.
                for (int i = 0; i < 3; i++)
                {
                    ci.DrawRect(new Rect2(P(0.24f + i * 0.2f, 0.16f), new Vector2(s * 0.12f, s * 0.18f)), c);
                }
                ci.DrawRect(new Rect2(P(0.22f, 0.3f), new Vector2(s * 0.56f, s * 0.06f)), c);
                ci.DrawRect(new Rect2(P(0.43f, 0.66f), new Vector2(s * 0.14f, s * 0.24f)), dk);
                ci.DrawRect(new Rect2(P(0.45f, 0.42f), new Vector2(s * 0.1f, s * 0.12f)), dk);
                break;
            case GlyphKind.Helmet:
            // Helmet and Head share one drawing.
            case GlyphKind.Head:
                ci.DrawColoredPolygon(new[] { P(0.2f, 0.62f), P(0.22f, 0.36f), P(0.36f, 0.18f), P(0.64f, 0.18f), P(0.78f, 0.36f), P(0.8f, 0.62f), P(0.66f, 0.84f), P(0.34f, 0.84f) }, c);
                ci.DrawRect(new Rect2(P(0.3f, 0.46f), new Vector2(s * 0.4f, s * 0.07f)), dk);
                ci.DrawRect(new Rect2(P(0.47f, 0.5f), new Vector2(s * 0.06f, s * 0.26f)), dk);
                break;
            case GlyphKind.Bag:
                ci.DrawColoredPolygon(new[] { P(0.3f, 0.32f), P(0.7f, 0.32f), P(0.84f, 0.7f), P(0.72f, 0.88f), P(0.28f, 0.88f), P(0.16f, 0.7f) }, c);
                ci.DrawRect(new Rect2(P(0.38f, 0.18f), new Vector2(s * 0.24f, s * 0.12f)), c);
                ci.DrawLine(P(0.3f, 0.36f), P(0.7f, 0.36f), dk, w);
                break;
            case GlyphKind.Tree:
                ci.DrawLine(P(0.5f, 0.86f), P(0.5f, 0.3f), c, w * 1.4f);
                ci.DrawLine(P(0.5f, 0.6f), P(0.24f, 0.36f), c, w);
                ci.DrawLine(P(0.5f, 0.6f), P(0.76f, 0.36f), c, w);
                foreach ((float x, float y) in new[] { (0.5f, 0.22f), (0.22f, 0.3f), (0.78f, 0.3f), (0.5f, 0.86f) })
                {
                    ci.DrawCircle(P(x, y), s * 0.09f, c);
                }
                break;
            case GlyphKind.Hammer:
                ci.DrawLine(P(0.3f, 0.86f), P(0.62f, 0.38f), c, w * 1.4f);
                ci.DrawColoredPolygon(new[] { P(0.46f, 0.14f), P(0.86f, 0.4f), P(0.76f, 0.54f), P(0.36f, 0.28f) }, c);
                break;
            case GlyphKind.Shard:
                ci.DrawColoredPolygon(new[] { P(0.5f, 0.06f), P(0.8f, 0.42f), P(0.5f, 0.94f), P(0.2f, 0.42f) }, c);
                // Lighter upper-right facet laid over the body; it must come after the full
                // polygon, or the body would cover it.
                ci.DrawColoredPolygon(new[] { P(0.5f, 0.06f), P(0.8f, 0.42f), P(0.5f, 0.5f) }, c.Lightened(0.3f));
                break;
            case GlyphKind.Weapon:
                ci.DrawColoredPolygon(new[] { P(0.74f, 0.1f), P(0.86f, 0.14f), P(0.9f, 0.26f), P(0.36f, 0.72f), P(0.28f, 0.64f) }, c);
                ci.DrawLine(P(0.18f, 0.56f), P(0.44f, 0.82f), dk.Lightened(0.3f), w * 1.6f);
                ci.DrawLine(P(0.3f, 0.7f), P(0.14f, 0.86f), dk.Lightened(0.15f), w * 1.8f);
                break;
            case GlyphKind.Chest:
                ci.DrawColoredPolygon(new[] { P(0.22f, 0.16f), P(0.4f, 0.12f), P(0.5f, 0.2f), P(0.6f, 0.12f), P(0.78f, 0.16f), P(0.86f, 0.42f), P(0.74f, 0.46f), P(0.72f, 0.88f), P(0.28f, 0.88f), P(0.26f, 0.46f), P(0.14f, 0.42f) }, c);
                ci.DrawLine(P(0.5f, 0.24f), P(0.5f, 0.84f), dk, w);
                break;
            case GlyphKind.Hands:
                ci.DrawColoredPolygon(new[] { P(0.3f, 0.86f), P(0.3f, 0.48f), P(0.22f, 0.34f), P(0.3f, 0.3f), P(0.38f, 0.42f), P(0.38f, 0.16f), P(0.66f, 0.16f), P(0.7f, 0.6f), P(0.66f, 0.86f) }, c);
                // Three dark lines at x 0.45, 0.52 and 0.59 split the top of the hand into
                // fingers.
                for (int i = 1; i < 4; i++)
                {
                    ci.DrawLine(P(0.38f + i * 0.07f, 0.16f), P(0.38f + i * 0.07f, 0.4f), dk, w * 0.7f);
                }
                break;
            case GlyphKind.Feet:
                ci.DrawColoredPolygon(new[] { P(0.36f, 0.12f), P(0.58f, 0.12f), P(0.58f, 0.66f), P(0.86f, 0.74f), P(0.86f, 0.88f), P(0.34f, 0.88f) }, c);
                ci.DrawLine(P(0.36f, 0.3f), P(0.58f, 0.3f), dk, w);
                break;
            case GlyphKind.Amulet:
                // Angles 0 to Pi trace the lower half-circle on Godot's y-down canvas, forming a
                // cord that reaches y 0.56 and meets the pendant below.
                ci.DrawArc(P(0.5f, 0.3f), s * 0.26f, 0f, Mathf.Pi, 24, c, w);
                ci.DrawColoredPolygon(new[] { P(0.5f, 0.5f), P(0.66f, 0.66f), P(0.5f, 0.86f), P(0.34f, 0.66f) }, c);
                break;
            case GlyphKind.Ring:
                ci.DrawArc(P(0.5f, 0.6f), s * 0.24f, 0f, Mathf.Pi * 2f, 32, c, w * 1.6f);
                ci.DrawColoredPolygon(new[] { P(0.5f, 0.16f), P(0.62f, 0.3f), P(0.5f, 0.42f), P(0.38f, 0.3f) }, c.Lightened(0.25f));
                break;
            case GlyphKind.Lock:
                // Pi to 2 Pi is the upper half-circle on the y-down canvas, forming the shackle
                // that sits on the body starting at y 0.44.
                ci.DrawArc(P(0.5f, 0.42f), s * 0.18f, Mathf.Pi, Mathf.Pi * 2f, 16, c, w * 1.3f);
                ci.DrawRect(new Rect2(P(0.26f, 0.44f), new Vector2(s * 0.48f, s * 0.4f)), c);
                ci.DrawCircle(P(0.5f, 0.6f), s * 0.05f, dk);
                break;
            case GlyphKind.Crown:
                // A single polygon whose points at y 0.3, 0.2 and 0.3 form the crown's three tips.
                ci.DrawColoredPolygon(new[] { P(0.16f, 0.76f), P(0.16f, 0.3f), P(0.34f, 0.5f), P(0.5f, 0.2f), P(0.66f, 0.5f), P(0.84f, 0.3f), P(0.84f, 0.76f) }, c);
                break;
        }
    }
}
