/*
 * What ServerLink keeps between two starts in `user://serveur.json`: the server address, the last
 * login used and the session token. ServerLink reads and writes it as JSON (OnlineJson.Options);
 * a missing file gives the default server with no account.
 */
namespace Forteresse.Client;

/// <summary>Réglages du serveur gardés sur l'ordinateur.</summary>
public sealed class ServerSettings
{
    /// <summary>Adresse du serveur.</summary>
    public string Url { get; set; } = ServerLink.DefaultUrl;
    /// <summary>Dernier compte utilisé, ou null si aucun.</summary>
    public string? Login { get; set; }
    /// <summary>Jeton de session, ou null hors session.</summary>
    public string? Token { get; set; }
}
