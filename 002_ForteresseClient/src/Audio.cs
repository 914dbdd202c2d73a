/*
 * Plays the game's sounds from a JSON manifest. A key such as heros/{class}/{sound} is walked
 * through the manifest's nested objects, loaded once into a SoundSet and cached, misses included.
 * Voices share a pool of 16 effect players, and each walking loop gets its own player made on
 * first use. Music alternates between two players, so one fades out while the other fades in from
 * the track's saved position. Everything goes through the static instance set in _Ready, and
 * Silence lasts for the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Forteresse.Client;

/// <summary>Un son choisi au hasard parmi ses variantes, jamais deux fois de suite.</summary>
public sealed class SoundSet
{
    public AudioStream[] Variants = [];
    public float VolumeDb;

    private int _last = -1;

    public AudioStream Pick()
    {
        // Draws among Length-1 values, then shifts draws at or above _last up by one to skip it:
        // with 3 variants and _last 1, a draw of 0 stays 0 and a draw of 1 becomes 2. With no
        // previous pick (_last -1) there is no shift.
        var i = Variants.Length == 1 ? 0 : Random.Shared.Next(Variants.Length - 1);
        if (Variants.Length > 1 && i >= _last && _last >= 0) i++;
        _last = i;
        return Variants[i];
    }
}

/// <summary>
/// Les sons du jeu. Autoload de <c>arene/</c> ; il vit dans la racine de scène, pas sous la <c>Main</c>,
/// pour que la musique passe d'une escarmouche à la suivante sans repartir du début.
///
/// Tout passe par le manifeste <c>res://sons/sons.json</c>. Un son absent est ignoré en silence, jamais une erreur.
/// </summary>
public partial class Audio : Node
{
    public const string MusicBus = "Musique";
    public const string EffectsBus = "Bruitages";

    private const string Root = "res://sons/";
    private const float FadeSeconds = 1.5f;

    private static Audio? _instance;
    // Une fois coupé, plus aucun son ne repart.
    private static bool _silenced;

    public override void _Ready()
    {
        _instance = this;
        // Always keeps music and its tweens running while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        AddBus(MusicBus);
        AddBus(EffectsBus);
        for (var i = 0; i < _music.Length; i++)
        {
            _music[i] = new AudioStreamPlayer { Bus = MusicBus };
            AddChild(_music[i]);
        }
        for (var i = 0; i < Voices; i++)
        {
            var voice = new AudioStreamPlayer { Bus = EffectsBus };
            AddChild(voice);
            _voices.Add(voice);
        }
    }

    public override void _ExitTree()
    {
        // Only the registered instance clears the shared static state, so another copy leaving the
        // tree does not cut the live one.
        if (!ReferenceEquals(_instance, this)) return;
        Silence();
        _instance = null;
        // Null entries are cached misses and hold no streams.
        foreach (var stream in Sets.Values.Where(s => s is not null).SelectMany(s => s!.Variants))
            stream.Dispose();
        Sets.Clear();
    }

    /// <summary>Tout s'arrête.</summary>
    public static void Silence()
    {
        // The flag is set before the instance check, so silence holds even when no instance
        // exists.
        _silenced = true;
        if (_instance is not { } a) return;
        for (var i = 0; i < a._music.Length; i++)
        {
            a._fades[i]?.Kill();
            a._tracks[i] = null;
        }
        foreach (var player in a._music.Concat(a._voices).Concat(a._loops.Values))
        {
            player.Stop();
            player.Stream = null;
        }
    }

    private const int Voices = 16;

    private static void AddBus(string name)
    {
        // An existing bus of that name is reused rather than duplicated.
        if (AudioServer.GetBusIndex(name) >= 0) return;
        AudioServer.AddBus();
        // AddBus appends, so the new bus is the last index.
        var index = AudioServer.BusCount - 1;
        AudioServer.SetBusName(index, name);
        AudioServer.SetBusSend(index, "Master");
    }

    /// <summary>
    /// _active picks the current player; the other one is fading out or idle.
    /// </summary>
    private readonly AudioStreamPlayer[] _music = new AudioStreamPlayer[2];
    private readonly Tween?[] _fades = new Tween?[2];
    private readonly string?[] _tracks = new string?[2];
    /// <summary>
    /// Playback seconds per track name, saved when a track is left while playing.
    /// </summary>
    private readonly Dictionary<string, float> _positions = [];

    private int _active;
    private readonly List<AudioStreamPlayer> _voices = [];
    /// <summary>Les bruitages continus d'un héros le temps qu'il joue : sa marche.</summary>
    private readonly Dictionary<string, AudioStreamPlayer> _loops = [];

    private static JsonElement _manifest;
    private static bool _loaded;
    private static readonly Dictionary<string, SoundSet?> Sets = [];

    private static JsonElement Manifest
    {
        get
        {
            // Read once; a missing or unreadable file leaves _manifest undefined, which makes
            // every Set lookup a miss.
            if (!_loaded)
            {
                _loaded = true;
                const string path = Root + "sons.json";
                if (Godot.FileAccess.FileExists(path))
                {
                    try { _manifest = JsonDocument.Parse(Godot.FileAccess.GetFileAsString(path)).RootElement; }
                    catch (JsonException e) { GD.PushWarning("sons.json illisible : " + e.Message); }
                }
            }
            return _manifest;
        }
    }

    private static SoundSet? Set(string key, bool loop = false)
    {
        // Misses are cached too; the loop flag only matters on the first request for a key.
        if (Sets.TryGetValue(key, out var cached)) return cached;

        var node = Manifest;
        // heros/{classId}/{sound} descends three objects; a missing step or a non-object node ends
        // with a cached null.
        foreach (var part in key.Split('/'))
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(part, out node))
            {
                Sets[key] = null;
                return null;
            }

        var streams = new List<AudioStream>();
        if (node.TryGetProperty("fichiers", out var files) && files.ValueKind == JsonValueKind.Array)
            foreach (var file in files.EnumerateArray().Select(f => f.GetString()))
            {
                var path = Root + file;
                // Empty names and missing files are skipped without error.
                if (string.IsNullOrEmpty(file) || !ResourceLoader.Exists(path)) continue;
                if (ResourceLoader.Load<AudioStream>(path, cacheMode: ResourceLoader.CacheMode.Reuse) is { } stream)
                {
                    // Only MP3 streams get their loop flag set here.
                    if (stream is AudioStreamMP3 mp3) mp3.Loop = loop;
                    streams.Add(stream);
                }
            }

        // A set with no loadable files is cached as null.
        SoundSet set = streams.Count == 0 ? null! : new SoundSet
        {
            Variants = streams.ToArray(),
            VolumeDb = node.TryGetProperty("volume", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f,
        };
        Sets[key] = set;
        return set;
    }

    // ---- Les voix des classes ---------------------------------------------------------------
    public static void Hero(string classId, string sound, float volumeDb = 0f)
    {
        if (_silenced || _instance is not { } a || Set($"heros/{classId}/{sound}") is not { } set) return;
        // Une voix libre ; sinon la plus avancée.
        var voice = a._voices.FirstOrDefault(v => !v.Playing)
                    ?? a._voices.OrderByDescending(v => v.GetPlaybackPosition()).First();
        voice.Stream = set.Pick();
        voice.VolumeDb = set.VolumeDb + volumeDb;
        // Pitch varies at random between 0.96 and 1.04.
        voice.PitchScale = 1f + (float)(Random.Shared.NextDouble() * 0.08 - 0.04);
        voice.Play();
    }

    /// <summary>Le bruitage continu d'un héros : sa marche.</summary>
    public static void HeroLoop(string classId, string sound, bool on)
    {
        if (_silenced || _instance is not { } a) return;
        var key = $"heros/{classId}/{sound}";
        if (!a._loops.TryGetValue(key, out var player))
        {
            // Switching off a loop that was never started creates nothing.
            if (!on || Set(key, loop: true) is not { } set) return;
            // The player keeps the variant picked here for as long as it exists.
            player = new AudioStreamPlayer { Bus = EffectsBus, Stream = set.Pick(), VolumeDb = set.VolumeDb };
            a.AddChild(player);
            a._loops[key] = player;
        }
        if (on && !player.Playing) player.Play();
        else if (!on && player.Playing) player.Stop();
    }

    public static void StopLoops()
    {
        if (_instance is not { } a) return;
        foreach (var player in a._loops.Values) player.Stop();
    }

    // ---- La musique de fond -----------------------------------------------------------------
    /// <summary><c>null</c> coupe la musique : la carte, les écrans des classes, la fin de partie.</summary>
    public static void Music(string? track, float fadeSeconds = FadeSeconds)
    {
        // Asking for the current track again does nothing; null while already silent also returns
        // here.
        if (_silenced || _instance is not { } a || a._tracks[a._active] == track) return;
        var next = track is null ? null : Set("musiques/" + track, loop: true);
        if (track is not null && next is null) return;             // introuvable : on ne touche pas au jeu

        var leaving = a._active;
        var leavingTrack = a._tracks[leaving];
        if (leavingTrack is not null && a._music[leaving].Playing)
            a._positions[leavingTrack] = a._music[leaving].GetPlaybackPosition();

        // Fade does nothing if the player has stopped, so only a playing track fades out and is
        // then stopped.
        a.Fade(leaving, 0f, fadeSeconds, stop: true);
        a._tracks[leaving] = null;

        // Toggles between players 0 and 1.
        var index = 1 - leaving;
        a._active = index;
        a._tracks[index] = track;
        if (next is null) return;

        var player = a._music[index];
        player.Stream = next.Pick();
        // Starts near silence, then fades in linear amplitude up to the set's volume.
        player.VolumeDb = -60f;
        // Resumes where this track last stopped, or from the start.
        player.Play(a._positions.TryGetValue(track!, out var pos) ? pos : 0f);
        a.Fade(index, Mathf.DbToLinear(next.VolumeDb), fadeSeconds, stop: false);
    }

    /// <summary>Oublie où chaque musique s'était arrêtée : elles reprendront au début.</summary>
    public static void ForgetPositions() => _instance?._positions.Clear();

    private void Fade(int index, float to, float seconds, bool stop)
    {
        _fades[index]?.Kill();
        var player = _music[index];
        // The fade-in calls Play before this, so only a leaving player that has already stopped
        // skips the tween.
        if (!player.Playing) return;
        var from = Mathf.DbToLinear(player.VolumeDb);
        var tween = CreateTween();
        // Interpolates linear amplitude and converts back to dB, clamping at 0.0001 so the log
        // never sees zero.
        tween.TweenMethod(Callable.From<float>(v => player.VolumeDb = Mathf.LinearToDb(Mathf.Max(v, 0.0001f))),
            from, to, seconds);
        // Runs after the volume step, so the player stops once fully faded.
        if (stop) tween.TweenCallback(Callable.From(player.Stop));
        // Kept so a later Fade or Silence on this player can kill it.
        _fades[index] = tween;
    }
}
