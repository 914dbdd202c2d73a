/*
 * Reads the end-of-service notice that lets the client open its solo world once the server is
 * gone: a JSON file with the date the service ended (UTC) and a message for the players, read
 * with the shared online conventions. A missing or unreadable file, or one without its date,
 * gives no notice.
 */
using System.IO;
using System.Text.Json;

namespace Forteresse.Simulation.Online;

/// <summary>Fin de service annoncée : sa date (UTC) et le mot laissé aux joueurs.</summary>
public sealed record EndOfServiceNotice(DateTime Utc, string Message);

public static class EndOfService
{
    /// <summary>La fin de service écrite dans <paramref name="path"/>, ou null si le fichier manque, ne se lit pas ou n'a pas de date.</summary>
    public static EndOfServiceNotice? ReadValid(string path)
    {
        try
        {
            var notice = JsonSerializer.Deserialize<EndOfServiceNotice>(File.ReadAllText(path), OnlineJson.Options);
            return notice is not null && notice.Utc != default ? notice : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
