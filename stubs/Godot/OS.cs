/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): OS, DisplayServer (a
 * headless one: no keyboard layout to ask), Time, and the StandIn settings a host sets, which
 * GodotSharp does not have: the command-line arguments and the folder behind user://. res:// is
 * FORTERESSE_RES_DIR, else the running assembly's folder when it holds the game's resources, else
 * the client's folder (002_ForteresseClient) found above it. user:// is FORTERESSE_USER_DIR, else
 * $XDG_DATA_HOME/forteresse (~/.local/share/forteresse). OS.ShellOpen only prints what it would open.
 */
using System.Diagnostics;
using System.Globalization;

namespace Godot;

/// <summary>
/// Réglages de l'hôte pour ce remplaçant du moteur (absents de GodotSharp) : arguments et
/// dossier de user://. À poser avant de lancer la scène.
/// </summary>
public static class StandIn
{
    private static string? _resourceDir, _userDir;

    /// <summary>Les arguments du moteur (OS.GetCmdlineArgs) ; par défaut ceux du processus avant « -- ».</summary>
    public static string[] CmdlineArgs { get; set; } = ProcessArgs(beforeSeparator: true);

    /// <summary>Les arguments après « -- » (OS.GetCmdlineUserArgs).</summary>
    public static string[] CmdlineUserArgs { get; set; } = ProcessArgs(beforeSeparator: false);

    /// <summary>Le dossier de res://.</summary>
    internal static string ResourceDir => _resourceDir ??= FindResourceDir();

    /// <summary>Le dossier de user:// (créé à la première lecture).</summary>
    public static string UserDir
    {
        get
        {
            _userDir ??= Environment.GetEnvironmentVariable("FORTERESSE_USER_DIR") is { Length: > 0 } env ? Path.GetFullPath(env)
                : Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"), "forteresse");
            Directory.CreateDirectory(_userDir);
            return _userDir;
        }
        set => _userDir = Path.GetFullPath(value);
    }

    private static string[] ProcessArgs(bool beforeSeparator)
    {
        var all = Environment.GetCommandLineArgs().Skip(1).ToList();
        int sep = all.IndexOf("--");
        if (sep < 0) return beforeSeparator ? all.ToArray() : [];
        return (beforeSeparator ? all.Take(sep) : all.Skip(sep + 1)).ToArray();
    }

    private static string FindResourceDir()
    {
        if (Environment.GetEnvironmentVariable("FORTERESSE_RES_DIR") is { Length: > 0 } env) return Path.GetFullPath(env);
        var here = AppContext.BaseDirectory;
        if (Directory.Exists(Path.Combine(here, "visuels")) || Directory.Exists(Path.Combine(here, "sons"))) return here;
        for (var dir = new DirectoryInfo(here); dir is not null; dir = dir.Parent)
        {
            var client = Path.Combine(dir.FullName, "002_ForteresseClient");
            if (Directory.Exists(client)) return client;
        }
        return here;
    }
}

/// <summary>Conversion des chemins res:// et user:// en chemins du système.</summary>
internal static class Paths
{
    public static string Globalize(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal)) return Path.Combine(StandIn.ResourceDir, path["res://".Length..]);
        if (path.StartsWith("user://", StringComparison.Ordinal)) return Path.Combine(StandIn.UserDir, path["user://".Length..]);
        return path;
    }
}

/// <summary>Le système d'exploitation.</summary>
public static class OS
{
    public static string[] GetCmdlineArgs() => StandIn.CmdlineArgs;
    public static string[] GetCmdlineUserArgs() => StandIn.CmdlineUserArgs;
    public static string GetExecutablePath() => Environment.ProcessPath ?? "";

    public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";

    /// <summary>« pc », la plateforme, « template » et « release » : ce n'est jamais l'éditeur.</summary>
    public static bool HasFeature(string tagName) =>
        tagName is "pc" or "template" or "release" || tagName == GetName().ToLowerInvariant();

    /// <summary>La langue du système, comme « fr_FR » ; « en » sans culture.</summary>
    public static string GetLocale()
    {
        var name = CultureInfo.CurrentCulture.Name;
        return name.Length == 0 ? "en" : name.Replace('-', '_');
    }

    /// <summary>Lance un programme ; rend son numéro de processus, ou -1 s'il ne démarre pas.</summary>
    public static int CreateProcess(string path, string[] arguments, bool openConsole = false)
    {
        try
        {
            var info = new ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var a in arguments) info.ArgumentList.Add(a);
            using var process = Process.Start(info);
            return process?.Id ?? -1;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            GD.PushError($"OS.CreateProcess : « {path} » : {e.Message}");
            return -1;
        }
    }

    /// <summary>N'ouvre rien : écrit ce qui serait ouvert.</summary>
    public static Error ShellOpen(string uri)
    {
        GD.Print("OS.ShellOpen : " + uri);
        return Error.Ok;
    }

    public static string GetKeycodeString(Key code) => code switch
    {
        Key.None => "",
        >= Key.Key0 and <= Key.Key9 => ((char)code).ToString(),
        Key.KpEnter => "Kp Enter",
        Key.Pageup => "PageUp",
        Key.Pagedown => "PageDown",
        Key.Capslock => "CapsLock",
        _ => Enum.IsDefined(code) ? code.ToString() : "",
    };

    public static Key FindKeycodeFromString(string @string)
    {
        foreach (var key in Enum.GetValues<Key>())
            if (key != Key.None && (string.Equals(GetKeycodeString(key), @string, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(key.ToString(), @string, StringComparison.OrdinalIgnoreCase)))
                return key;
        return Key.None;
    }
}

/// <summary>Le serveur d'affichage : sans écran (« headless »).</summary>
public static class DisplayServer
{
    public static string GetName() => "headless";
    public static void WindowSetTitle(string title, int windowId = 0) { }
    public static int KeyboardGetCurrentLayout() => -1;
    public static string KeyboardGetLayoutName(int index) => "";
    public static Key KeyboardGetKeycodeFromPhysical(Key keycode) => keycode;
}

/// <summary>Le temps écoulé depuis le démarrage.</summary>
public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}
