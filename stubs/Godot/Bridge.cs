/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): the Godot.Bridge members a
 * game's entry point (GodotPlugins.Game.Main) calls. The managed callback table is not written, and
 * LookupScriptsInAssembly records the assembly's script classes (its GodotObject subclasses, with
 * their [ScriptPath] when they have one) so that a host can find and create them.
 */
using System.Reflection;

namespace Godot.Bridge;

/// <summary>La table des rappels gérés que le moteur recevrait : rien à y écrire ici.</summary>
public struct ManagedCallbacks
{
    public static void Create(IntPtr outManagedCallbacks) { }
}

/// <summary>Le registre des scripts : les classes GodotObject des assemblages du jeu.</summary>
public static class ScriptManagerBridge
{
    private static readonly Dictionary<string, Type> Scripts = new();

    /// <summary>Enregistre chaque sous-classe concrète de GodotObject de l'assemblage.</summary>
    public static void LookupScriptsInAssembly(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes())
        {
            if (type.IsAbstract || type.IsGenericTypeDefinition || !typeof(GodotObject).IsAssignableFrom(type)) continue;
            Scripts[type.FullName!] = type;
            if (type.GetCustomAttribute<ScriptPathAttribute>() is { } script) Scripts[script.Path] = type;
        }
    }

    /// <summary>La classe enregistrée sous ce nom complet ou ce chemin res:// (propre à ce remplaçant).</summary>
    public static Type? LookupScriptType(string nameOrPath) => Scripts.GetValueOrDefault(nameOrPath);
}
