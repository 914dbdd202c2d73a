/*
 * Looks up optional art by section and id in a JSON manifest and turns the entries into loaded
 * textures, sprite sets, floor decks and animated characters. Every path goes through Find, which
 * reads the manifest once and lazily, and then through Load or LoadAll, which load files under the
 * visuels folder and cache each one, including misses. The per-kind helpers add their own caches
 * keyed by id, so each manifest entry is built at most once per run. A missing, malformed or
 * unloadable entry yields null or an empty array, never an exception from a missing file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Forteresse.Simulation.Content;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Finds an asset from its id, whatever the file is called and wherever a pack
/// put it. The manifest (<c>visuels/visuels.json</c>) is the index: one entry,
/// a string for one file or an array for a family of them.
///
/// Returns null when nothing is there. Callers keep their flat figure for that
/// case, so the game stays complete with an empty <c>visuels</c> folder.
/// </summary>
public static class Visuals
{
    private const string Root = "res://visuels/";
    /// <summary>
    /// Keyed by file path relative to Root; a null value records a miss so that file is never
    /// looked for again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Textures = new();

    public static Texture2D? Icon(string section, string id)
    {
        // A string entry loads that one file; an array gives its first file that loads; a missing
        // entry gives null.
        var entry = Find(section, id);
        return entry.HasValue && entry.Value.ValueKind == JsonValueKind.String
            ? Load(entry.Value.GetString())
            : LoadAll(entry).FirstOrDefault();
    }

    private static readonly Dictionary<string, Texture2D[]> Lists = new();

    public static Texture2D[] Set(string section, string id)
    {
        var key = section + "/" + id;
        // The result is cached even when empty, so a missing set is not looked up again.
        return Lists.TryGetValue(key, out var set) ? set : Lists[key] = LoadAll(Find(section, id));
    }

    public static Texture2D? Monster(ElementKind kind) => Icon("monstres", ElementIds.Of(kind));

    /// <summary>
    /// With no boss id the current content's guardian is used.
    /// </summary>
    public static Texture2D? Guardian(string? bossId = null) =>
        Icon("gardiens", bossId ?? GameContent.Current.Guardian.Id);

    public static Texture2D? Element(ElementKind kind) => Icon("elements", ElementIds.Of(kind));

    /// <summary>The animated frames drawn on a tile for an effect.</summary>
    public static Texture2D[] Effect(string id) => Set("effets", id);

    /// <summary>The effect's frame for this instant, staggered per tile so they are not in step.</summary>
    public static Texture2D? EffectFrame(string id, int offset = 0, float fps = 6f)
    {
        var frames = Effect(id);
        // Milliseconds become seconds × fps plus the tile offset, wrapped by the frame count: at
        // 2500 ms, 6 fps, offset 1 and 4 frames, 16 % 4 gives frame 0.
        return frames.Length == 0 ? null : frames[(int)((Time.GetTicksMsec() / 1000.0 * fps + offset) % frames.Length)];
    }

    public static Texture2D[] Decor(string id) => Set("decor", id);

    public static Texture2D[] Walls(string cosmeticId) => Set("murs", cosmeticId);

    public static Texture2D[] Terrain(string cosmeticId) => Set("terrains", cosmeticId);

    private static readonly Dictionary<string, FloorTiles?> Floors = new();

    /// <summary>
    /// The ground of a dungeon theme: everything it is allowed to step on,
    /// whether it is the same slab everywhere or a dealt deck of alternates.
    /// </summary>
    public static FloorTiles? Floor(string cosmeticId)
    {
        if (Floors.TryGetValue(cosmeticId, out var floor))
        {
            return floor;
        }

        // A floor needs an object entry whose "tuiles" yields at least one texture; otherwise null
        // is cached for this id.
        if (Find("sols", cosmeticId) is { ValueKind: JsonValueKind.Object } entry
            && LoadAll(entry.TryGetProperty("tuiles", out var tiles) ? tiles : null) is { Length: > 0 } drawn)
        {
            floor = new FloorTiles
            {
                Tiles = drawn,
                Alt = LoadAll(entry.TryGetProperty("alternance", out var alt) ? alt : null),
                Brightness = entry.TryGetProperty("luminosite", out var light) ? light.GetSingle() : 1f,
            };
        }

        return Floors[cosmeticId] = floor;
    }

    /// <summary>The door to wear, closed (red) or open (green) — or null to keep the flat one.</summary>
    public static Texture2D? Door(string cosmeticId, bool open)
    {
        // A door needs an object entry with an "ouverte" or "fermee" file; only the per-file
        // texture cache applies here.
        return Find("portes", cosmeticId) is { ValueKind: JsonValueKind.Object } entry
            && entry.TryGetProperty(open ? "ouverte" : "fermee", out var file)
                ? Load(file.GetString())
                : null;
    }

    /// <summary>The animated body of a hero, or null when the pack doesn't have it.</summary>
    public static CharacterSprite? Hero(string classId)
    {
        if (Characters.TryGetValue(classId, out var sprite))
        {
            return sprite;
        }

        CharacterSprite? built = null;
        // A hero entry is a string naming a "personnages" entry, which in turn must have an
        // "animations" object.
        if (Find("heros", classId) is { ValueKind: JsonValueKind.String } link
            && Find("personnages", link.GetString()!) is { } character
            && character.TryGetProperty("animations", out var strips))
        {
            built = new CharacterSprite { Height = character.TryGetProperty("taille", out var size) ? size.GetSingle() : 84f };
            foreach (var anim in strips.EnumerateObject())
            {
                // A strip whose file does not load is skipped, while a missing numeric field
                // throws from GetProperty.
                if (Load(anim.Value.GetProperty("fichier").GetString()) is { } strip)
                {
                    built.Add(anim.Name, new SpriteAnimation
                    {
                        Sheet = strip,
                        Frames = anim.Value.GetProperty("images").GetInt32(),
                        Cell = new Vector2(anim.Value.GetProperty("largeur").GetSingle(), anim.Value.GetProperty("hauteur").GetSingle()),
                        Anchor = new Vector2(anim.Value.GetProperty("ancreX").GetSingle(), anim.Value.GetProperty("ancreY").GetSingle()),
                        Fps = anim.Value.GetProperty("ips").GetSingle(),
                    });
                }
            }

            // Without an Idle strip the sprite is dropped, since Animation falls back to Idle for
            // any missing name.
            if (!built.Has(CharacterSprite.Idle))
            {
                built = null;
            }
        }

        return Characters[classId] = built;
    }

    /// <summary>
    /// Masking the sign bit keeps negative hashes in range: -3 becomes 2147483645 before the
    /// modulo. The array must not be empty.
    /// </summary>
    public static Texture2D Pick(Texture2D[] tiles, int hash) => tiles[(hash & 0x7FFFFFFF) % tiles.Length];

    /// <summary>Fits an icon inside a square, keeping its shape, centred.</summary>
    public static void DrawIcon(CanvasItem ci, Texture2D texture, Rect2 frame, Color? modulate = null)
    {
        var size = texture.GetSize();
        // The smaller of the two ratios makes the whole icon fit, and centring leaves equal bands
        // on the longer side.
        float fit = Mathf.Min(frame.Size.X / size.X, frame.Size.Y / size.Y);
        ci.DrawTextureRect(texture, new Rect2(frame.GetCenter() - size * fit / 2, size * fit), false, modulate ?? Godot.Colors.White);
    }

    private static readonly Dictionary<string, CharacterSprite?> Characters = new();


    /// <summary>One entry of a section: a string for one file, or an array for a family of them.</summary>
    private static JsonElement? Find(string section, string id)
    {
        // Null unless the manifest is an object, the section is an object and it has the id.
        var manifest = Manifest;
        return manifest.ValueKind == JsonValueKind.Object
            && manifest.TryGetProperty(section, out var bloc)
            && bloc.ValueKind == JsonValueKind.Object
            && bloc.TryGetProperty(id, out var value)
                ? value
                : null;
    }

    private static Texture2D? Load(string? file)
    {
        // Null or empty names return null without touching the cache.
        if (string.IsNullOrEmpty(file))
        {
            return null;
        }

        if (!Textures.TryGetValue(file, out var texture))
        {
            var path = Root + file;
            if (ResourceLoader.Exists(path))
            {
                // Godot stores one image per texture, so it can scale an icon down
                // only by skipping source pixels. Carry the image to the CPU once
                // and swap in an ImageTexture that carries its own mip chain: every
                // draw, at every size, samples a pre-filtered level.
                if (ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse) is { } original)
                {
                    // Only an uncompressed image available on the CPU is rebuilt with mipmaps; a
                    // null or compressed image keeps the original texture.
                    var image = original.GetImage();
                    texture = image != null && !image.IsCompressed()
                        ? (image.GenerateMipmaps(), ImageTexture.CreateFromImage(image)).Item2
                        : original;
                }
            }

            // Missing files are cached as null as well.
            Textures[file] = texture;
        }

        return texture;
    }

    private static Texture2D[] LoadAll(JsonElement? value)
    {
        // An array gives all its strings, a single string gives one, and anything else gives one
        // null that Load turns into nothing.
        IEnumerable<string?> files = value is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Select(e => e.GetString())
            : new string?[] { value is { ValueKind: JsonValueKind.String } s ? s.GetString() : null };

        // Files that fail to load drop out, and the others keep their manifest order.
        return files.Select(Load).Where(t => t != null).Select(t => t!).ToArray();
    }

    /// <summary>
    /// The default JsonElement has kind Undefined, which Find treats as no manifest.
    /// </summary>
    private static JsonElement _manifest;
    private static bool _loaded;

    private static JsonElement Manifest
    {
        get
        {
            if (!_loaded)
            {
                // The flag is set before reading, so a missing or unreadable manifest is tried
                // only once per run.
                _loaded = true;
                const string path = Root + "visuels.json";
                if (Godot.FileAccess.FileExists(path))
                {
                    try
                    {
                        _manifest = JsonDocument.Parse(Godot.FileAccess.GetFileAsString(path)).RootElement;
                    }
                    catch (JsonException e)
                    {
                        // After a parse error the manifest stays Undefined, so every lookup
                        // returns nothing.
                        GD.PushWarning("visuels.json illisible : " + e.Message);
                    }
                }
            }

            return _manifest;
        }
    }
}
