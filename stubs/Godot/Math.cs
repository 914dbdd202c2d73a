/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): the math value types the
 * client uses (Vector2, Vector2I, Rect2, Rect2I, Color, Colors, Transform2D) and Mathf. Names and
 * signatures follow GodotSharp; the code is this stand-in's own.
 */
using System.Globalization;

namespace Godot;

/// <summary>Vecteur 2D en flottants.</summary>
public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Right => new(1, 0);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();

    public readonly Vector2 Normalized()
    {
        float l = LengthSquared();
        if (l == 0) return this;
        l = MathF.Sqrt(l);
        return new Vector2(X / l, Y / l);
    }

    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));
    public readonly Vector2 Orthogonal() => new(Y, -X);

    public readonly Vector2 Rotated(float angle)
    {
        float s = MathF.Sin(angle), c = MathF.Cos(angle);
        return new Vector2(X * c - Y * s, X * s + Y * c);
    }

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
}

/// <summary>Vecteur 2D en entiers (taille de fenêtre, d'image).</summary>
public struct Vector2I
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
}

/// <summary>Rectangle aligné sur les axes, en flottants.</summary>
public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public readonly Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + 2 * by, Size.Y + 2 * by);
    public readonly Vector2 GetCenter() => Position + Size / 2;
}

/// <summary>Rectangle aligné sur les axes, en entiers (zones d'image).</summary>
public struct Rect2I
{
    public Vector2I Position;
    public Vector2I Size;

    public Rect2I(int x, int y, int width, int height) { Position = new Vector2I(x, y); Size = new Vector2I(width, height); }
}

/// <summary>Couleur RVBA en flottants de 0 à 1.</summary>
public struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a) { }

    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    /// <summary>« rrggbb » ou « rrggbbaa » en minuscules, sans dièse.</summary>
    public readonly string ToHtml(bool includeAlpha = true)
    {
        static string H(float v) => ((int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("x2");
        return H(R) + H(G) + H(B) + (includeAlpha ? H(A) : "");
    }

    public static bool HtmlIsValid(ReadOnlySpan<char> color) => TryParseHtml(color, out _);

    /// <summary>Lit « #rgb », « #rgba », « #rrggbb » ou « #rrggbbaa » (dièse facultatif) ; une erreur sinon.</summary>
    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (TryParseHtml(rgba, out var c)) return c;
        // Text that does not parse logs an error and returns default (all channels 0, so
        // transparent black) in this stub, unlike GodotSharp, which throws
        // ArgumentOutOfRangeException for an invalid colour code.
        GD.PushError($"Color.FromHtml: couleur HTML invalide « {rgba.ToString()} ».");
        return default;
    }

    private static bool TryParseHtml(ReadOnlySpan<char> s, out Color color)
    {
        color = default;
        if (s.Length > 0 && s[0] == '#') s = s[1..];
        bool shortForm = s.Length is 3 or 4;
        if (!shortForm && s.Length is not (6 or 8)) return false;
        int step = shortForm ? 1 : 2, count = s.Length / step;
        Span<float> parts = stackalloc float[4];
        parts[3] = 1f;
        for (int i = 0; i < count; i++)
        {
            var chunk = s.Slice(i * step, step);
            if (!int.TryParse(chunk, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return false;
            parts[i] = shortForm ? v * 17 / 255f : v / 255f;
        }
        color = new Color(parts[0], parts[1], parts[2], parts[3]);
        return true;
    }
}

/// <summary>Couleurs nommées.</summary>
public static class Colors
{
    public static Color White => new(1, 1, 1);
}

/// <summary>Transformation affine 2D : deux axes et une origine.</summary>
public struct Transform2D
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    public readonly Vector2 Scale
    {
        get
        {
            float det = X.X * Y.Y - X.Y * Y.X;
            return new Vector2(X.Length(), MathF.Sign(det) * Y.Length());
        }
    }

    public readonly Transform2D AffineInverse()
    {
        float det = X.X * Y.Y - X.Y * Y.X;
        // A zero determinant gives the identity transform in this stub, unlike GodotSharp, which
        // throws InvalidOperationException because the matrix cannot be inverted.
        if (det == 0) return Identity;
        float idet = 1f / det;
        var x = new Vector2(Y.Y * idet, -X.Y * idet);
        var y = new Vector2(-Y.X * idet, X.X * idet);
        var inv = new Transform2D(x, y, Vector2.Zero);
        inv.Origin = -(inv * Origin);
        return inv;
    }

    public static Vector2 operator *(Transform2D transform, Vector2 vector) =>
        new(transform.X.X * vector.X + transform.Y.X * vector.Y + transform.Origin.X,
            transform.X.Y * vector.X + transform.Y.Y * vector.Y + transform.Origin.Y);
}

/// <summary>Fonctions mathématiques en flottants.</summary>
public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;

    public static float Abs(float s) => MathF.Abs(s);
    public static float Acos(float s) => MathF.Acos(Math.Clamp(s, -1f, 1f));
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static float DbToLinear(float db) => MathF.Exp(db * 0.11512925464970228420089957273422f);
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = 1e-6f * MathF.Abs(a);
        if (tolerance < 1e-6f) tolerance = 1e-6f;
        return MathF.Abs(a - b) < tolerance;
    }
}
