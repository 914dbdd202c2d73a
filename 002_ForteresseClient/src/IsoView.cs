/*
 * Converts between plan coordinates and screen positions for a 2:1 isometric view, and builds
 * screen outlines for shapes laid out on the plan. P adds the shift, turns the plan axes into
 * screen diagonals and lifts the point by z pixels. ToWorld solves the same equations backwards at
 * height zero. Dir and ScreenDirToWorld do the same for directions, without origin or shift. Cell,
 * Circle and Capsule sample their outlines in plan units and pass every point through P, so they
 * come out squashed on screen.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Forteresse.Simulation;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Maths;

namespace Forteresse.Client;

/// <summary>Vue isométrique : du plan vers l'écran, et de l'écran vers le plan.
/// Axe du plan x, axe de l'écran ↘, y ↙.</summary>
public readonly struct IsoView
{
    public readonly float HalfW; // moitié de la largeur d'une tuile
    public readonly float HalfH; // moitié de la hauteur d'une tuile (demi-moitié : 2:1)
    public readonly Vector2 Origin; // sommet nord du plan

    /// <summary>Décalage du plan : les formules qui placent salles et dehors n'ont pas
    /// à en connaître la valeur.</summary>
    public readonly float ShiftX;
    public readonly float ShiftY;

    public IsoView(float halfW, Vector2 origin, float shiftX = 0, float shiftY = 0)
    {
        HalfW = halfW;
        // The half height is half the half width, which makes the 2:1 tile.
        HalfH = halfW / 2;
        Origin = origin;
        ShiftX = shiftX;
        ShiftY = shiftY;
    }

    /// <summary>
    /// With HalfW 32, a zero origin and no shift: P(1,0) = (32,16), P(0,1) = (-32,16) and P(1,1) =
    /// (0,32). A height z moves the point up by z pixels.
    /// </summary>
    public Vector2 P(float x, float y, float z = 0)
        => Origin + new Vector2(
            (x + ShiftX - y - ShiftY) * HalfW,
            (x + ShiftX + y + ShiftY) * HalfH - z);

    public Vector2 P(Vector2 w, float z = 0) => P(w.X, w.Y, z);
    public Vector2 P(FixVec2 w, float z = 0) => P(w.X.ToFloat(), w.Y.ToFloat(), z);

    /// <summary>Inverse : depuis un point d'écran (le curseur), retrouve le point
    /// correspondant sur le plan du niveau 0.</summary>
    public Vector2 ToWorld(Vector2 screen)
    {
        var d = screen - Origin;
        var a = d.X / HalfW; // = (x + ShiftX) - (y + ShiftY)
        var b = d.Y / HalfH; // = (x + ShiftX) + (y + ShiftY)
        // This solves a = x'−y' and b = x'+y' for x' and y', then removes the shift. With HalfW
        // 32, the screen point (32,16) gives a = 1 and b = 1, which maps to the plan point (1,0).
        return new Vector2((a + b) / 2 - ShiftX, (b - a) / 2 - ShiftY);
    }

    /// <summary>Direction d'un déplacement : sur le plan les rues suivent les axes,
    /// sur l'écran elles vont en diagonale. Facteur sans décalage : la différence n'y
    /// vaut rien.</summary>
    public Vector2 Dir(Vector2 worldDir)
        => new((worldDir.X - worldDir.Y) * HalfW, (worldDir.X + worldDir.Y) * HalfH);

    /// <summary>Sens d'une entrée, inverse de Dir : un appui sur l'écran va en diagonale,
    /// or le pas, lui, suit le plan. La longueur est bornée à 1.</summary>
    public static Vector2 ScreenDirToWorld(Vector2 screenDir)
    {
        // This is Dir solved backwards with HalfW factored out, which works because HalfH is
        // HalfW/2. Screen right (1,0) becomes plan (1,−1), and screen down (0,1) becomes (2,2)
        // before normalising. The input's length, capped at 1, is kept. Near-zero input returns
        // zero.
        var w = new Vector2(screenDir.X + 2 * screenDir.Y, 2 * screenDir.Y - screenDir.X);
        return w.Length() < 0.0001f ? Vector2.Zero : w.Normalized() * Mathf.Min(1f, screenDir.Length());
    }

    public float Px(float worldLength) => worldLength * HalfW * 1.25f;

    public float WallHigh => HalfW * 1.7f;
    public float WallLow => HalfW * 0.35f;
    public float PillarHeight => HalfW * 1.35f;

    public Vector2[] Rect(float x0, float y0, float x1, float y1) =>
        new[] { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) };

    /// <summary>Hexagone d'une tuile, d'après son centre et un facteur d'échelle.</summary>
    public Vector2[] Cell(Vector2 center, float scale = 1, float z = 0)
    {
        var pts = new Vector2[6];
        for (var j = 0; j < 6; j++)
        {
            var corner = HexCorner(j) * scale;
            pts[j] = P(center.X + corner.X, center.Y + corner.Y, z);
        }
        return pts;
    }

    public Vector2[] Cell(Hex cell, float scale = 1, float z = 0) => Cell(CastleDrawing.W(cell), scale, z);

    /// <summary>
    /// Six directions at 60° steps, starting at −90°, which points along negative plan y. All are
    /// scaled to the same radius.
    /// </summary>
    static readonly Vector2[] Corners = Enumerable.Range(0, 6)
        .Select(i => new Vector2(Mathf.Cos(Mathf.DegToRad(60 * i - 90)), Mathf.Sin(Mathf.DegToRad(60 * i - 90))) * CastleDrawing.CellRadius)
        .ToArray();

    /// <summary>
    /// The double modulo wraps any index into range, so −1 gives 5 and 7 gives 1.
    /// </summary>
    public static Vector2 HexCorner(int i) => Corners[((i % 6) + 6) % 6];

    /// <summary>
    /// The radius is in plan units, so the circle shows as a flattened ellipse on screen.
    /// </summary>
    public Vector2[] Circle(Vector2 c, float r, int n = 24)
    {
        var pts = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            var a = Mathf.Tau * i / n;
            pts[i] = P(c.X + Mathf.Cos(a) * r, c.Y + Mathf.Sin(a) * r);
        }
        return pts;
    }

    public Vector2[] Capsule(Vector2 a, Vector2 b, float r, int k = 8)
    {
        var d = b - a;
        // A zero-length capsule becomes a plain circle around a.
        if (d.Length() < 0.001f) return Circle(a, r);
        var ang = Mathf.Atan2(d.Y, d.X);
        var pts = new List<Vector2>();
        // The first loop sweeps the half circle around b that faces away from a. The second sweeps
        // the half circle around a that faces away from b. The 2k+2 points follow one another
        // around a closed outline.
        for (var i = 0; i <= k; i++)
        {
            var t = ang + Mathf.Pi / 2 - Mathf.Pi * i / k;
            pts.Add(P(b.X + Mathf.Cos(t) * r, b.Y + Mathf.Sin(t) * r));
        }
        for (var i = 0; i <= k; i++)
        {
            var t = ang - Mathf.Pi / 2 - Mathf.Pi * i / k;
            pts.Add(P(a.X + Mathf.Cos(t) * r, a.Y + Mathf.Sin(t) * r));
        }
        return pts.ToArray();
    }
}
