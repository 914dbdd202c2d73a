/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): audio streams, players and
 * the AudioServer's buses. Everything keeps its settings (volumes, mutes, sends, streams, playing
 * state, playback position advancing with the frames) and no sound is made.
 */
namespace Godot;

/// <summary>Flux audio.</summary>
public partial class AudioStream : Resource
{
    public double GetLength() => 0;
}

/// <summary>Flux MP3 : ses octets et sa boucle.</summary>
public partial class AudioStreamMP3 : AudioStream
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public bool Loop { get; set; }
}

/// <summary>Lecteur audio : joue « en silence », sa position avance avec les images.</summary>
public partial class AudioStreamPlayer : Node
{
    private double _position;

    public event Action? Finished;

    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public StringName Bus { get; set; } = "Master";
    public bool Autoplay { get; set; }
    public bool Playing { get; set; }

    public void Play(float fromPosition = 0f)
    {
        if (Stream is null) return;
        _position = fromPosition;
        Playing = true;
    }

    public void Stop()
    {
        Playing = false;
        _position = 0;
    }

    public float GetPlaybackPosition() => Playing ? (float)_position : 0f;

    internal override void OnEnterTree()
    {
        if (Autoplay) Play();
    }

    internal override void InternalProcess(double delta)
    {
        if (!Playing) return;
        _position += delta * PitchScale;
        double length = Stream?.GetLength() ?? 0;
        if (length <= 0 || _position < length || Stream is AudioStreamMP3 { Loop: true }) return;
        Stop();
        Finished?.Invoke();
    }
}

/// <summary>Les bus audio : nom, volume, coupure, envoi ; le bus 0 est « Master ».</summary>
public static class AudioServer
{
    private sealed class Bus
    {
        public string Name = "";
        public float VolumeDb;
        public bool Mute;
        public string Send = "";
    }

    private static readonly List<Bus> Buses = new() { new Bus { Name = "Master" } };

    public static int BusCount => Buses.Count;

    internal static void Reset()
    {
        Buses.Clear();
        Buses.Add(new Bus { Name = "Master" });
    }

    public static void AddBus(int atPosition = -1)
    {
        var bus = new Bus { Name = "Bus " + Buses.Count, Send = "Master" };
        if (atPosition < 0 || atPosition >= Buses.Count) Buses.Add(bus);
        else Buses.Insert(atPosition, bus);
    }

    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName.ToString());
    public static string GetBusName(int busIdx) => Buses[busIdx].Name;
    public static void SetBusName(int busIdx, string name) => Buses[busIdx].Name = name;
    public static void SetBusSend(int busIdx, StringName send) => Buses[busIdx].Send = send.ToString();
    public static StringName GetBusSend(int busIdx) => Buses[busIdx].Send;
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx].Mute = enable;
    public static bool IsBusMute(int busIdx) => Buses[busIdx].Mute;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx].VolumeDb = volumeDb;
    public static float GetBusVolumeDb(int busIdx) => Buses[busIdx].VolumeDb;
}
