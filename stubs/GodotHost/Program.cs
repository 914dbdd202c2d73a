/*
 * Entry point of the Godot engine's stand-in launcher: `dotnet run --project stubs/GodotHost -- ARGS`.
 */
return Godot.Host.EngineHost.Run(args);
