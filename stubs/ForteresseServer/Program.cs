/*
 * Stand-in for the game server: the command line. It starts GameServer on the loopback address
 * given by --url= and serves until Ctrl+C or SIGTERM. --client-dir= names the folder of the
 * published client builds, --publication-key= (or FORTERESSE_CLE_PUBLICATION) the only key that
 * may publish one, and --monde= a JSON file of the kingdom's orders and herald messages.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Forteresse.Simulation.Online;

namespace Forteresse.Server;

public static class Program
{
    public static int Main(string[] args)
    {
        string? Arg(string name) => args.FirstOrDefault(a => a.StartsWith($"--{name}=", StringComparison.Ordinal))?.Split('=', 2)[1];
        var url = Arg("url");
        if (string.IsNullOrEmpty(url))
        {
            Console.Error.WriteLine("Usage : ForteresseServer --url=http://127.0.0.1:PORT [--client-dir=DOSSIER] "
                + "[--publication-key=CLÉ] [--monde=FICHIER.json]");
            return 2;
        }

        using var server = new GameServer(Arg("client-dir"), Arg("publication-key") ?? Environment.GetEnvironmentVariable("FORTERESSE_CLE_PUBLICATION"));
        try
        {
            if (Arg("monde") is { } world)
                server.World = JsonSerializer.Deserialize<WorldView>(File.ReadAllText(world), OnlineJson.Options) ?? new();
            server.Start(url);
        }
        catch (Exception e) when (e is ArgumentException or UriFormatException or System.Net.HttpListenerException or IOException or JsonException)
        {
            Console.Error.WriteLine($"Démarrage impossible sur {url} : {e.Message}");
            return 1;
        }

        Console.WriteLine($"Serveur de jeu (remplaçant) à l'écoute sur {url} : Ctrl+C pour l'arrêter.");
        using var stop = new ManualResetEventSlim();
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        Console.WriteLine("Serveur arrêté.");
        return 0;
    }
}
