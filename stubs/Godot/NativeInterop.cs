/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): the Godot.NativeInterop
 * members a game's entry point (GodotPlugins.Game.Main) calls. With no native engine, the DLL
 * resolver leaves every library to the default resolution and the callback table is not read.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.NativeInterop;

/// <summary>Booléen du moteur (un octet).</summary>
public enum godot_bool : byte
{
    False = 0,
    True = 1,
}

/// <summary>Résout les bibliothèques natives du moteur : sans moteur, aucune n'est fournie.</summary>
public class GodotDllImportResolver
{
    private readonly IntPtr _internalHandle;

    public GodotDllImportResolver(IntPtr internalHandle) { _internalHandle = internalHandle; }

    public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => IntPtr.Zero;
}

/// <summary>La table des fonctions du moteur : rien à y lire ici.</summary>
public static class NativeFuncs
{
    public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
}
