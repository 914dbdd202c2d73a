/*
 * A raider's or a castle's Glicko-2 rating, which Glicko2 ages and updates in place, and the
 * rounded values one raid gives both sides before and after. A new rating starts at 1500 ± 350
 * with volatility 0.06, no game and a clock never set.
 */
namespace Forteresse.Simulation.Online;

/// <summary>Note Glicko-2 d'un pilleur ou d'un château.</summary>
public sealed class Rating
{
    public double Value { get; set; } = Glicko2.InitialRating;
    public double Deviation { get; set; } = Glicko2.InitialDeviation;
    public double Volatility { get; set; } = Glicko2.InitialVolatility;

    /// <summary>Parties classées comptées par les mises à jour.</summary>
    public int Games { get; set; }

    /// <summary>Début de la période en cours ; la valeur par défaut veut dire « jamais vieillie ».</summary>
    public DateTime LastPeriodUtc { get; set; }

    /// <summary>La note arrondie à l'entier, celle qu'on montre.</summary>
    public int Rounded => (int)Math.Round(Value);

    /// <summary>Une copie indépendante.</summary>
    public Rating Clone() => (Rating)MemberwiseClone();
}

/// <summary>Notes arrondies du pilleur et du château, avant et après un raid.</summary>
public sealed record RatingChange(int RaiderBefore, int RaiderAfter, int CastleBefore, int CastleAfter);
