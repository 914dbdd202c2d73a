/*
 * Native entry point the Godot engine calls to start the game's managed side. It sends native
 * library loads of the Godot core assembly through the engine's handle, stores the unmanaged
 * callback table, fills the managed callback table for the engine, then registers this assembly's
 * scripts. Any exception is printed to standard error and reported as false.
 */
using System;
using System.Runtime.InteropServices;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game
{
    internal static class Main
    {
        [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
        private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks,
            IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
                var coreAssembly = typeof(global::Godot.GodotObject).Assembly;
                System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(coreAssembly, dllImportResolver);

                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                ManagedCallbacks.Create(outManagedCallbacks);

                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

                return godot_bool.True;
            }
            catch (Exception e)
            {
                // The engine receives only a false result, so the exception text appears only
                // here.
                Console.Error.WriteLine(e);
                return godot_bool.False;
            }
        }
    }
}
