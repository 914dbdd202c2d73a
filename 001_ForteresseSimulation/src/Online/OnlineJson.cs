/*
 * Holds the one JsonSerializerOptions instance both sides use, built by Configure. Names are
 * camelCase and read case-insensitively, accents are left unescaped, and the game's own converters
 * are registered.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Online;

/// <summary>
/// The serialization both sides use, configured once, so that the two sides' property names, enum spellings,
/// behaviours and directions cannot drift apart by accident.
/// </summary>
public static class OnlineJson
{
    /// <summary>Applies the shared settings to <paramref name="o"/> and returns it.</summary>
    public static JsonSerializerOptions Configure(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        o.PropertyNameCaseInsensitive = true;
        // accents are written as they are, not \u-escaped
        o.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        // These converters are added before JsonStringEnumConverter. System.Text.Json uses the
        // first converter in the list that can handle a type, so these three types keep their own
        // spelling instead of the generic enum names.
        o.Converters.Add(new ElementKindJsonConverter());
        o.Converters.Add(new BehaviorJsonConverter());
        o.Converters.Add(new HexDirJsonConverter());
        o.Converters.Add(new JsonStringEnumConverter());
        return o;
    }

    /// <summary>Options for every request and response body, both directions.</summary>
    public static readonly JsonSerializerOptions Options = Configure(new JsonSerializerOptions());

    /// <summary>The header carrying the client's content.</summary>
    public const string ContentHeader = "X-Forteresse-Contenu";
}
