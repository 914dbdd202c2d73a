/*
 * Stand-in for the Godot engine's launcher (no Godot 4 with .NET can be had here). It does the
 * engine's part and no more: calls the game assembly's entry point (godotsharp_game_main_init) so
 * the stand-in registers the scripts, creates the main scene's script, Forteresse.Client.Main,
 * under the root window, hands the arguments after "--" to OS.GetCmdlineUserArgs (all of them
 * when there is no "--", as `dotnet run -- …` passes them), then runs frames until
 * GetTree().Quit() and returns its exit code. Tests call Start and step the frames themselves.
 */
using System.Diagnostics;
using System.Reflection;
using Godot.Bridge;
using Godot.NativeInterop;

namespace Godot.Host;

public static class EngineHost
{
    private const string MainScript = "Forteresse.Client.Main";
    private static bool _initialized;

    /// <summary>Registers the game's scripts once per process, builds a fresh tree and adds Main to its root.</summary>
    public static SceneTree Start(string[] args)
    {
        var separator = Array.IndexOf(args, "--");
        StandIn.CmdlineArgs = args;
        StandIn.CmdlineUserArgs = separator < 0 ? args : args[(separator + 1)..];
        var tree = new SceneTree();
        if (!_initialized) Initialize();
        var main = (Node)Activator.CreateInstance(ScriptManagerBridge.LookupScriptType(MainScript)
                                                  ?? throw new InvalidOperationException("Script introuvable : " + MainScript))!;
        tree.Root.AddChild(main);
        return tree;
    }

    private static unsafe void Initialize()
    {
        // The engine finds the entry point by its exported name; here it is looked up by reflection
        // and called through an unmanaged function pointer, as a native caller would.
        var entry = typeof(Forteresse.Client.Main).Assembly.GetType("GodotPlugins.Game.Main")!
            .GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.GetCustomAttribute<System.Runtime.InteropServices.UnmanagedCallersOnlyAttribute>()?.EntryPoint == "godotsharp_game_main_init");
        var init = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)entry.MethodHandle.GetFunctionPointer();
        if (init(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) != godot_bool.True)
            throw new InvalidOperationException("godotsharp_game_main_init a échoué.");
        _initialized = true;
    }

    /// <summary>Runs frames at 60 per second until the game quits, and returns its exit code.</summary>
    public static int Run(string[] args)
    {
        var tree = Start(args);
        var clock = Stopwatch.StartNew();
        const double frame = 1 / 60.0;
        for (long n = 1; !tree.QuitRequested; n++)
        {
            tree.Step(frame);
            var ahead = n * frame - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
        return tree.ExitCode;
    }
}
