/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): audio streams, players and
 * the AudioServer's buses. Everything keeps its settings (volumes, mutes, sends, streams, playing
 * state, playback position advancing with the frames) and no sound is made.
 */
namespace Godot;

/// <summary>Flux audio.</summary>
public partial class AudioStream : Resource
{
}

/// <summary>Flux MP3 : sa boucle.</summary>
public partial class AudioStreamMP3 : AudioStream
{
    public bool Loop { get; set; }
}

/// <summary>Lecteur audio : joue « en silence », sa position avance avec les images.</summary>
public partial class AudioStreamPlayer : Node
{
    private double _position;

    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public StringName Bus { get; set; } = "Master";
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

    /// <summary>Sans son décodé, la durée du flux est inconnue : la lecture ne s'arrête jamais d'elle-même.</summary>
    internal override void InternalProcess(double delta)
    {
        if (Playing) _position += delta * PitchScale;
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
    public static void SetBusName(int busIdx, string name) => Buses[busIdx].Name = name;
    public static void SetBusSend(int busIdx, StringName send) => Buses[busIdx].Send = send.ToString();
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx].Mute = enable;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx].VolumeDb = volumeDb;
}
