/*
 * Runs the real client (Main, started by the engine host) on the Godot stand-in for one test: its
 * own user folder, the start arguments, frames stepped on demand, and clicks and keys sent through
 * Input as a player's would be. Client tests run one at a time, since the engine is one per process.
 */
using Godot;
using Godot.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Forteresse.Client.Tests;

public sealed class ClientRun
{
    /// <summary>A loopback port nothing listens on: the client's default address is never used.</summary>
    public const string NoServer = "--serveur=http://127.0.0.1:9";

    public string UserDir { get; }
    public SceneTree Tree { get; }

    /// <summary>Starts the client in a new user folder; <paramref name="solo"/> lays an end-of-service notice there first.</summary>
    public ClientRun(bool solo, params string[] args)
    {
        UserDir = Directory.CreateTempSubdirectory("forteresse-client-").FullName;
        StandIn.UserDir = UserDir;
        if (solo) File.WriteAllText(Path.Combine(UserDir, "fin-de-service.json"), "{ \"utc\": \"2026-01-01T00:00:00Z\", \"message\": \"Le serveur ferme.\" }");
        Tree = EngineHost.Start(args.Any(a => a.StartsWith("--serveur=")) ? args : [NoServer, .. args]);
    }

    public void Frames(int count = 1)
    {
        for (int i = 0; i < count && !Tree.QuitRequested; i++) Tree.Step(1 / 60.0);
    }

    /// <summary>Steps frames until <paramref name="done"/> holds, giving network continuations real time.</summary>
    public void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end && !Tree.QuitRequested, "condition jamais atteinte");
            Frames();
            Thread.Sleep(2);
        }
    }

    public IEnumerable<T> All<T>() where T : Node => Walk(Tree.Root).OfType<T>();
    public T One<T>() where T : Node => All<T>().First();
    public bool Has<T>() where T : Node => All<T>().Any();
    public bool Shows(string text) => All<Label>().Any(l => Has(l.Text, text)) || All<Button>().Any(b => Has(b.Text, text));
    public Button Button(string text) => All<Button>().First(b => Has(b.Text, text) && b.IsVisibleInTree());
    private static bool Has(string shown, string text) => shown.Contains(text, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<Node> Walk(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            yield return child;
            foreach (var below in Walk(child)) yield return below;
        }
    }

    /// <summary>A left click at the centre of <paramref name="control"/>, once the layout has settled.</summary>
    public void Click(Control control)
    {
        Frames(2);
        Click(control.GetGlobalRect().GetCenter());
    }

    public void Click(Vector2 at, MouseButton button = MouseButton.Left)
    {
        foreach (var pressed in new[] { true, false })
        {
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = at, GlobalPosition = at });
            Frames();
        }
    }

    public void Key(Key key)
    {
        foreach (var pressed in new[] { true, false })
        {
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });
            Frames();
        }
    }

    /// <summary>Starts the solo world on <paramref name="profile"/>, saved in the new user folder first.</summary>
    public ClientRun(Forteresse.Simulation.Economy.PlayerProfile profile, params string[] args)
    {
        UserDir = Directory.CreateTempSubdirectory("forteresse-client-").FullName;
        StandIn.UserDir = UserDir;
        File.WriteAllText(Path.Combine(UserDir, "fin-de-service.json"), "{ \"utc\": \"2026-01-01T00:00:00Z\", \"message\": \"Le serveur ferme.\" }");
        File.WriteAllText(Path.Combine(UserDir, "profile.json"), profile.ToJson());
        Tree = EngineHost.Start([NoServer, .. args]);
    }

    /// <summary>Types <paramref name="text"/> into the focused control, one key press per character.</summary>
    public void Type(string text)
    {
        foreach (var ch in text)
        {
            var key = char.IsAsciiLetter(ch) ? (Godot.Key)char.ToUpperInvariant(ch) : Godot.Key.None;
            foreach (var pressed in new[] { true, false })
                Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Unicode = ch, Pressed = pressed });
            Frames();
        }
    }

    /// <summary>Starts the client again in this run's user folder, as the player's next start.</summary>
    public ClientRun Again(params string[] args) => new(this, args);

    private ClientRun(ClientRun previous, string[] args)
    {
        UserDir = previous.UserDir;
        StandIn.UserDir = UserDir;
        Tree = EngineHost.Start([NoServer, .. args]);
    }

    /// <summary>Starts the client in a new user folder where <paramref name="files"/> (name → text) are laid first.</summary>
    public ClientRun(IReadOnlyDictionary<string, string> files, params string[] args)
    {
        UserDir = Directory.CreateTempSubdirectory("forteresse-client-").FullName;
        StandIn.UserDir = UserDir;
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(UserDir, name), text);
        Tree = EngineHost.Start(args.Any(a => a.StartsWith("--serveur=")) ? args : [NoServer, .. args]);
    }
}
