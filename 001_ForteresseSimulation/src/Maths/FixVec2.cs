/*
 * A 2-D vector of Fix coordinates. +X points right and +Y points down, as on screen. Angles are
 * whole tenths of a degree measured from +X toward +Y, so the hex direction d sits at d × 600.
 * FromAngle reads a quarter-wave sine table of Fix values built once from an integer Taylor series
 * (no floating point), which keeps every raid deterministic.
 */
namespace Forteresse.Simulation.Maths;

/// <summary>Vecteur 2D en virgule fixe ; les angles sont en dixièmes de degré (0 selon +X, +Y vers le bas).</summary>
public readonly struct FixVec2 : IEquatable<FixVec2>
{
    public readonly Fix X;
    public readonly Fix Y;

    public FixVec2(Fix x, Fix y) { X = x; Y = y; }

    public static readonly FixVec2 Zero = new(Fix.Zero, Fix.Zero);
    public static readonly FixVec2 Right = new(Fix.One, Fix.Zero);

    public bool IsZero => X == Fix.Zero && Y == Fix.Zero;
    public Fix LengthSquared => X * X + Y * Y;
    public Fix Length => Fix.Sqrt(LengthSquared);

    /// <summary>Le vecteur tourné d'un quart de tour (de +X vers +Y).</summary>
    public FixVec2 Perpendicular => new(-Y, X);

    public Fix Dot(FixVec2 o) => X * o.X + Y * o.Y;

    /// <summary>Le même vecteur ramené à la longueur 1 ; le vecteur nul reste nul.</summary>
    public FixVec2 Normalized()
    {
        var length = Length;
        return length == Fix.Zero ? Zero : new FixVec2(X / length, Y / length);
    }

    /// <summary>Tourne ce vecteur de l'angle porté par <paramref name="rotor"/> (un vecteur unitaire, comme FromAngle en donne).</summary>
    public FixVec2 Rotated(FixVec2 rotor) => new(X * rotor.X - Y * rotor.Y, X * rotor.Y + Y * rotor.X);

    public static Fix DistanceSquared(FixVec2 a, FixVec2 b) => (a - b).LengthSquared;
    public static Fix Distance(FixVec2 a, FixVec2 b) => (a - b).Length;

    /// <summary>Vecteur unitaire à <paramref name="tenths"/> dixièmes de degré de +X.</summary>
    public static FixVec2 FromAngle(int tenths)
    {
        tenths %= 3600;
        if (tenths < 0) tenths += 3600;
        return new FixVec2(Sin(tenths + 900), Sin(tenths));
    }

    private static Fix Sin(int tenths)
    {
        tenths %= 3600;
        int quarter = tenths / 900, rest = tenths % 900;
        return quarter switch
        {
            0 => SineTable[rest],
            1 => SineTable[900 - rest],
            2 => -SineTable[rest],
            _ => -SineTable[900 - rest],
        };
    }

    /// <summary>sin de 0 à 90° par dixième, par la série de Taylor en entiers à 60 bits de fraction.</summary>
    private static readonly Fix[] SineTable = Enumerable.Range(0, 901).Select(t =>
    {
        const int bits = 60;
        Int128 pi = 3622009729038561421;   // π × 2^60
        Int128 x = pi * t / 1800, term = x, sum = x;
        for (int k = 1; k < 12; k++)
        {
            term = -(term * x >> bits) * x >> bits;
            term /= 2 * k * (2 * k + 1);
            sum += term;
        }
        // Arrondi au plus proche vers Q16.16.
        return Fix.FromRaw((long)((sum + ((Int128)1 << (bits - 17))) >> (bits - Fix.FractionBits)));
    }).ToArray();

    public static FixVec2 operator +(FixVec2 a, FixVec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static FixVec2 operator -(FixVec2 a, FixVec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static FixVec2 operator -(FixVec2 a) => new(-a.X, -a.Y);
    public static FixVec2 operator *(FixVec2 a, Fix k) => new(a.X * k, a.Y * k);
    public static FixVec2 operator *(FixVec2 a, int k) => new(a.X * k, a.Y * k);
    public static FixVec2 operator /(FixVec2 a, Fix k) => new(a.X / k, a.Y / k);
    public static bool operator ==(FixVec2 a, FixVec2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(FixVec2 a, FixVec2 b) => !(a == b);

    public bool Equals(FixVec2 o) => this == o;
    public override bool Equals(object? obj) => obj is FixVec2 v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}
