/*
 * Converts screen-space directions into integer angles in tenths of a degree, always within [0,
 * 3600), and writes them as French text. Of and Text both pass through Normalize, so negative or
 * over-range values wrap, e.g. -10 becomes 3590 and 3600 becomes 0.
 */
using Godot;
using Forteresse.Simulation.Castle;
#nullable disable

namespace Forteresse.Client
{
    /// <summary>Angles en dixièmes de degré seedés.</summary>
    public static class Angles
    {
        // Orienté écran purement logique : angle 0 à l'est, croissant vers le bas (sens
        // horaire à l'écran).
        /// Ramène un angle tenths dans [0, 3600) (simple modulo positif).
        public static int Normalize(int tenths) => ((tenths % 3600) + 3600) % 3600;

        /// Angle 0-3600 seedé (dixièmes de degré) d'une direction en coordonnées écran
        /// (arrondi au dixième — dérivé pur du flottant, jamais stocké/muté).
        public static int Of(Vector2 worldDir)
            => Normalize(Mathf.RoundToInt(Mathf.RadToDeg(Mathf.Atan2(worldDir.Y, worldDir.X)) * 10f));

        /// "le sud-ouest (240°)" — l'angle direct, précédé de la direction s'il tombe
        /// pile sur une des 6 directions d'hexagone.
        public static string Text(int tenths)
        {
            // Wrapping first keeps the multiple-of-600 test and the HexDir index within 0 to 5.
            tenths = Normalize(tenths);
            // With the fr-FR culture and the 0.# format, 1234 gives "123,4°" and 900 gives "90°".
            var angle = (tenths / 10.0).ToString("0.#", Fr) + "°";
            if (tenths % 600 != 0) return angle;
            // Integer division yields 0 to 5, so 1800 casts to HexDir value 3.
            return Name((HexDir)(tenths / 600)) + " (" + angle + ")";
        }

        /// <summary>
        /// Any value not listed falls through to the default name.
        /// </summary>
        private static string Name(HexDir d) => d switch
        {
            HexDir.East => "l'est",
            HexDir.SouthEast => "le sud-est",
            HexDir.SouthWest => "le sud-ouest",
            HexDir.West => "l'ouest",
            HexDir.NorthWest => "le nord-ouest",
            _ => "le nord-est",
        };

        private static readonly System.Globalization.CultureInfo Fr =
            System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
    }
}
