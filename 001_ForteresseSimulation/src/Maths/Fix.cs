/*
 * Deterministic Q16.16 fixed-point number held in a raw long: the integer part in the high bits,
 * 16 bits of fraction below. Every operation works on integers only, so a raid gives the same
 * result on every machine. Products and quotients go through Int128 so that no intermediate value
 * overflows; shifts round toward negative infinity, the same way everywhere. ToFloat and ToDouble
 * exist for display only and are never used by the simulation's arithmetic.
 */
namespace Forteresse.Simulation.Maths;

/// <summary>Nombre à virgule fixe Q16.16, déterministe (aucun flottant dans les calculs).</summary>
public readonly struct Fix : IEquatable<Fix>, IComparable<Fix>
{
    public const int FractionBits = 16;
    private const long OneRaw = 1L << FractionBits;

    /// <summary>La valeur brute : la valeur multipliée par 65536.</summary>
    public readonly long Raw;

    private Fix(long raw) { Raw = raw; }

    public static readonly Fix Zero = new(0);
    public static readonly Fix One = new(OneRaw);
    public static readonly Fix Half = new(OneRaw / 2);
    public static readonly Fix MaxValue = new(long.MaxValue);

    public static Fix FromRaw(long raw) => new(raw);
    public static Fix FromInt(int value) => new((long)value << FractionBits);
    /// <summary>numerator / denominator, tronqué vers zéro.</summary>
    public static Fix Ratio(long numerator, long denominator) => new((long)(((Int128)numerator << FractionBits) / denominator));
    /// <summary>Millièmes : Milli(250) = 0,25.</summary>
    public static Fix Milli(long thousandths) => Ratio(thousandths, 1000);

    public static Fix Abs(Fix a) => a.Raw < 0 ? new(-a.Raw) : a;
    public static Fix Min(Fix a, Fix b) => a.Raw <= b.Raw ? a : b;
    public static Fix Max(Fix a, Fix b) => a.Raw >= b.Raw ? a : b;
    public static Fix Clamp(Fix v, Fix min, Fix max) => v.Raw < min.Raw ? min : v.Raw > max.Raw ? max : v;

    /// <summary>Racine carrée entière de la valeur brute décalée : exacte au dernier bit près, nulle sous zéro.</summary>
    public static Fix Sqrt(Fix a)
    {
        if (a.Raw <= 0) return Zero;
        UInt128 n = (UInt128)(ulong)a.Raw << FractionBits;
        // Newton sur entiers, parti d'une puissance de deux au-dessus de √n : converge vers ⌊√n⌋.
        UInt128 x = (UInt128)1 << ((128 - (int)UInt128.LeadingZeroCount(n) + 1) / 2);
        while (true)
        {
            var y = (x + n / x) >> 1;
            if (y >= x) break;
            x = y;
        }
        return new((long)x);
    }

    /// <summary>Partie entière vers moins l'infini.</summary>
    public int FloorToInt() => (int)(Raw >> FractionBits);
    /// <summary>Arrondi au plus proche, la moitié vers le haut.</summary>
    public int RoundToInt() => (int)((Raw + OneRaw / 2) >> FractionBits);
    public float ToFloat() => Raw / (float)OneRaw;
    public double ToDouble() => Raw / (double)OneRaw;

    public static explicit operator Fix(int value) => FromInt(value);

    public static Fix operator +(Fix a, Fix b) => new(a.Raw + b.Raw);
    public static Fix operator -(Fix a, Fix b) => new(a.Raw - b.Raw);
    public static Fix operator -(Fix a) => new(-a.Raw);
    public static Fix operator *(Fix a, Fix b) => new((long)(((Int128)a.Raw * b.Raw) >> FractionBits));
    public static Fix operator /(Fix a, Fix b) => new((long)(((Int128)a.Raw << FractionBits) / b.Raw));
    public static Fix operator *(Fix a, int b) => new(a.Raw * b);
    public static Fix operator /(Fix a, int b) => new(a.Raw / b);

    public static bool operator ==(Fix a, Fix b) => a.Raw == b.Raw;
    public static bool operator !=(Fix a, Fix b) => a.Raw != b.Raw;
    public static bool operator <(Fix a, Fix b) => a.Raw < b.Raw;
    public static bool operator >(Fix a, Fix b) => a.Raw > b.Raw;
    public static bool operator <=(Fix a, Fix b) => a.Raw <= b.Raw;
    public static bool operator >=(Fix a, Fix b) => a.Raw >= b.Raw;

    public bool Equals(Fix other) => Raw == other.Raw;
    public override bool Equals(object? obj) => obj is Fix f && f.Raw == Raw;
    public override int GetHashCode() => Raw.GetHashCode();
    public int CompareTo(Fix other) => Raw.CompareTo(other.Raw);
    public override string ToString() => ToDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
