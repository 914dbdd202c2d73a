/*
 * Reads the end-of-service notice that lets the client open its solo world once the server is
 * gone: a JSON file with the date the service ended (UTC) and a message for the players, read
 * with the shared online conventions. A missing or unreadable file gives no notice.
 */
using System.IO;
using System.Text.Json;

namespace Forteresse.Simulation.Online;

/// <summary>Fin de service annoncée : sa date (UTC) et le mot laissé aux joueurs.</summary>
public sealed record EndOfServiceNotice(DateTime Utc, string Message);

public static class EndOfService
{
    /// <summary>La fin de service écrite dans <paramref name="path"/>, ou null si le fichier manque ou ne se lit pas.</summary>
    public static EndOfServiceNotice? ReadValid(string path)
    {
        try { return JsonSerializer.Deserialize<EndOfServiceNotice>(File.ReadAllText(path), OnlineJson.Options); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
