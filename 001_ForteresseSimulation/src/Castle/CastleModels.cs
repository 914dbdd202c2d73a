/*
 * Serializable models of what sits on the castle map: freely placed elements, guardian posts and
 * entrances. Elements and posts store decimal cell coordinates as doubles for JSON, and the
 * simulation reads them through Pos, which clamps each axis to MaxCoordinate and rounds it to
 * thousandths. Angles are stored in degrees and read in tenths folded into 0..3599. Entrances keep
 * integer cells, and their q and r keys are live data, unlike the legacy q and r on the other two
 * types.
 */
using System.Text.Json.Serialization;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>Un élément posé librement sur le plan.</summary>
public sealed class PlacedElement
{
    /// <summary>Borne des coordonnées, en cases.</summary>
    internal const double MaxCoordinate = 1000d;

    /// <summary>Coordonnées sur la carte, en cases, valeurs décimales.</summary>
    [JsonPropertyName("x")] public double X { get; set; }

    /// <inheritdoc cref="X"/>
    [JsonPropertyName("y")] public double Y { get; set; }

    /// <summary>Orientation en degrés ; <see cref="AngleTenths"/> la lit en dixièmes.</summary>
    [JsonPropertyName("angle")] public double Angle { get; set; }

    /// <summary>Oriente l'élément selon une direction d'hexagone.</summary>
    [JsonIgnore]
    public HexDir Dir { set => AngleTenths = HexGeometry.AngleOf(value); }

    /// <summary>Le comportement d'un monstre placé au plateau ; opiniâtre par défaut.</summary>
    [JsonPropertyName("comportement")] public MonsterBehavior Behavior { get; set; } = MonsterBehavior.Relentless;

    /// <summary>Le type de l'élément.</summary>
    [JsonPropertyName("type")] public ElementKind Kind { get; set; }

    /// <summary>Identifiant de l'instance.</summary>
    [JsonPropertyName("id")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Id { get; set; }

    /// <summary>Rayon de garde d'un monstre en cases ; absent : pas de garde.</summary>
    [JsonPropertyName("rayonGarde")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? GuardRadius { get; set; }

    /// <summary>Position, lue des anciennes sauvegardes en cases axiales.
    /// Migrée en <c>x</c>/<c>y</c> à la lecture, jamais réécrite.</summary>
    [JsonPropertyName("q")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? LegacyQ { get; set; }

    /// <inheritdoc cref="LegacyQ"/>
    [JsonPropertyName("r")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? LegacyR { get; set; }

    /// <summary>Direction, lue des anciennes sauvegardes, jamais réécrite.</summary>
    [JsonPropertyName("direction")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HexDir? LegacyDir { get; set; }

    /// <summary>
    /// La position en virgule fixe, au millième près.
    /// </summary>
    [JsonIgnore] public FixVec2 Pos
    {
        // Each axis is clamped, scaled by 1000 and rounded half away from zero. For example, X =
        // 2.0004 gives 2000.4, which rounds to 2000; X = 1500.2 is clamped to 1000 first. Reading
        // leaves X itself unchanged.
        get => new(Fix.Milli(Milli(X)), Fix.Milli(Milli(Y)));
        // Writing applies the same clamp and rounding, so after this setter X and Y sit on the
        // thousandths grid within MaxCoordinate.
        set { X = RoundMilli(value.X.ToDouble()); Y = RoundMilli(value.Y.ToDouble()); }
    }

    /// <summary>La case qui contient la position.</summary>
    [JsonIgnore] public Hex Cell { get => HexGeometry.CellAt(Pos); set => Pos = HexGeometry.Center(value); }

    /// <summary>L'angle en dixièmes de degré, normalisé dans <c>0..3600</c>.</summary>
    [JsonIgnore]
    public int AngleTenths
    {
        // Rounds to tenths, then folds the result. The C# remainder keeps the sign, so adding 3600
        // and taking the remainder again lands in 0..3599. For example, Angle = -90 gives -900 and
        // then 2700, and Angle = 725.04 gives 7250 and then 50.
        get => ((int)(System.Math.Round(Angle * 10, System.MidpointRounding.AwayFromZero) % 3600) + 3600) % 3600;
        // The input is folded the same way before it is divided by ten, so Angle ends in 0..359.9.
        // For example, -10 tenths is stored as 359.0. Dir writes through here, so it is folded
        // too.
        set => Angle = ((value % 3600 + 3600) % 3600) / 10.0;
    }

    /// <summary>Le vecteur d'orientation, tiré de <see cref="AngleTenths"/>.</summary>
    [JsonIgnore] public FixVec2 Facing => FixVec2.FromAngle(AngleTenths);

    /// <summary>Recopie de l'état.</summary>
    public PlacedElement Clone() => (PlacedElement)MemberwiseClone();

    /// <summary>Arrondit la position au millième et ramène l'angle dans <c>0..3600</c>.</summary>
    public void Normalize()
    {
        // RoundMilli also clamps, so a coordinate beyond MaxCoordinate that was loaded from JSON
        // is brought back to the bound here, not only when it is read through Pos.
        X = RoundMilli(X);
        Y = RoundMilli(Y);
        // This self-assignment changes the value: the getter returns the rounded, folded tenths
        // and the setter stores them, so an Angle of 725.04 becomes 5.0.
        AngleTenths = AngleTenths;
    }

    /// <summary>La coordonnée bornée, en millièmes arrondis.</summary>
    internal static long Milli(double v) => (long)System.Math.Round(System.Math.Clamp(v, -MaxCoordinate, MaxCoordinate) * 1000, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Shared with GuardianPost so both types round the same way. For example, -3.14159 becomes
    /// -3142 thousandths and is returned as -3.142.
    /// </summary>
    internal static double RoundMilli(double v) => Milli(v) / 1000.0;
}

/// <summary>Un poste de garde placé sur le plan.</summary>
public sealed class GuardianPost
{
    /// <summary>Coordonnée sur la carte, en cases, même repère que <see cref="PlacedElement"/>.</summary>
    [JsonPropertyName("x")] public double X { get; set; }

    /// <inheritdoc cref="X"/>
    [JsonPropertyName("y")] public double Y { get; set; }

    /// <summary>Position, lue des anciennes sauvegardes en cases axiales.
    /// Migrée en <c>x</c>/<c>y</c> à la lecture, jamais réécrite.</summary>
    [JsonPropertyName("q")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? LegacyQ { get; set; }

    /// <inheritdoc cref="LegacyQ"/>
    [JsonPropertyName("r")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? LegacyR { get; set; }

    /// <inheritdoc cref="PlacedElement.Pos"/>
    [JsonIgnore] public FixVec2 Pos
    {
        // Uses PlacedElement's helpers, so a post and an element with the same x and y read the
        // same fixed-point position.
        get => new(Fix.Milli(PlacedElement.Milli(X)), Fix.Milli(PlacedElement.Milli(Y)));
        set { X = PlacedElement.RoundMilli(value.X.ToDouble()); Y = PlacedElement.RoundMilli(value.Y.ToDouble()); }
    }

    /// <summary>Recopie de l'état : <see cref="PlacedElement.Clone"/>.</summary>
    public GuardianPost Clone() => (GuardianPost)MemberwiseClone();
}

/// <summary>Une entrée du château : case et rotation.</summary>
public sealed class EntranceData
{
    /// <summary>Colonne de la case d'entrée.</summary>
    [JsonPropertyName("q")] public int Q { get; set; }

    /// <summary>Ligne de la case d'entrée.</summary>
    [JsonPropertyName("r")] public int R { get; set; }

    /// <summary>L'orientation du décor d'entrée.</summary>
    [JsonPropertyName("rotation")] public int Rotation { get; set; }

    /// <summary>La case <c>(Q,R)</c> de l'entrée.</summary>
    [JsonIgnore]
    public Hex Position { get => new(Q, R); set { Q = value.Q; R = value.R; } }

    /// <summary>Recopie de l'état : <see cref="PlacedElement.Clone"/>.</summary>
    public EntranceData Clone() => (EntranceData)MemberwiseClone();
}
