/*
 * Gathers every JSON data file embedded under the contenu/ prefix, lets same-named files from an
 * optional folder replace them or add new ones, and hands the merged map to the private Builder.
 * The Builder deserializes each file strictly and checks every field, appending each problem to
 * one shared error list, and converts seconds to ticks and decimals to Fix along the way. Build
 * runs in a fixed order because later steps read what earlier ones stored: the minimum telegraph
 * comes first, effects before the glue and bosses, monsters before boss summons, and progression
 * before items, runes and spells. Load returns the assembled GameContent only when that list is
 * empty. A short hash over the files, skipping cosmetics, campaigns and sounds, identifies the
 * data for version checks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Loads the <b>game data</b> — monsters, traps, rooms, building rules, bosses, biomes, effects, the
/// hero and the messages that go with them — from <c>.json</c> files, and assembles it into a
/// <see cref="GameContent"/> that <see cref="ContentDb"/> installs.
///
/// The gameplay logic does not change: the data that governed it now lives in the files. A file can
/// therefore be edited and the game reloaded without recompiling anything (this is the workshop of
/// doc 06 §3.3).
///
/// Two sources, by order of priority:
/// <list type="number">
/// <item><description>the <c>contenu/</c> files embedded in the assembly (always present) ;</description></item>
/// <item><description>an override folder, passed to <see cref="Load"/>, which replaces a file by relative
/// name or adds a new one. Every replacement that changes the content is reported in
/// <see cref="ContentLoadResult.OverriddenFiles"/>.</description></item>
/// </list>
///
/// Every file is validated as a whole and every error reported with its file and field name; a single
/// faulty file rejects the whole load and the game keeps its data — there is no half-loaded content.
/// Validation is strict: an unknown JSON key, a missing value or a probability out of range are errors,
/// not warnings. Durations are given in seconds and stored in ticks, rounding half away from zero at
/// 30 ticks per second (doc 01 §7.1).
/// </summary>
public static partial class ContentLoader
{
    /// <summary>The prefix each embedded file name shares; what remains is the relative path
    /// ("monstres/gobelin.json").</summary>
    private const string ResourcePrefix = "contenu/";

    /// <summary>Every file under the embedded <c>contenu/</c> folder,
    /// by relative path in Ordinal order.</summary>
    public static IReadOnlyDictionary<string, string> EmbeddedFiles()
    {
        // Only resources whose normalized name starts with the contenu/ prefix are kept; every
        // other resource in the assembly is ignored.
        var assembly = typeof(ContentLoader).Assembly;
        // The map is ordered with StringComparer.Ordinal, so callers enumerate the files in the
        // same byte order on every machine, whatever the current culture.
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // A resource name written with backslashes is turned into forward slashes first. The
            // prefix test and the dictionary key then always use '/', the same form that Load
            // builds for override files.
            var normalized = name.Replace('\\', '/');
            if (!normalized.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;

            // The name comes from GetManifestResourceNames on the same assembly, so the stream is
            // expected to exist; the null-forgiving operator relies on that.
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // The key is the path after the prefix, so "contenu/monstres/gobelin.json" is stored
            // as "monstres/gobelin.json". If two resource names normalize to the same key, the one
            // enumerated last wins.
            files[normalized[ResourcePrefix.Length..]] = reader.ReadToEnd();
        }
        return files;
    }

    /// <summary>Writes every embedded file under <paramref name="directory"/>, for writers and modders
    /// who want to edit a copy instead of starting from a blank file.</summary>
    public static int ExportDefaults(string directory)
    {
        // The count of files written is returned to the caller, one for each embedded file.
        int written = 0;
        foreach (var (relative, text) in EmbeddedFiles())
        {
            // Keys always use '/', so they are turned back into the platform separator before
            // Path.Combine builds the target path under the given folder.
            var path = Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar));
            // Nested keys such as "talents/heros/x.json" need their parent folders.
            // CreateDirectory makes every missing level and does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The text is written as UTF-8 without a byte-order mark, and an existing file at that
            // path is overwritten.
            File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            written++;
        }
        return written;
    }

    /// <summary>Loads the content, on top of the embedded files and of the override folder.</summary>
    public static ContentLoadResult Load(string? overrideDirectory = null)
    {
        // A fresh mutable copy of the embedded files, ordered Ordinal, which the override loop
        // below then changes in place.
        var files = new SortedDictionary<string, string>(EmbeddedFiles().ToDictionary(kv => kv.Key, kv => kv.Value),
                                                        StringComparer.Ordinal);
        // This object only collects the names of overriding files; the result actually returned is
        // built after the load.
        var result = new ContentLoadResult();

        // A null, empty or missing folder is skipped without error, and the embedded files are
        // then loaded alone.
        if (!string.IsNullOrEmpty(overrideDirectory) && Directory.Exists(overrideDirectory))
        {
            // Subfolders are searched recursively, and only files ending in .json are read; files
            // with other extensions in the folder are never looked at.
            foreach (var path in Directory.GetFiles(overrideDirectory, "*.json", SearchOption.AllDirectories))
            {
                // The path relative to the folder, with '/' separators, so it matches embedded
                // keys: <folder>/monstres/gobelin.json becomes "monstres/gobelin.json".
                var relative = Path.GetRelativePath(overrideDirectory, path).Replace('\\', '/');
                // The schemas are not game content and were never embedded: a pre-existing folder left over
                // from an earlier version must not be read or reported as an unknown override.
                // TRADUCTION : les schémas ne sont pas des données de jeu et n'ont jamais été embarqués : un
                // dossier d'une version antérieure contenant encore schemas/ ne doit jamais être relu ni
                // annoncé comme un remplacement inconnu.
                if (relative.StartsWith("schemas/", StringComparison.Ordinal)) continue;

                // The whole file is read into memory before the comparison and the replacement.
                var text = File.ReadAllText(path);
                // A replacement is only reported when it does something (doc 06 §3.3). The comparison is on
                // the *parsed* content, so a copy of an unchanged file with different spaces or different
                // comments is not "modifié", while a one-byte change is.
                // TRADUCTION : seul un remplacement actif est annoncé. La comparaison porte sur le contenu
                // JSON lu, pas sur les octets : une copie avec d'autres espaces ou d'autres commentaires
                // n'est pas « modifiée », une modification d'un octet l'est.
                if (!files.TryGetValue(relative, out var embedded) || Canonical(embedded) != Canonical(text))
                    result.OverriddenFiles.Add(relative);
                // The override text takes the key whether or not it counts as changed. A key that
                // matches no embedded file is added, and ReadFolder then picks it up like any
                // other file of its folder.
                files[relative] = text;
            }
        }

        // The single error list. Every check in the Builder appends to it, and the load succeeds
        // only if it is still empty at the end.
        var errors = new List<string>();
        GameContent content;
        // CastleData.ReadingContent stays true for the whole build and is reset even if the build throws.
        // TRADUCTION : CastleData.ReadingContent reste à true pendant tout le chargement et revient à false
        // même en cas d'exception.
        CastleData.ReadingContent = true;
        // Build runs to its end even after errors, because each failed step records its message
        // and falls back to a default value. One load therefore reports every problem at once
        // instead of stopping at the first.
        try { content = new Builder(files, errors).Build(); }
        finally { CastleData.ReadingContent = false; }

        // Any recorded error drops the built content and returns null in its place, so a caller
        // never receives a half-valid GameContent and can keep the data it already has.
        var loaded = new ContentLoadResult { Content = errors.Count == 0 ? content : null };
        // The errors and the overridden names are copied in, and the caller still sees which
        // overrides were active even when the load failed.
        loaded.Errors.AddRange(errors);
        loaded.OverriddenFiles.AddRange(result.OverriddenFiles);
        return loaded;
    }

    /// <summary>A text reduced to its parsed content, reserialized — the form the content is compared by.</summary>
    internal static string Canonical(string text)
    {
        try
        {
            // The parser is given the same leniency as the serializer options, with comments
            // skipped and trailing commas allowed. Text the loader accepts therefore also parses
            // here, and { "a": 1, } reserializes to {"a":1}.
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            // The form keeps key order, so {"a":1,"b":2} and {"b":2,"a":1} compare as different. A
            // document that is just the literal null gives the empty string.
            return JsonNode.Parse(text, documentOptions: options)?.ToJsonString() ?? "";
        }
        catch (JsonException)
        {
            // A text that does not parse is different from every other: it must never count as unchanged.
            // TRADUCTION : un texte qui ne lit pas diffère de tout autre : il ne peut pas être « inchangé ».
            return text;
        }
    }

    /// <summary>
    /// Serializer settings shared by every Read. Camel-case naming maps a JSON key such as
    /// "pointsDeVie" to the property PointsDeVie. Disallowing unmapped members turns any unknown
    /// key into an exception, which Explain rewrites. Comments and trailing commas are accepted,
    /// and the four converters handle the element kind, side, behaviour and hex direction types.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters =
        {
            new ElementKindJsonConverter(),
            new SideJsonConverter(),
            new BehaviorJsonConverter(),
            new HexDirJsonConverter(),
        },
    };

    /// <summary>Converts a decimal constant into a <see cref="Fix"/>.</summary>
    public static Fix ToFix(decimal value)
        => Fix.FromRaw((long)decimal.Truncate(value * 65536m));   // no floating point

    /// <summary>Converts seconds into ticks — rounds half away from zero (doc 01 §7.1).</summary>
    public static int ToTicks(decimal seconds)
        => (int)decimal.Round(seconds * ContentDb.TicksPerSecond, MidpointRounding.AwayFromZero);

    /// <summary>Series cosine in degrees, good to well beyond 32-bit fixed point, for the attack cones.</summary>
    public static decimal Cos(decimal degrees)
    {
        // Degrees are converted to radians with a decimal value of pi, so 90 becomes about 1.5708;
        // no floating point enters the result.
        var x = degrees * 3.14159265358979323846264338m / 180m;
        // The Taylor series of cosine starts from its first term, 1.
        decimal term = 1m, sum = 1m;
        // Nineteen more terms reach x to the 38th power. Callers pass half angles of at most 180
        // degrees, so x stays at or under pi and the last terms are far below Fix resolution.
        for (int n = 1; n < 20; n++)
        {
            // Each term is built from the previous one by multiplying by -x²/((2n-1)(2n)): n=1
            // gives -x²/2, and n=2 turns that into +x⁴/24.
            term *= -x * x / ((2 * n - 1) * (2 * n));
            sum += term;
        }
        // For example, Cos(60) is about 0.5 and Cos(180) is about -1. A full 360-degree cone
        // therefore gives a cosine threshold of -1, which every direction passes.
        return sum;
    }

    // -- The builder -------------------------------------------------------------------------------

    private sealed partial class Builder
    {
        /// <summary>Télégraphe minimal lu dans <c>regles/chateau.json</c>, en secondes décimales :
        /// sert à contrôler tout télégraphe du contenu.</summary>
        private decimal _minTelegraph = 0.4m;
        /// <summary>
        /// The merged file map from Load, keyed by relative path in Ordinal order; the Builder only
        /// reads it.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _files;
        /// <summary>
        /// The error list owned by Load; the Builder only appends to it and never clears it.
        /// </summary>
        private readonly List<string> _errors;

        public Builder(IReadOnlyDictionary<string, string> files, List<string> errors)
        {
            _files = files;
            _errors = errors;
        }

        /// <summary>Reads one file, recording its error on failure; <c>null</c> if it was reported or missing.</summary>
        private T? Read<T>(string path) where T : class
        {
            // A required file absent from both sources is an error and yields null; each Build
            // step treats null as "use defaults" and goes on.
            if (!_files.TryGetValue(path, out var text))
            {
                _errors.Add($"{path} : fichier manquant.");
                return null;
            }
            try
            {
                // A document that deserializes to null, such as the literal null, is turned into a
                // JsonException so it is reported by the same path as a syntax error.
                return JsonSerializer.Deserialize<T>(text, Options) ?? throw new JsonException("fichier vide");
            }
            catch (JsonException e)
            {
                // The exception's line number is zero-based, so LineNumber 4 is shown as "ligne
                // 5". An exception without a line number, such as the one thrown for an empty
                // file, gets no line suffix.
                _errors.Add($"{path}{(e.LineNumber is { } line ? $" (ligne {line + 1})" : "")} : {Explain(e)}");
                return null;
            }
        }

        /// <summary>The built-in serializer's message, rewritten in the game's own terms.</summary>
        private static string Explain(JsonException e)
        {
            var message = e.Message;
            // The serializer's JSON path loses its leading "$." marker, so "$.attaque.degats"
            // becomes "attaque.degats" for the type-mismatch message.
            var field = string.IsNullOrEmpty(e.Path) ? "" : e.Path.TrimStart('$', '.');
            // An unknown key, the error caused by UnmappedMemberHandling.Disallow, is recognised
            // by the quoted property name in the message, which is captured and shown on its own.
            var unknown = Regex.Match(message, @"property '([^']+)' could not be mapped");
            if (unknown.Success)
                return $"clé inconnue « {unknown.Groups[1].Value} » (faute de frappe ? les clés sont sensibles aux majuscules).";
            // A message listing missing required properties has that list captured, and the
            // trailing period is trimmed so it is not doubled.
            var missing = Regex.Match(message, @"missing required properties[^:]*: (.+)\.?$");
            if (missing.Success)
                return $"champ obligatoire manquant : {missing.Groups[1].Value.TrimEnd('.')}.";
            // A conversion failure means the JSON value had the wrong type for its field, and the
            // cleaned path names that field.
            if (message.Contains("could not be converted"))
                return $"valeur de type incorrect pour « {field} » (nombre, texte, booléen ou liste attendu).";

            // Everything from " Path:" onward is cut off, so the malformed-JSON message keeps only
            // the parser's own description.
            var head = message.Split(" Path:", StringSplitOptions.None)[0];
            // Syntax errors are recognised by words in the message; any message matching none of
            // the patterns is returned unchanged below.
            if (message.Contains("is an invalid", StringComparison.Ordinal) || message.Contains("invalid start", StringComparison.Ordinal)
                || message.Contains("expected", StringComparison.OrdinalIgnoreCase))
                return $"JSON mal formé ({head}). Vérifiez les virgules, guillemets et accolades.";
            return message;
        }

        /// <summary>Reads every file of a folder, skipping anything that does not parse
        /// (a file that did not parse has already recorded its error).</summary>
        private List<(string Path, T Value)> ReadFolder<T>(string folder) where T : class
        {
            var read = new List<(string, T)>();
            // The folder name gets a trailing "/" so "boss" matches "boss/x.json" but never
            // "boss-extra/x.json". Files in deeper subfolders still match, and they arrive in the
            // map's Ordinal order.
            foreach (var path in _files.Keys.Where(p => p.StartsWith(folder + "/", StringComparison.Ordinal)))
            {
                var value = Read<T>(path);
                // A file that failed to read is left out, since its error is already recorded; the
                // caller therefore sees only files that parsed.
                if (value != null) read.Add((path, value));
            }
            return read;
        }

        /// <summary>Keys the files of a folder by their id; a repeated id is reported and the first file kept.</summary>
        private Dictionary<string, (string Path, T Value)> ById<T>(List<(string Path, T Value)> files, Func<T, string> id)
        {
            var byId = new Dictionary<string, (string Path, T Value)>();
            foreach (var e in files)
                Check(byId.TryAdd(id(e.Value), e), e.Path, $"l'identifiant « {id(e.Value)} » existe déjà.");
            return byId;
        }

        /// <summary>
        /// Check never throws or stops. A false condition only appends "path : message", so every
        /// later check still runs.
        /// </summary>
        private void Check(bool condition, string path, string message)
        {
            if (!condition) _errors.Add($"{path} : {message}");
        }

        /// <summary>
        /// Zero fails as well as negative values; the offending value is included in the message.
        /// </summary>
        private void Positive(decimal value, string path, string field)
            => Check(value > 0, path, $"« {field} » doit être strictement positif (valeur : {value}).");

        /// <summary>
        /// The bound is _minTelegraph, which Build sets from regles/chateau.json before any
        /// building step calls this, so every file is held to the same minimum.
        /// </summary>
        private void Telegraph(decimal seconds, string path, string field)
            => Check(seconds >= _minTelegraph, path,
                $"« {field} » vaut {seconds} s : un télégraphe dure au moins {_minTelegraph} s (règle de lisibilité, doc 04 §6.3).");

        /// <summary>
        /// Converts a duration after requiring it to be strictly positive. ToTicks multiplies by 30
        /// and rounds half away from zero, so 0.45 s gives 13.5 and then 14 ticks.
        /// </summary>
        private int Ticks(decimal seconds, string path, string field)
        {
            Positive(seconds, path, field);
            // The result is at least one tick, so a tiny value such as 0.01 s (0.3, which rounds
            // to 0) still lasts one tick instead of none.
            return Math.Max(1, ToTicks(seconds));
        }

        public GameContent Build()
        {
            // Every step below fills this object; Load discards it if any error was recorded.
            var content = new GameContent();

            // The single rule files are read up front. Each is null when missing or invalid, with
            // its error already recorded, and the matching builder then returns defaults.
            var manifest = Read<Manifeste>("manifeste.json");
            var buildFile = Read<ReglesChateau>(CastlePath);
            var raidFile = Read<ReglesRaid>(RaidPath);
            var lootFile = Read<ReglesPillage>(LootPath);
            var aiFile = Read<ReglesIa>(IaPath);
            var starterFile = Read<FicheBrouillon>(StarterPath);
            // The minimum telegraph must be set here, before the monsters, traps and bosses are
            // built, because their Telegraph checks read it. If chateau.json failed to read, the
            // default of 0.4 s stays.
            if (buildFile != null)
            {
                // Le télégraphe minimal de tout le contenu : lu ici, avant de construire les bâtiments et les
                // boss, pour que chaque fichier puisse être vérifié contre la même règle.
                _minTelegraph = buildFile.TelegrapheMinimum;
                // The file may raise the minimum but never lower it below 0.4 s.
                Check(buildFile.TelegrapheMinimum >= 0.4m, CastlePath,
                    "« telegrapheMinimum » ne peut pas descendre sous 0,4 s (doc 04 §6.3).");
            }

            // -- Effects first: the boss windups and the glue refer to them.
            var effects = ById(ReadFolder<FicheEffet>("effets"), e => e.Id);

            // -- Castle elements: monsters, traps, buildings — one file each.
            var bosses = ById(ReadFolder<FicheBoss>("boss"), e => e.Id);
            // Monster, trap and building files are kept as lists with their paths, because their
            // kind is only known after the id is parsed below.
            var monsterFiles = ReadFolder<FicheMonstre>("monstres");
            var trapFiles = ReadFolder<FichePiege>("pieges");
            // les bâtiments — un fichier chacun, comme pour les monstres.
            var buildingFiles = ReadFolder<FicheBatiment>("batiments");
            // Rooms are keyed by file path, so BuildRules sees every room and reports a repeated id;
            // biomes are keyed by the "id" inside each file, not by the file name.
            var roomFiles = ReadFolder<FicheSalle>("salles").ToDictionary(e => e.Path, e => e);
            var biomeFiles = ById(ReadFolder<FicheBiome>("biomes"), e => e.Id);
            // The hero file is named by its class: the structure is already in place for the playable classes.
            var heroFiles = ById(ReadFolder<FicheHeros>(HeroesFolder), e => e.Id);
            // The library castles are read now but built only at the end, because their checks
            // need the room types from BuildRules.
            var libraryFiles = ReadFolder<FicheChateauPnj>("chateaux");

            // "?" stands for the version when the manifest is missing or unreadable.
            content.Version = manifest?.Version ?? "?";
            // The content keeps its own copy of every merged file, overrides included.
            content.Files = new SortedDictionary<string, string>(_files.ToDictionary(kv => kv.Key, kv => kv.Value),
                                                                 StringComparer.Ordinal);
            // The hash covers the same merged text, so an active override changes it unless the
            // file is skipped by ComputeHash.
            content.Hash = ComputeHash(_files);
            // The glue is built right after the effects are loaded, since it is an entry of that
            // folder.
            content.Glue = BuildGlue(effects);

            // -- Monsters.
            var monsters = new Dictionary<ElementKind, MonsterStats>();
            // Trap stats from the trap files and from the crossbow turret in the building files
            // both go into this one dictionary.
            var traps = new Dictionary<ElementKind, TrapStats>();
            var breakables = new Dictionary<ElementKind, BreakableStats>();
            var defs = new Dictionary<ElementKind, ElementDef>();
            // Each monster file must name a known kind whose category is Monster; any other id is
            // reported and skipped.
            foreach (var (path, f) in monsterFiles)
            {
                if (!Kind(f.Id, path, out var kind) || ContentDb.CategoryOf(kind) != ElementCategory.Monster)
                {
                    _errors.Add($"{path} : « {f.Id} » n'est pas un monstre connu."); continue;
                }
                // Def also checks the cost and unlock level and derives BlocksMovement and Rotatable
                // from the kind.
                defs[kind] = Def(kind, f.Nom, f.Description, f.CoutBM, path, f.NiveauDeblocage);
                // The stats object is stored first and then changed in place by the next three
                // steps, so the dictionary entry receives the material and the abilities.
                var stats = monsters[kind] = BuildMonster(f.PointsDeVie, f.Rayon, f.Vitesse, f.Attaque,
                                           f.DistancePreferee, f.Vue, path);
                stats.Material = Material(f.Matiere, path);
                BuildMonsterAbilities(kind, f, stats, path);
                // Only the dark knight's file provides the charge; it is the only kind that reads
                // a "charge" block.
                if (kind == ElementKind.DarkKnight) content.KnightCharge = BuildKnightCharge(f.Charge, path);
                // The shaman's attack effect must be "glu" or the id of any loaded effect file.
                if (kind == ElementKind.Shaman)
                    Check(f.Attaque.Effet == "glu" || f.Attaque.Effet != null && effects.ContainsKey(f.Attaque.Effet), path,
                        "le chaman doit poser l'effet « glu ».");
            }

            // -- Castle traps.
            foreach (var (path, f) in trapFiles)
            {
                // La tourelle-arbalète est lue avec les bâtiments, pas avec les pièges.
                if (!Kind(f.Id, path, out var kind) || kind == ElementKind.CrossbowTurret
                    || ContentDb.CategoryOf(kind) != ElementCategory.Trap)
                {
                    // The crossbow turret and kinds outside the Trap category are rejected here;
                    // the turret must come from the building folder.
                    _errors.Add($"{path} : « {f.Id} » n'est pas un piège connu."); continue;
                }
                // A trap's definition and stats are both keyed by its kind, so a second file with
                // the same id replaces the first.
                defs[kind] = Def(kind, f.Nom, f.Description, f.CoutBM, path, f.NiveauDeblocage);
                traps[kind] = BuildTrap(kind, f, path);
            }

            // Les obstacles destructibles et la tourelle-arbalète sont lus dans batiments/.
            foreach (var (path, f) in buildingFiles)
            {
                // The pillar id is refused before parsing. Only breakable obstacles and the
                // crossbow turret are accepted from this folder.
                if (f.Id == PillarId || !Kind(f.Id, path, out var kind)
                    || !ElementIds.IsBreakable(kind) && kind != ElementKind.CrossbowTurret)
                {
                    _errors.Add($"{path} : « {f.Id} » n'est pas un bâtiment connu (caisses, barricade, eboulis, tourelle-arbalete)."); continue;
                }
                // The definition is stored before the shape checks, so a faulty building still
                // counts as defined in the coverage check below.
                defs[kind] = Def(kind, f.Nom, f.Description, f.CoutBM, path, f.NiveauDeblocage);
                // A building has "pointsDeVie" exactly when it is breakable; the turret must not
                // have one and an obstacle must.
                Check(ElementIds.IsBreakable(kind) == f.PointsDeVie.HasValue, path,
                    "seuls les obstacles destructibles (caisses, barricade, eboulis) ont des " +
                    "« pointsDeVie » (et ils en ont besoin).");
                Check(ElementIds.IsBreakable(kind) || f.Matiere is null, path,
                    "seuls les obstacles destructibles ont une « matiere ».");
                // Breakable obstacles cost at least 1 and need positive hit points. If the value
                // is missing, 1 is stored after the error so construction can go on.
                if (ElementIds.IsBreakable(kind))
                {
                    Check(f.CoutBM >= 1, path, "un obstacle destructible coûte au moins 1 BM.");
                    Positive(f.PointsDeVie ?? 0, path, "pointsDeVie");
                    breakables[kind] = new BreakableStats(f.PointsDeVie ?? 1, Material(f.Matiere, path));
                }
                // The turret is stored as trap stats built from its "tir" block.
                if (kind == ElementKind.CrossbowTurret)
                {
                    if (f.Tir == null || !f.Rayon.HasValue)
                    {
                        // Without "tir" or "rayon" the turret gets no stats; its definition from
                        // above stays, so the error alone rejects the load.
                        _errors.Add($"{path} : une tourelle a besoin de « rayon » et « tir »."); continue;
                    }
                    // The same telegraph minimum applies to the turret's shot as to every attack.
                    Telegraph(f.Tir.Telegraphe, path, "tir.telegraphe");
                    Positive(f.Tir.Portee, path, "tir.portee");
                    Positive(f.Tir.VitesseProjectile, path, "tir.vitesseProjectile");
                    // Recharge becomes IdleTicks and the shot's telegraph becomes TelegraphTicks;
                    // "rayon" comes from the building file itself.
                    traps[kind] = new TrapStats
                    {
                        Damage = f.Tir.Degats,
                        TelegraphTicks = Ticks(f.Tir.Telegraphe, path, "tir.telegraphe"),
                        IdleTicks = Ticks(f.Tir.Recharge, path, "tir.recharge"),
                        Range = ToFix(f.Tir.Portee),
                        Radius = ToFix(f.Rayon!.Value),
                    };
                    // The projectile speed is a single content-wide value, so a second turret file
                    // would overwrite it.
                    content.TurretProjectileSpeed = ToFix(f.Tir.VitesseProjectile);
                }
            }

            // Every kind the code knows must be defined by some file, and the error is reported
            // against "contenu" as a whole.
            foreach (var kind in ElementIds.AllKinds)
                Check(defs.ContainsKey(kind), "contenu", $"aucun fichier ne définit « {ElementIds.Of(kind)} ».");

            // -- Monsters do not summon the same thing (doc 04 §8.3): a one-way cast, not a summon of summons.
            foreach (var (kind, m) in monsters)
            {
                // Summons go one level deep. The target must be a loaded monster, must not be the
                // summoner itself, and must not summon in turn: a necromancer calling a monster
                // that has its own invocation block fails.
                Check(m.SummonKind is not { } k || monsters.ContainsKey(k) && k != kind && !monsters[k].SummonKind.HasValue,
                    MonsterPath,
                    $"« {ElementIds.Of(kind)} » invoque un monstre inconnu, lui-même, ou un monstre qui invoque à son tour.");
            }

            // -- Le bâtiment de production, posé dans le château sans fichier propre.
            defs[ElementKind.ProductionBuilding] = new ElementDef(ElementKind.ProductionBuilding,
                "Bâtiment de production", "Produit pour le domaine tant qu'il est posé dans le château ; un pilleur peut le casser.",
                ElementCategory.Structure, 0, BlocksMovement: true, Rotatable: false, UnlockLevel: 1);

            // -- Le mini-boss, posé dans une salle qui contient un bâtiment de production.
            defs[ElementKind.MiniBoss] = new ElementDef(ElementKind.MiniBoss, "Mini-boss",
                "Boss intermédiaire, posé dans une salle qui contient un bâtiment de production.",
                ElementCategory.Monster, 0, BlocksMovement: false, Rotatable: true, UnlockLevel: 1);

            // Element definitions and stats are published now, because BuildRules and
            // BuildGuardian below read content.Monsters for boss summons.
            content.Elements = defs;
            content.Monsters = monsters;
            content.Traps = traps;
            content.Breakables = breakables;

            // -- Règles de construction, types de salles et Gardiens.
            content.Build = BuildRules(buildFile, roomFiles, bosses, effects, content);

            // -- Les mini-boss, lus dans mini-boss/ sur le modèle des fiches de boss.
            content.MiniBosses = BuildMiniBosses(ReadFolder<FicheBoss>("mini-boss"), effects, content);

            // -- Biome and hero.
            content.Biome = BuildBiome(biomeFiles, effects, content);
            // The default hero class builds the hero stats; every hero file is also used for
            // sounds and for the class availability check.
            content.Hero = BuildHero(heroFiles);
            content.HeroSounds = BuildHeroSounds(heroFiles);
            // Missing music rules give default music names.
            content.Music = BuildMusic(Read<ReglesMusiques>(MusicPath));

            // -- The progression law, then the content that depends on it.
            content.Progression = BuildProgression(Read<ReglesProgression>(ProgressionPath));

            // Unlock levels were first bounded at 200 by Def and BuildGuardian, because the real
            // maximum is only known now. This pass checks them against it, so an unlock at 80
            // fails with a maximum of 60.
            foreach (var def in defs.Values.Where(d => d.UnlockLevel > content.Progression.MaxLevel))
                _errors.Add($"« {ElementIds.Of(def.Kind)} » : « niveauDeblocage » {def.UnlockLevel} au-delà du niveau maximal ({content.Progression.MaxLevel}).");
            // Bosses and mini-bosses are held to the same maximum level.
            foreach (var guardian in content.Guardians.Values.Concat(content.MiniBosses.Values)
                                            .Where(g => g.UnlockLevel > content.Progression.MaxLevel))
                _errors.Add($"{BossesFolder}/ : « {guardian.Id} » : « niveauDeblocage » {guardian.UnlockLevel} " +
                            $"au-delà du niveau maximal ({content.Progression.MaxLevel}).");

            // -- Equipment, sets and runes.
            content.Inventory = BuildInventory(Read<ReglesInventaire>(InventoryPath));
            // Sets are built before items, because each item must name a known set.
            content.Sets = BuildSets(ReadFolder<FicheEnsemble>("ensembles"));
            (content.RuneColors, content.Runes) = BuildRunes(ReadFolder<FicheRune>("gemmes"), content.Progression);
            (content.ItemList, content.Items) = BuildItems(ReadFolder<FicheObjet>("objets"), content.Inventory,
                                                           content.Sets, content.Progression);

            // -- Classes, their talents and their spells.
            content.Classes = BuildClasses(Read<ReglesClasses>(ClassesPath), heroFiles);
            // The castle talent tree, whose effects carry a target element.
            content.CastleTalents = BuildTalents(Read<FicheTalentsChateau>("talents/chateau.json"));
            // A second castle-side tree read from its own file, built with zero base and per-level
            // points.
            content.CastleEncrage = BuildEncrage(Read<FicheCheminEncrage>("talents/encrage.json"));

            // -- The domain's buildings and their rules (ARMEMENT.md §3).
            (content.DomainBuildings, content.Domain) = BuildDomain(ReadFolder<FicheBatimentDomaine>("domaine"),
                                                                    Read<ReglesDomaine>(DomainPath), content.Progression);
            // Hero talent and power trees and spell kits are checked against the class list, so
            // classes must be built first; every class needs all three.
            content.HeroTalents = BuildHeroTalents(ReadFolder<FicheTalentsHeros>("talents/heros"), content.Classes);
            content.Kits = BuildKits(ReadFolder<FicheSorts>("sorts"), content.Classes, content.Progression);
            content.PowerTrees = BuildPowerTrees(ReadFolder<FicheArbrePouvoir>("talents/pouvoir"), content.Classes);

            // -- Cibles de personnalisation : un palier de 3 améliorations tous les 10 niveaux du château.
            var targetNames = content.Guardians.Values.Concat(content.MiniBosses.Values).DistinctBy(b => b.Id).ToDictionary(b => b.Id, b => b.Name);
            // The customizations are resolved against element names, the default Guardian's name
            // and the boss and mini-boss names.
            content.Customizations = BuildCustomizations(ReadFolder<FichePersonnalisation>("personnalisation"),
                                                         defs, content.Guardian, targetNames);
            // One tier of upgrades every 10 levels, using integer division: a maximum of 50 gives
            // 5 tiers, and 55 also gives 5.
            var tiers = content.Progression.MaxLevel / CastleModifiers.TierEvery;
            // Every placeable element that is neither a structure nor special needs a
            // customization file, and so does every boss and mini-boss id.
            var expected = defs.Keys.Where(k => ContentDb.CategoryOf(k) != ElementCategory.Structure && !ElementIds.IsSpecial(k))
                               .Select(ElementIds.Of).Concat(targetNames.Keys);
            // The file must exist and hold exactly the expected number of branches; with 5 tiers,
            // a file with 4 branches fails.
            foreach (var id in expected)
                Check(content.Customizations.TryGetValue(id, out var custom) && custom.Branches.Count == tiers,
                      CustomizationFolder + "/", $"« {id} » doit avoir {tiers} paliers d'améliorations (un tous les 10 niveaux jusqu'au niveau maximal).");
            // A boss id may not equal an element id or a reserved target word, or customization
            // targets would become ambiguous.
            foreach (var id in targetNames.Keys.Where(id => ElementIds.TryParse(id, out _) || id is RoomTarget or ExitTarget or GuardianTarget or MonstersTarget or TrapsTarget or AllTarget))
                _errors.Add($"{BossesFolder}/ ou {MiniBossesFolder}/ : l'identifiant « {id} » est déjà celui d'un élément ou d'une cible de personnalisation.");

            // -- Raid pacing and loot.
            content.Raid = BuildRaid(raidFile);
            // Missing raid, loot or AI rules fall back to default values.
            content.Loot = BuildLoot(lootFile);
            (content.BotProfiles, content.BotRunsPerProfile) = BuildBots(aiFile);

            // -- Library castles, cosmetics, campaigns and the starter castle.
            content.Library = BuildLibrary(libraryFiles, content.Build);
            (content.CosmeticList, content.Cosmetics, content.CosmeticRules) = BuildCosmetics(ReadFolder<FicheCosmetique>("cosmetiques"), Read<ReglesCosmetiques>(CosmeticsPath));
            // Campaigns come after the library, because each chapter must name a library castle.
            content.Campaigns = BuildCampaigns(ReadFolder<FicheCampagne>("campagnes"), content.Library);

            // The starter castle is assembled from the draft file, and an empty castle is used
            // when that file is missing.
            var starterCastle = new CastleData
            {
                Entrance = starterFile?.Entree ?? new EntranceData(),
                Rooms = starterFile?.Salles ?? [],
            };
            // Without a file, the template takes the name pattern shown here and level 1.
            content.Starter = new StarterTemplate(starterFile?.Nom ?? "Forteresse de {auteur}",
                starterFile?.Niveau ?? 1, starterCastle.EntranceOrDefault, starterCastle.Rooms);
            // Starter rooms must use free placement, with no q, r or direction coordinates.
            if (starterFile != null) CheckFreePlacement(StarterPath, starterFile.Salles);

            // The room-count and structure checks need room types, so they are skipped when no
            // room type was built.
            if (starterFile != null && content.Build.RoomTypes.Count > 0)
            {
                // The room ceiling depends on the draft's own level.
                var maxStart = content.Build.MaxRooms(starterFile.Niveau);
                // The count excludes the entrance and must be at least max(1, MinRooms) and at
                // most the level's ceiling.
                Check(starterFile.Salles.Count >= Math.Max(1, content.Build.MinRooms) && starterFile.Salles.Count <= maxStart,
                    StarterPath, $"un château de niveau {starterFile.Niveau} compte de {content.Build.MinRooms} à {maxStart} salles (entrée non comprise).");
                // Each structural problem found by CastleRules is reported against the starter
                // file.
                foreach (var issue in CastleRules.StructureIssues(starterCastle, content.Build.RoomTypes))
                    _errors.Add(StarterPath + " : " + issue);
            }

            // The content is returned even with errors recorded; Load decides whether to keep it.
            return content;
        }

        /// <summary>
        /// Parses an element id. An unknown id is reported with the full list of known ids, so a
        /// typo shows the valid choices.
        /// </summary>
        private bool Kind(string id, string path, out ElementKind kind)
        {
            if (ElementIds.TryParse(id, out kind)) return true;
            _errors.Add($"{path} : identifiant « {id} » inconnu. Le comportement d'un nouvel élément doit d'abord être programmé ; " +
                        $"identifiants existants : {string.Join(", ", ElementIds.AllKinds.Select(ElementIds.Of))}.");
            return false;
        }

        /// <summary>
        /// Builds an element definition. Cost must not be negative and the unlock level must be 1
        /// to 200, pending the stricter check after progression.
        /// </summary>
        private ElementDef Def(ElementKind kind, string name, string description, int cost, string path, int unlock)
        {
            Check(cost >= 0, path, "« coutBM » ne peut pas être négatif.");
            Check(unlock is >= 1 and <= 200, path, "« niveauDeblocage » : de 1 au niveau maximal du château.");
            // BlocksMovement and Rotatable come from the kind itself, not from the file, so editing
            // JSON cannot change them.
            return new ElementDef(kind, name, description, ContentDb.CategoryOf(kind), cost,
                BlocksMovement: ElementIds.IsBreakable(kind) || kind is ElementKind.Flamethrower or ElementKind.CrossbowTurret
                    or ElementKind.Mortar or ElementKind.FrostTower or ElementKind.LightningTower or ElementKind.DartLauncher,
                Rotatable: kind is ElementKind.Flamethrower or ElementKind.PendulumBlade or ElementKind.DartLauncher
                             || ContentDb.CategoryOf(kind) == ElementCategory.Monster,
                UnlockLevel: unlock);
        }

        /// <summary>
        /// Ability blocks are tied to kinds in both directions. A priest must have "soinPourcent"
        /// and no one else may, and the same holds for the berserker's rage and the necromancer's
        /// invocation.
        /// </summary>
        private void BuildMonsterAbilities(ElementKind kind, FicheMonstre m, MonsterStats stats, string path)
        {
            Check((m.Attaque.SoinPourcent != null) == (kind == ElementKind.Priest), path,
                "seul le prêtre gobelin a « attaque.soinPourcent » (et il en a besoin).");
            Check((m.Rage != null) == (kind == ElementKind.Berserker), path,
                "seul le berserker a un bloc « rage » (et il en a besoin).");
            Check((m.Invocation != null) == (kind == ElementKind.Necromancer), path,
                "seul le nécromancien a un bloc « invocation » (et il en a besoin).");
            // The three ranged kinds need a preferred distance; the archer and the necromancer
            // also need a projectile speed.
            Check(kind is not (ElementKind.GoblinArcher or ElementKind.Pyromancer or ElementKind.Necromancer)
                    || m.DistancePreferee != null, path, "un tireur a une « distancePreferee ».");
            Check(kind is not (ElementKind.GoblinArcher or ElementKind.Necromancer) || m.Attaque.VitesseProjectile != null,
                path, "ce tireur a une « attaque.vitesseProjectile ».");
            // A sacrificing monster is a melee explosion with a positive impact radius and no
            // shot, heal or invocation.
            Check(!m.Attaque.Sacrifice || m.DistancePreferee == null && m.Attaque.VitesseProjectile == null
                    && m.Attaque.SoinPourcent == null && m.Invocation == null && m.Attaque.RayonImpact > 0, path,
                "« attaque.sacrifice » : une explosion au corps à corps (« rayonImpact » positif), sans tir, soin ni invocation.");
            stats.Sacrifice = m.Attaque.Sacrifice;

            // The heal percentage must be 1 to 100.
            if (m.Attaque.SoinPourcent is { } heal)
            {
                Check(heal is > 0 and <= 100, path, "« attaque.soinPourcent » : de 1 à 100.");
                stats.HealPercent = heal;
            }
            // Rage starts below a health threshold of 1 to 99 % and adds 0 to 200 % speed and
            // damage.
            if (m.Rage is { } rage)
            {
                Check(rage.SeuilPourcentPV is > 0 and < 100, path, "« rage.seuilPourcentPV » : de 1 à 99.");
                Check(rage.VitessePourcent is >= 0 and <= 200 && rage.DegatsPourcent is >= 0 and <= 200, path,
                    "« rage » : bonus de 0 à 200 %.");
                stats.RageThresholdPercent = rage.SeuilPourcentPV;
                stats.RageSpeedPercent = rage.VitessePourcent;
                stats.RageDamagePercent = rage.DegatsPourcent;
            }
            // An invocation names a monster kind; a name that does not parse, or that is not a
            // monster, is reported.
            if (m.Invocation is { } inv)
            {
                if (!ElementIds.TryParse(inv.Monstre, out var summoned) || ContentDb.CategoryOf(summoned) != ElementCategory.Monster)
                    _errors.Add($"{path} : « invocation.monstre » : « {inv.Monstre} » n'est pas un monstre.");
                // The bounds tie together: 2 per cast, 4 alive at once and 10 in total pass, while
                // 3 per cast with only 2 alive fails.
                Check(inv.Nombre is >= 1 and <= 4 && inv.MaxEnVie >= inv.Nombre && inv.MaxEnVie <= 8
                      && inv.Total >= inv.Nombre && inv.Total <= 20, path,
                    "« invocation » : 1 ≤ nombre ≤ 4, nombre ≤ maxEnVie ≤ 8, nombre ≤ total ≤ 20.");
                Telegraph(inv.Telegraphe, path, "invocation.telegraphe");
                stats.SummonKind = summoned;
                stats.SummonCount = inv.Nombre;
                stats.SummonMaxAlive = inv.MaxEnVie;
                stats.SummonTotal = inv.Total;
                // Telegraph and recharge become ticks of at least one each.
                stats.SummonTelegraphTicks = Ticks(inv.Telegraphe, path, "invocation.telegraphe");
                stats.SummonCooldownTicks = Ticks(inv.Recharge, path, "invocation.recharge");
            }
        }

        /// <summary>
        /// Shared by monsters and bosses. It validates the body and attack and returns stats whose
        /// decimals are converted to Fix and whose seconds are converted to ticks.
        /// </summary>
        private MonsterStats BuildMonster(int hp, decimal radius, decimal speed, AttaqueMonstre a, decimal? preferred, decimal? sight, string path)
        {
            // The attack's own range stays in TriggerRange (d08 §2.7); the sight only limits how far the
            // monster notices. Optional field: absent, Sight is 0.
            // TRADUCTION : la portée d'attaque garde TriggerRange, la vue la borne à part (d08 §2.7).
            // Champ optionnel : absent, Sight vaut 0.
            Check(sight is null or (> 0 and <= 30), path, "« vue » : de 0 à 30 cases (0 exclu).");
            // Hit points, radius, speed and attack range must be strictly positive, while damage
            // may be zero.
            Positive(hp, path, "pointsDeVie");
            Positive(radius, path, "rayon");
            Positive(speed, path, "vitesse");
            Positive(a.Portee, path, "attaque.portee");
            Check(a.Degats >= 0, path, "« attaque.degats » ne peut pas être négatif.");
            Telegraph(a.Telegraphe, path, "attaque.telegraphe");
            // A monster is ranged only when it has a preferred distance; bosses pass null here, so
            // they are never ranged.
            var ranged = preferred.HasValue;
            // A projectile speed is only checked when present; when absent it becomes 0 below.
            if (a.VitesseProjectile is { } proj) Positive(proj, path, "attaque.vitesseProjectile");
            // ToFix truncates toward zero after scaling by 65536, so a radius of 0.4 becomes raw
            // 26214 (26214.4 truncated).
            return new MonsterStats
            {
                MaxHp = hp,
                Radius = ToFix(radius),
                Speed = ToFix(speed),
                Damage = a.Degats,
                TriggerRange = ToFix(a.Portee),
                HitOffset = ToFix(a.DecalageImpact),
                HitRadius = ToFix(a.RayonImpact),
                WindupTicks = Ticks(a.Telegraphe, path, "attaque.telegraphe"),
                RecoverTicks = Ticks(a.Recuperation, path, "attaque.recuperation"),
                CooldownTicks = Ticks(a.Recharge, path, "attaque.recharge"),
                Ranged = ranged,
                ProjectileSpeed = ToFix(a.VitesseProjectile ?? 0),
                PreferredDistance = ToFix(preferred ?? 0),
                Sight = ToFix(sight ?? 0),
            };
        }

        /// <summary>
        /// Builds the dark knight's charge. A missing block is reported and empty stats are
        /// returned, so the build goes on and the load still fails.
        /// </summary>
        private KnightChargeStats BuildKnightCharge(ChargeMonstre? c, string path)
        {
            if (c == null)
            {
                _errors.Add($"{path} : le chevalier noir a besoin d'un bloc « charge ».");
                return new KnightChargeStats();
            }
            Telegraph(c.Telegraphe, path, "charge.telegraphe");
            Positive(c.Vitesse, path, "charge.vitesse");
            // The charge needs a real distance window, with the minimum strictly below the
            // maximum.
            Check(c.PorteeMin < c.PorteeMax, path, "« charge.porteeMin » doit être inférieure à « charge.porteeMax ».");
            return new KnightChargeStats
            {
                WindupTicks = Ticks(c.Telegraphe, path, "charge.telegraphe"),
                Ticks = Ticks(c.Duree, path, "charge.duree"),
                CooldownTicks = Ticks(c.Recharge, path, "charge.recharge"),
                Damage = c.Degats,
                Speed = ToFix(c.Vitesse),
                MinRange = ToFix(c.PorteeMin),
                MaxRange = ToFix(c.PorteeMax),
            };
        }

        /// <summary>
        /// Builds one trap's stats. Each kind reads only its own fields through D and R, which
        /// report a missing required field and return a fallback.
        /// </summary>
        private TrapStats BuildTrap(ElementKind kind, FichePiege t, string path)
        {
            // Every trap needs a telegraph. When it is missing, 1 s is used for the checks below
            // so only this error is added.
            Check(t.Telegraphe != null, path, "« telegraphe » est obligatoire (règle de lisibilité, doc 04 §6.3).");
            Telegraph(t.Telegraphe ?? 1, path, "telegraphe");
            var stats = new TrapStats { TelegraphTicks = Ticks(t.Telegraphe ?? 1, path, "telegraphe") };

            // Each case fills only the fields its kind uses; fields it leaves unset keep their
            // default values.
            switch (kind)
            {
                case ElementKind.Spikes:
                    stats.Damage = D(t.Degats, "degats", path);
                    stats.ActiveTicks = Ticks(R(t.Duree, "duree", path), path, "duree");
                    stats.IdleTicks = Ticks(R(t.Rearmement, "rearmement", path), path, "rearmement");
                    break;

                case ElementKind.Flamethrower:
                    stats.Damage = D(t.DegatsParSeconde, "degatsParSeconde", path);
                    stats.ActiveTicks = Ticks(R(t.Duree, "duree", path), path, "duree");
                    stats.IdleTicks = Ticks(R(t.Pause, "pause", path), path, "pause");
                    // The flame range is truncated to whole cells before conversion. The range
                    // check below accepts 3.7, which is then stored as 3.
                    stats.Range = ToFix(decimal.Truncate(R(t.Portee, "portee", path)));
                    Check(t.Portee is >= 1 and <= 8, path, "« portee » d'un lance-flammes : de 1 à 8 cases entières.");
                    stats.Radius = ToFix(R(t.Largeur, "largeur", path));
                    break;

                case ElementKind.LavaFlow:
                    stats.Damage = D(t.DegatsParSeconde, "degatsParSeconde", path);
                    stats.ActiveTicks = Ticks(R(t.Duree, "duree", path), path, "duree");
                    stats.IdleTicks = Ticks(R(t.Pause, "pause", path), path, "pause");
                    break;

                case ElementKind.ExplosiveRune:
                    stats.Damage = D(t.Degats, "degats", path);
                    stats.Range = ToFix(R(t.RayonDeclenchement, "rayonDeclenchement", path));
                    stats.Radius = ToFix(R(t.RayonExplosion, "rayonExplosion", path));
                    // Trigger and blast radii are separate fields, and the blast is limited to 4
                    // cells.
                    Check(t.RayonExplosion is > 0 and <= 4, path, "« rayonExplosion » : de 0 à 4 cases.");
                    break;

                case ElementKind.PendulumBlade:
                    stats.Damage = D(t.Degats, "degats", path);
                    stats.ActiveTicks = Ticks(R(t.Duree, "duree", path), path, "duree");
                    stats.IdleTicks = Ticks(R(t.Pause, "pause", path), path, "pause");
                    stats.Range = ToFix(decimal.Truncate(R(t.Portee, "portee", path)));
                    Check(t.Portee is >= 1 and <= 4, path, "« portee » d'une lame : de 1 à 4 cases entières de chaque côté.");
                    stats.Radius = ToFix(R(t.Largeur, "largeur", path));
                    break;

                case ElementKind.Mortar:
                    stats.Damage = D(t.Degats, "degats", path);
                    stats.IdleTicks = Ticks(R(t.Rearmement, "rearmement", path), path, "rearmement");
                    stats.Range = ToFix(R(t.Portee, "portee", path));
                    stats.Radius = ToFix(R(t.RayonExplosion, "rayonExplosion", path));
                    Check(t.RayonExplosion is > 0 and <= 3, path, "« rayonExplosion » d'un mortier : de 0 à 3 cases.");
                    Check(t.Portee is > 0 and <= 16, path, "« portee » d'un mortier : de 0 à 16 cases.");
                    break;

                case ElementKind.FrostTower:
                    stats.Damage = D(t.Degats, "degats", path);
                    stats.IdleTicks = Ticks(R(t.Rearmement, "rearmement", path), path, "rearmement");
                    stats.ActiveTicks = Ticks(R(t.Duree, "duree", path), path, "duree");
                    stats.Range = ToFix(R(t.Portee, "portee", path));
                    stats.SlowPercent = D(t.RalentissementPourcent, "ralentissementPourcent", path);
                    // The frost slow lasts exactly as long as the active phase.
                    stats.SlowTicks = stats.ActiveTicks;
                    Check(t.Portee is > 0 and <= 5, path, "« portee » d'une tour de givre : de 0 à 5 cases.");
                    break;

                // The alarm plate has no damage field, so its damage stays 0.
                case ElementKind.AlarmPlate:
                    stats.IdleTicks = Ticks(R(t.Rearmement, "rearmement", path), path, "rearmement");
                    stats.Range = ToFix(R(t.Portee, "portee", path));
                    Check(t.Portee is > 0 and <= 20, path, "« portee » d'une plaque d'alarme : de 0 à 20 cases.");
                    break;

                case ElementKind.LightningTower:
                    stats.Damage = D(t.Degats, "degats", path);
                    stats.IdleTicks = Ticks(R(t.Rearmement, "rearmement", path), path, "rearmement");
                    stats.Range = ToFix(R(t.Portee, "portee", path));
                    stats.Radius = ToFix(R(t.Largeur, "largeur", path));
                    Check(t.Portee is > 0 and <= 12, path, "« portee » d'une tour de foudre : de 0 à 12 cases.");
                    break;

                case ElementKind.SteelJaw:
                    stats.Damage = D(t.Degats, "degats", path);
                    stats.ActiveTicks = Ticks(R(t.Duree, "duree", path), path, "duree");
                    stats.IdleTicks = Ticks(R(t.Rearmement, "rearmement", path), path, "rearmement");
                    stats.SlowPercent = D(t.RalentissementPourcent, "ralentissementPourcent", path);
                    stats.SlowTicks = Ticks(R(t.DureeRalentissement, "dureeRalentissement", path), path, "dureeRalentissement");
                    break;

                case ElementKind.DartLauncher:
                    stats.Damage = D(t.Degats, "degats", path);
                    stats.IdleTicks = Ticks(R(t.Pause, "pause", path), path, "pause");
                    stats.Range = ToFix(decimal.Truncate(R(t.Portee, "portee", path)));
                    stats.ProjectileSpeed = ToFix(R(t.VitesseProjectile, "vitesseProjectile", path));
                    Check(t.Portee is >= 1 and <= 12, path, "« portee » d'un lance-dards : de 1 à 12 cases entières.");
                    Check(t.VitesseProjectile is >= 2 and <= 30, path, "« vitesseProjectile » : de 2 à 30 cases par seconde.");
                    break;

                case ElementKind.GasVent:
                    stats.Damage = D(t.DegatsParSeconde, "degatsParSeconde", path);
                    stats.ActiveTicks = Ticks(R(t.Duree, "duree", path), path, "duree");
                    stats.IdleTicks = Ticks(R(t.Rearmement, "rearmement", path), path, "rearmement");
                    stats.Radius = ToFix(R(t.Rayon, "rayon", path));
                    Check(t.Rayon is > 0 and <= 3, path, "« rayon » d'une bouche à gaz : de 0 à 3 cases.");
                    break;

                case ElementKind.Brambles:
                    stats.Damage = D(t.DegatsParSeconde, "degatsParSeconde", path);
                    // The bramble radius is truncated, and the check below admits only 0, 1 or 2
                    // exactly.
                    stats.Range = ToFix(decimal.Truncate(R(t.Rayon, "rayon", path)));
                    stats.SlowPercent = D(t.RalentissementPourcent, "ralentissementPourcent", path);
                    stats.SlowTicks = Ticks(R(t.DureeRalentissement, "dureeRalentissement", path), path, "dureeRalentissement");
                    Check(t.Rayon is 0m or 1m or 2m, path, "« rayon » des ronces : 0, 1 ou 2 cases autour de la leur.");
                    break;

                // The turret never reaches this switch, because the trap loop rejects it; its
                // stats are built from the building files.
                case ElementKind.CrossbowTurret:
                    break;
            }

            // Fields belonging to other kinds are refused: a slow percentage is allowed only on
            // frost, jaw and brambles, and it must be 0 to 80.
            Check(kind is ElementKind.FrostTower or ElementKind.SteelJaw or ElementKind.Brambles
                  || t.RalentissementPourcent is null,
                path, "seuls la tour de givre, la mâchoire et les ronces ont un « ralentissementPourcent ».");
            Check(t.RalentissementPourcent is null or >= 0 and <= 80, path, "« ralentissementPourcent » : de 0 à 80.");
            // A separate slow duration exists only for the jaw and the brambles, since frost
            // reuses "duree".
            Check(kind is ElementKind.SteelJaw or ElementKind.Brambles || t.DureeRalentissement is null, path,
                "seules la mâchoire et les ronces ont une « dureeRalentissement » (la tour de givre utilise « duree »).");
            Check(kind is ElementKind.GasVent or ElementKind.Brambles || t.Rayon is null, path,
                "seules la bouche à gaz et les ronces ont un « rayon ».");
            Check(kind is ElementKind.DartLauncher || t.VitesseProjectile is null, path,
                "seul le lance-dards a une « vitesseProjectile ».");
            // Damage read through D must not be negative, whatever the kind.
            Check(stats.Damage >= 0, path, "les dégâts ne peuvent pas être négatifs.");
            return stats;
        }

        /// <summary>
        /// The glue comes from the effect with id "glu". When it is missing, the error is recorded
        /// and an empty effect is returned.
        /// </summary>
        private GlueEffect BuildGlue(Dictionary<string, (string Path, FicheEffet Value)> effects)
        {
            if (!effects.TryGetValue("glu", out var glue)) { _errors.Add($"{EffectsFolder}/ : l'effet « glu » est manquant."); return new GlueEffect(); }
            // A missing slow percentage fails this range test, because null matches no range.
            Check(glue.Value.RalentissementPourcent is >= 0 and <= 100, glue.Path, "« ralentissementPourcent » : de 0 à 100.");
            return new GlueEffect
            {
                Name = glue.Value.Nom,
                DurationTicks = Ticks(glue.Value.Duree ?? 0, glue.Path, "duree"),
                SlowPercent = glue.Value.RalentissementPourcent ?? 0,
            };
        }

        /// <summary>
        /// Builds the falling effect a boss rain drops. An unknown effect id is reported against
        /// the boss file and yields null, so the boss gets no rain.
        /// </summary>
        private EmberEffect? BuildFalling(Dictionary<string, (string Path, FicheEffet Value)> effects, string id, string from)
        {
            if (!effects.TryGetValue(id, out var f)) { _errors.Add($"{from} : l'effet « {id} » n'existe pas dans {EffectsFolder}/."); return null; }
            // A falling effect needs telegraph, radius and damage. The zero fallbacks below then
            // add their own range errors, but the load is rejected either way.
            Check(f.Value.Telegraphe != null && f.Value.Rayon != null && f.Value.Degats != null, f.Path,
                "un effet qui tombe en pluie a « telegraphe », « rayon » et « degats ».");
            Telegraph(f.Value.Telegraphe ?? 0, f.Path, "telegraphe");
            Positive(f.Value.Rayon ?? 0, f.Path, "rayon");
            Check((f.Value.Degats ?? 0) >= 0, f.Path, "« degats » ne peut pas être négatif.");
            // The active duration defaults to 0.2 s, which is 6 ticks, when the effect has none.
            return new EmberEffect
            {
                Name = f.Value.Nom,
                Damage = f.Value.Degats ?? 0,
                Radius = ToFix(f.Value.Rayon ?? 0),
                TelegraphTicks = Ticks(f.Value.Telegraphe ?? 0, f.Path, "telegraphe"),
                ActiveTicks = Ticks(f.Value.Duree ?? 0.2m, f.Path, "duree"),
            };
        }

        /// <summary>
        /// Builds the castle rules and room types, then the Guardians. It runs after the monsters
        /// are published, because boss summons look them up.
        /// </summary>
        private BuildRules BuildRules(ReglesChateau? build, Dictionary<string, (string Path, FicheSalle Value)> rooms,
                                      Dictionary<string, (string Path, FicheBoss Value)> bosses,
                                      Dictionary<string, (string Path, FicheEffet Value)> effects, GameContent content)
        {
            var rules = new BuildRules();
            // Without the rules file, the defaults of BuildRules stay in place.
            if (build != null)
            {
                Check(build.Budget.Base > 0 && build.Budget.ParNiveau >= 0, CastlePath,
                    "« budget » : « base » positive, « parNiveau » positif ou nul.");
                rules.BudgetBase = build.Budget.Base;
                rules.BudgetPerLevel = build.Budget.ParNiveau;
                rules.MinRooms = build.SallesMin;
                rules.RoomsBase = build.Salles.Base;
                rules.RoomsEvery = build.Salles.TousLesNiveaux;
                Check(build.Essence.ParTentative >= 0 && build.Essence.ParMortDAttaquant >= 0, CastlePath,
                    "« essence » : valeurs positives ou nulles.");
                rules.EssencePerAttempt = build.Essence.ParTentative;
                rules.EssencePerDeath = build.Essence.ParMortDAttaquant;
                rules.Events = BuildEventRules(build.Evenements);
                // This runs after the room fields above are set, because MaxRooms reads them. A
                // castle at level 50 may not exceed 30 rooms, not counting the entrance and the
                // vault.
                Check(build.SallesMin >= 1 && build.Salles.Base >= build.SallesMin && build.Salles.TousLesNiveaux >= 0
                      && rules.MaxRooms(50) <= CastleLayout.MaxRoomsCap, CastlePath,
                    "« sallesMin » vaut au moins 1, « salles.base » au moins « sallesMin », " +
                    "« salles.tousLesNiveaux » 0 ou plus, et un château n'a jamais plus de 30 salles " +
                    "(entrée et salle des coffres non comprises).");
            }

            var types = new Dictionary<string, RoomType>();
            string? forcedBoss = null;
            // Rooms are visited by "ordre" and then by id, so the order of Buildable and the first
            // exit room seen are always the same.
            foreach (var (path, f) in rooms.Values.OrderBy(v => v.Value.Ordre).ThenBy(v => v.Value.Id, StringComparer.Ordinal))
            {
                // "genre" chooses the room kind; any other value is reported and the room is
                // skipped.
                RoomKind? genre = f.Genre switch
                {
                    "salle" => RoomKind.Room,
                    "sortie" => RoomKind.Exit,
                    "entree" => RoomKind.Entrance,
                    "coffres" => RoomKind.Vault,
                    _ => null,
                };
                if (genre is not { } kind) { _errors.Add($"{path} : « genre » vaut « salle », « sortie », « entree » ou « coffres » (valeur : « {f.Genre} »)."); continue; }
                // ParsePlan reports its own error text; when it returns null the room is skipped.
                var plan = RoomType.ParsePlan(f.Plan, out var planError);
                if (plan == null) { _errors.Add($"{path} : {planError}"); continue; }

                var type = new RoomType
                {
                    Id = f.Id,
                    Name = f.Nom,
                    Description = f.Description,
                    Kind = kind,
                    UnlockLevel = f.NiveauDeblocage,
                    Passages = f.Passages.Distinct().ToList(),
                    ExitSide = f.Sortie ?? 0,
                    Plan = plan,
                };
                Check(type.Passages.Count > 0, path, "il faut au moins un passage.");
                Check(f.NiveauDeblocage is >= 1 and <= 200, path, "« niveauDeblocage » : de 1 au niveau maximal du château.");
                // Only ordinary rooms may unlock later; every other kind must unlock at level 1.
                Check(kind == RoomKind.Room || f.NiveauDeblocage == 1, path,
                    "seules les salles ordinaires ont un « niveauDeblocage » (les autres sont là dès le niveau 1).");
                Check(kind is RoomKind.Exit or RoomKind.Vault || f.Sortie == null, path,
                    "seules une salle de sortie et la salle des coffres ont une « sortie ».");
                Check(kind == RoomKind.Exit || f.Gardien == null, path, "seule une salle de sortie a un « gardien ».");

                // Plan markers: 'D' is the hero's start, 'G' the Guardian's cell and 'C' a chest,
                // as the messages below state.
                var entries = plan.Where(kv => kv.Value == 'D').Select(kv => kv.Key).ToList();
                var guards = plan.Where(kv => kv.Value == 'G').Select(kv => kv.Key).ToList();
                // The entrance has exactly one 'D' and other kinds have none; in the same way, an
                // exit room has exactly one 'G'.
                Check(kind == RoomKind.Entrance ? entries.Count == 1 : entries.Count == 0, path,
                    kind == RoomKind.Entrance ? "le plan de l'entrée a exactement une case « D » (départ du héros)."
                                              : "seule l'entrée a une case « D ».");
                Check(kind == RoomKind.Exit ? guards.Count == 1 : guards.Count == 0, path,
                    kind == RoomKind.Exit ? "le plan d'une salle de sortie a exactement une case « G » (Gardien)."
                                          : "seule une salle de sortie a une case « G ».");
                // Start and Guardian cells are stored only when there is exactly one, so a faulty
                // plan leaves them at their defaults.
                if (entries.Count == 1) type.Spawn = entries[0];
                if (guards.Count == 1) type.GuardianCell = guards[0];
                var caches = plan.Count(kv => kv.Value == 'C');
                Check(kind == RoomKind.Vault ? caches >= 1 : caches == 0, path,
                    kind == RoomKind.Vault ? "le plan de la salle des coffres a au moins une case « C » (coffre)."
                                           : "seule la salle des coffres a des cases « C ».");
                // The vault has one passage, and a separate exit side that is not a passage.
                if (kind == RoomKind.Vault)
                {
                    Check(type.Passages.Count == 1, path,
                        "la salle des coffres a un seul passage : celui qui la relie à la porte du donjon.");
                    Check(f.Sortie is not null && !type.HasPassage(f.Sortie.Value), path,
                        "la salle des coffres a un côté « sortie » (la porte de sortie), qui n'est pas un passage.");
                }
                // Every exit room must name the same Guardian. The first exit room in sorted order
                // sets it and later ones are compared against it.
                if (kind == RoomKind.Exit)
                {
                    Check(f.Sortie is not null && !type.HasPassage(f.Sortie.Value), path,
                        "une salle de sortie a un côté « sortie » (la porte du donjon), qui n'est pas un passage.");
                    if (f.Gardien == null) _errors.Add($"{path} : « gardien » est obligatoire dans une salle de sortie.");
                    else
                    {
                        Check(forcedBoss == null || forcedBoss == f.Gardien.Boss, path, "toutes les salles de sortie ont le même Gardien.");
                        forcedBoss ??= f.Gardien.Boss;
                    }
                    // The Guardian's cell must lie outside every entry zone of the room.
                    Check(type.Plan.Where(kv => kv.Value == 'G').All(kv => !type.IsEntryZone(kv.Key)), path,
                        "le Gardien doit être hors des zones d'entrée.");
                }
                // Doors and connectivity are checked for each room after its kind-specific checks.
                CheckRoomPlan(type, path);
                // A duplicate id is reported and the first room with that id is kept.
                Check(types.TryAdd(type.Id, type), path, $"le type de salle « {type.Id} » existe déjà.");
            }
            // Four ids must exist with the right kinds ("salle", "salle-de-sortie", "entree",
            // "salle-des-coffres"), with exactly one entrance and one vault.
            Check(types.TryGetValue("salle", out var room) && room.Kind == RoomKind.Room, SalleFolder + "/", "il faut un type de salle « salle » (genre « salle »).");
            Check(types.TryGetValue("salle-de-sortie", out var exitRoom) && exitRoom.Kind == RoomKind.Exit, SalleFolder + "/", "il faut un type « salle-de-sortie » (genre « sortie »).");
            Check(types.TryGetValue("entree", out var entry) && entry.Kind == RoomKind.Entrance, SalleFolder + "/", "il faut un type « entree » (genre « entree »).");
            Check(types.Values.Count(t => t.Kind == RoomKind.Entrance) == 1, SalleFolder + "/", "il y a une seule entrée.");
            Check(types.TryGetValue("salle-des-coffres", out var vault) && vault.Kind == RoomKind.Vault, SalleFolder + "/", "il faut un type « salle-des-coffres » (genre « coffres »).");
            Check(types.Values.Count(t => t.Kind == RoomKind.Vault) == 1, SalleFolder + "/", "il y a une seule salle des coffres.");

            rules.RoomTypes = types;
            // Buildable lists ordinary rooms first and then exit rooms, each group in the sorted
            // order above.
            rules.Buildable = types.Values.Where(t => t.Kind == RoomKind.Room).Concat(types.Values.Where(t => t.Kind == RoomKind.Exit)).ToList();

            // Les Gardiens, un par fiche de boss/, indexés par « id ».
            var guardians = new Dictionary<string, GuardianDef>();
            // Each boss file becomes a Guardian keyed by its id. They are stored on content before
            // the mini-bosses, which must not reuse these ids.
            foreach (var (path, b) in bosses.Values)
                guardians[b.Id] = BuildGuardian(path, b, effects, content);
            content.Guardians = guardians;
            // The Guardian named by the exit rooms must exist and unlock at level 1; it becomes
            // the default Guardian.
            if (forcedBoss != null)
            {
                if (!guardians.TryGetValue(forcedBoss, out var defaultGuardian))
                    _errors.Add($"{SalleFolder}/ : le boss « {forcedBoss} » n'existe pas dans {BossesFolder}/.");
                else
                {
                    Check(defaultGuardian.UnlockLevel == 1, $"{BossesFolder}/{defaultGuardian.Id}.json",
                          "le Gardien par défaut (« gardien.boss » de la salle de sortie) se débloque au niveau 1.");
                    content.Guardian = defaultGuardian;
                }
            }
            // An empty Guardian is stored when none was found, so later steps can still read its
            // name and stats.
            content.Guardian ??= new GuardianDef { Stats = new MonsterStats() };

            return rules;
        }

        /// <summary>The dungeon events of chateau.json: caps, prices per action and the ranges of the
        /// draws. Each range keeps min ≤ max; durations in seconds, the summon telegraph in ticks.</summary>
        private EventRules BuildEventRules(ReglesEvenements e)
        {
            Check(e.MaxParSalle >= 1 && e.MaxParChateau >= e.MaxParSalle, CastlePath,
                "« evenements » : 1 ≤ « maxParSalle » ≤ « maxParChateau ».");
            Check(e.CoutBM.Values.All(c => c >= 0) && e.InvocationsMax >= 0, CastlePath,
                "« evenements » : « coutBM » et « invocationsMax » positifs ou nuls.");
            foreach (var (name, range) in new[] { ("dureeVerrouillage", e.DureeVerrouillage), ("delai", e.Delai),
                                                  ("pvPourcent", e.PvPourcent), ("morts", e.Morts) })
                Check(range.Min >= 0 && range.Max >= range.Min, CastlePath, $"« evenements.{name} » : 0 ≤ min ≤ max.");
            Telegraph(e.TelegrapheInvocation, CastlePath, "evenements.telegrapheInvocation");
            return new EventRules
            {
                MaxPerCastle = e.MaxParChateau,
                MaxPerRoom = e.MaxParSalle,
                Costs = new Dictionary<string, int>(e.CoutBM),
                MaxSummons = e.InvocationsMax,
                SummonTelegraphTicks = Ticks(e.TelegrapheInvocation, CastlePath, "evenements.telegrapheInvocation"),
                LockMinSeconds = e.DureeVerrouillage.Min, LockMaxSeconds = e.DureeVerrouillage.Max,
                DelayMinSeconds = e.Delai.Min, DelayMaxSeconds = e.Delai.Max,
                HpMinPercent = e.PvPourcent.Min, HpMaxPercent = e.PvPourcent.Max,
                DeathsMin = e.Morts.Min, DeathsMax = e.Morts.Max,
            };
        }

        /// <summary>The floor constraints of one plan: every door must have floor in front of it, and the
        /// floor must connect the doors, the hero's start and the Guardian.</summary>
        private void CheckRoomPlan(RoomType type, string path)
        {
            // The doors are the passages, plus the exit side for exit and vault rooms.
            var doorSides = type.Passages.ToList();
            if (type.Kind is RoomKind.Exit or RoomKind.Vault) doorSides.Add(type.ExitSide);

            // Chaque porte doit laisser du sol sur les cases intérieures qui la touchent.
            var neighbours = new List<(Hex Cell, string Label)>();
            foreach (var side in doorSides.Distinct())
            {
                // The interior cells touching each door cell; every one of them must be floor.
                var inside = RoomShape.DoorCells(side).SelectMany(d => HexDirs.All.Select(d.Neighbor))
                                      .Where(RoomShape.IsInterior).Distinct().ToList();
                foreach (var cell in inside)
                    Check(type.IsFloor(cell), path, $"le plan doit laisser du sol devant le passage {Sides.Id(side)} (case {cell}).");
                // The first of those cells stands for the door in the connectivity test.
                if (inside.Count > 0) neighbours.Add((inside[0], "le passage " + Sides.Id(side)));
            }
            // The hero's start (entrance) and the Guardian's cell (exit room) also have to be
            // reachable.
            if (type.Kind == RoomKind.Entrance) neighbours.Add((type.Spawn, "le départ du héros"));
            if (type.Kind == RoomKind.Exit) neighbours.Add((type.GuardianCell, "le Gardien"));

            // With nothing to connect, or a first point that is not floor, the search is skipped;
            // in the second case the missing floor is already reported.
            if (neighbours.Count == 0 || !type.IsFloor(neighbours[0].Cell)) return;
            // A breadth-first search over floor cells, starting from the first point and moving in
            // all six hex directions.
            var reached = new HashSet<Hex> { neighbours[0].Cell };
            var queue = new Queue<Hex>(reached);
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                foreach (var dir in HexDirs.All)
                {
                    var next = cell.Neighbor(dir);
                    if (type.IsFloor(next) && reached.Add(next)) queue.Enqueue(next);
                }
            }
            // Every point must be reached from the first: a passage cut off by walls fails with
            // both points named in the message.
            foreach (var (cell, label) in neighbours)
                Check(reached.Contains(cell), path, $"le sol du plan ne relie pas {label} à {neighbours[0].Label}.");
        }

        /// <summary>
        /// Les mini-boss, lus comme des fiches de boss/ : un identifiant distinct de tout boss et un coût en BM.
        /// </summary>
        private Dictionary<string, GuardianDef> BuildMiniBosses(List<(string Path, FicheBoss Value)> files,
            Dictionary<string, (string Path, FicheEffet Value)> effects, GameContent content)
        {
            // Mini-bosses use the boss file format and the same construction, plus a cost.
            var miniBosses = new Dictionary<string, GuardianDef>();
            foreach (var (path, f) in files)
            {
                // Ids must differ from every boss and every other mini-boss; content.Guardians is
                // already filled by BuildRules.
                Check(!miniBosses.ContainsKey(f.Id) && !content.Guardians.ContainsKey(f.Id), path,
                    $"l'identifiant « {f.Id} » existe déjà (boss ou mini-boss).");
                Check(f.CoutBM is >= 0, path, "« coutBM » : un mini-boss a un coût en BM (0 ou plus).");
                var mini = BuildGuardian(path, f, effects, content);
                // A missing or negative cost is stored as 0 after the error.
                mini.Cost = Math.Max(0, f.CoutBM ?? 0);
                miniBosses[f.Id] = mini;
            }
            return miniBosses;
        }

        private GuardianDef BuildGuardian(string path, FicheBoss b,
            Dictionary<string, (string Path, FicheEffet Value)> effects, GameContent content)
        {
            // The fury block holds the threshold, the bonuses and the optional abilities.
            var f = b.Fureur;
            // Le niveau maximal n'est pas encore lu : la borne est celle du château, revérifiée après la progression.
            Check(b.NiveauDeblocage is >= 1 and <= 200, path,
                "« niveauDeblocage » : de 1 au niveau maximal du château.");
            // Fury starts below 1 to 99 % of health, with speed and damage bonuses of 0 to 200 %.
            Check(f.SeuilPourcentPV is > 0 and < 100, path, "« fureur.seuilPourcentPV » : entre 1 et 99.");
            Check(f.VitessePourcent is >= 0 and <= 200 && f.DegatsPourcent is >= 0 and <= 200, path,
                "« fureur » : bonus de vitesse et de dégâts de 0 à 200 %.");
            Check(b.DiviseurEtourdissement >= 1, path, "« diviseurEtourdissement » vaut au moins 1.");
            // A boss's basic attack is plain melee; its abilities live in the fury block.
            Check(b.Attaque.VitesseProjectile == null && b.Attaque.SoinPourcent == null && !b.Attaque.Sacrifice
                  && b.Attaque.Effet == null, path,
                "l'attaque d'un boss est une frappe au corps à corps (ni projectile, ni soin, ni sacrifice, ni effet) : " +
                "ses capacités sont dans « fureur ».");
            // Stats come from BuildMonster with no preferred distance, so the boss is melee. The
            // stun divisor is clamped to at least 1 even after the error above.
            var guardian = new GuardianDef
            {
                Id = b.Id,
                Name = b.Nom,
                Description = b.Description,
                UnlockLevel = b.NiveauDeblocage,
                Stats = BuildMonster(b.PointsDeVie, b.Rayon, b.Vitesse, b.Attaque, null, b.Vue, path),
                Music = b.Musique != null ? SoundName(b.Musique, path, "musique") : null,
                StunDivisor = Math.Max(1, b.DiviseurEtourdissement),
                EnrageThresholdPercent = f.SeuilPourcentPV,
                EnrageAnnouncement = f.Annonce,
                EnrageSpeedPercent = f.VitessePourcent,
                EnrageDamagePercent = f.DegatsPourcent,
            };
            // The material goes through the same name check as any sound name.
            guardian.Stats.Material = Material(b.Matiere, path);

            // La pluie : bloc "pluie" ; ou les anciens champs à plat, repris tels quels.
            var pluie = f.Pluie;
            // Flat rain fields without a "pluie" block are converted into one. All five must be
            // present, and defaults only keep construction going after the error.
            if (pluie == null && f.Effet != null)
            {
                Check(f.Nombre != null && f.Dispersion != null && f.Recharge != null && f.PremierDelai != null, path,
                    "« fureur » (ancienne forme) : « effet », « nombre », « dispersion », « recharge » et « premierDelai » " +
                    "vont ensemble ; préférez un bloc « pluie ».");
                pluie = new PluieBoss
                {
                    Effet = f.Effet!,
                    Nombre = f.Nombre ?? 1,
                    Dispersion = f.Dispersion ?? 0,
                    Recharge = f.Recharge ?? 1,
                    PremierDelai = f.PremierDelai ?? 1,
                };
            }
            else
            {
                // When the flat effect is absent, or a "pluie" block exists, no flat field may be
                // set.
                Check(f.Effet == null && f.Nombre == null && f.Dispersion == null && f.Recharge == null
                      && f.PremierDelai == null, path,
                    "« fureur » : avec un bloc « pluie », les anciens champs à plat (effet, nombre, dispersion, " +
                    "recharge, premierDelai) ne servent plus.");
            }
            // A rain drops 1 to 8 effects with a non-negative spread; the effect must be a valid
            // falling effect.
            if (pluie != null)
            {
                Check(pluie.Nombre is >= 1 and <= 8, path, "« fureur.pluie.nombre » : de 1 à 8.");
                Check(pluie.Dispersion >= 0, path, "« fureur.pluie.dispersion » ne peut pas être négative.");
                var ember = BuildFalling(effects, pluie.Effet, path);
                if (ember != null)
                    guardian.Rain = new GuardianRain
                    {
                        Effect = ember,
                        Count = pluie.Nombre,
                        Spread = ToFix(pluie.Dispersion),
                        CooldownTicks = Ticks(pluie.Recharge, path, "fureur.pluie.recharge"),
                        FirstDelayTicks = Ticks(pluie.PremierDelai, path, "fureur.pluie.premierDelai"),
                    };
            }

            // L'invocation de sbires : le monstre invoqué n'invoque pas à son tour.
            if (f.Invocation is { } inv)
            {
                // The summoned monster must be a monster with loaded stats, which is why
                // BuildRules runs after content.Monsters is set.
                if (!ElementIds.TryParse(inv.Monstre, out var summoned) || ContentDb.CategoryOf(summoned) != ElementCategory.Monster
                    || !content.Monsters.TryGetValue(summoned, out var summonedStats))
                    _errors.Add($"{path} : « fureur.invocation.monstre » : « {inv.Monstre} » n'est pas un monstre.");
                else
                {
                    // The summoned monster must not summon in turn, as with monster invocations.
                    Check(summonedStats.SummonKind == null, path,
                        "« fureur.invocation.monstre » : un monstre qui n'invoque pas à son tour.");
                    Check(inv.Nombre is >= 1 and <= 4 && inv.MaxEnVie >= inv.Nombre && inv.MaxEnVie <= 8
                          && inv.Total >= inv.Nombre && inv.Total <= 20, path,
                        "« fureur.invocation » : 1 ≤ nombre ≤ 4, nombre ≤ maxEnVie ≤ 8, nombre ≤ total ≤ 20.");
                    Telegraph(inv.Telegraphe, path, "fureur.invocation.telegraphe");
                    guardian.Summon = new GuardianSummon
                    {
                        Kind = summoned,
                        Count = inv.Nombre,
                        MaxAlive = inv.MaxEnVie,
                        Total = inv.Total,
                        TelegraphTicks = Ticks(inv.Telegraphe, path, "fureur.invocation.telegraphe"),
                        CooldownTicks = Ticks(inv.Recharge, path, "fureur.invocation.recharge"),
                        FirstDelayTicks = Ticks(inv.PremierDelai, path, "fureur.invocation.premierDelai"),
                    };
                }
            }

            // L'onde de force : une zone autour du boss.
            if (f.Onde is { } wave)
            {
                // A force wave: 0 to 6 cells, damage not negative, slow 0 to 80 %.
                Telegraph(wave.Telegraphe, path, "fureur.onde.telegraphe");
                Check(wave.Degats >= 0, path, "« fureur.onde.degats » ne peut pas être négatif.");
                Check(wave.Rayon is > 0 and <= 6, path, "« fureur.onde.rayon » : de 0 à 6 cases.");
                Check(wave.RalentissementPourcent is >= 0 and <= 80, path,
                    "« fureur.onde.ralentissementPourcent » : de 0 à 80.");
                // A slow needs a positive duration. With no slow, SlowTicks is 0 and Ticks is
                // never called, so a zero duration raises no error.
                Check(wave.RalentissementPourcent == 0 || wave.DureeRalentissement > 0, path,
                    "« fureur.onde.dureeRalentissement » : positive avec un ralentissement.");
                guardian.Wave = new GuardianWave
                {
                    Name = wave.Nom,
                    Damage = wave.Degats,
                    Radius = ToFix(wave.Rayon),
                    TelegraphTicks = Ticks(wave.Telegraphe, path, "fureur.onde.telegraphe"),
                    CooldownTicks = Ticks(wave.Recharge, path, "fureur.onde.recharge"),
                    FirstDelayTicks = Ticks(wave.PremierDelai, path, "fureur.onde.premierDelai"),
                    SlowPercent = wave.RalentissementPourcent,
                    SlowTicks = wave.RalentissementPourcent > 0 ? Ticks(wave.DureeRalentissement, path, "fureur.onde.dureeRalentissement") : 0,
                };
            }

            // A fury that changes nothing is refused; at least one ability or a bonus is required.
            Check(guardian.Rain != null || guardian.Summon != null || guardian.Wave != null
                  || f.VitessePourcent > 0 || f.DegatsPourcent > 0, path,
                "« fureur » : au moins une capacité (« pluie », « invocation », « onde ») ou un bonus de vitesse ou de dégâts.");
            return guardian;
        }

        private BiomeDef BuildBiome(Dictionary<string, (string Path, FicheBiome Value)> biomes,
                                    Dictionary<string, (string Path, FicheEffet Value)> effects, GameContent content)
        {
            // The biome built is the one with id "forge". When it is missing, both the burn and
            // the biome get defaults.
            if (!biomes.TryGetValue("forge", out var forge)) { _errors.Add($"{BiomesFolder}/ : le biome « forge » est manquant."); content.Burn = new BurnEffect(); return new BiomeDef(); }
            // The immobility effect named by the biome becomes the burn; content.Burn is set on
            // every path.
            if (!effects.TryGetValue(forge.Value.EffetImmobilite, out var burnEntry))
            { _errors.Add($"{forge.Path} : l'effet « {forge.Value.EffetImmobilite} » n'existe pas dans {EffectsFolder}/."); content.Burn = new BurnEffect(); }
            else
            {
                var burn = burnEntry.Value;
                // A missing damage percentage fails this range test, and PercentHp then falls back
                // to 1.
                Check(burn.DegatsPourcentPV is > 0 and <= 100, burnEntry.Path, "« degatsPourcentPV » : de 1 à 100.");
                content.Burn = new BurnEffect
                {
                    Name = burn.Nom,
                    GraceTicks = Ticks(burn.DelaiAvantEffet ?? 0, burnEntry.Path, "delaiAvantEffet"),
                    IntervalTicks = Ticks(burn.Intervalle ?? 0, burnEntry.Path, "intervalle"),
                    PercentHp = burn.DegatsPourcentPV ?? 1,
                };
            }
            var exclusive = new List<ElementKind>();
            // Unknown exclusive ids are reported by Kind and left out of the list.
            foreach (var id in forge.Value.ElementsExclusifs)
                if (Kind(id, forge.Path, out var kind)) exclusive.Add(kind);
            // Colours must be "#" followed by six hex digits of either case: "#1a2b3c" passes,
            // "1a2b3c" fails.
            foreach (var (name, value) in new[] { ("sol", forge.Value.Couleurs.Sol), ("solAlterne", forge.Value.Couleurs.SolAlterne), ("murs", forge.Value.Couleurs.Murs) })
                Check(value is { Length: 7 } && value[0] == '#' && value[1..].All(Uri.IsHexDigit), forge.Path,
                    $"« couleurs.{name} » : couleur au format #rrvvbb.");
            return new BiomeDef
            {
                Id = forge.Value.Id,
                Name = forge.Value.Nom,
                Description = forge.Value.Description,
                FloorColor = forge.Value.Couleurs.Sol,
                FloorAltColor = forge.Value.Couleurs.SolAlterne,
                WallColor = forge.Value.Couleurs.Murs,
                Exclusive = exclusive,
            };
        }

        // -- Sons personnalisés (éléments, boss, héros).

        /// <summary>Nom de son validé, tel qu'il sera lu par le lecteur : minuscules, chiffres et tirets.</summary>
        private string SoundName(string? name, string path, string field)
        {
            // Names are checked by Materials.IsValidName; a null name becomes the empty string
            // after the check.
            Check(Materials.IsValidName(name), path, $"« {field} » : minuscules, chiffres et tirets (valeur : « {name} »).");
            return name ?? "";
        }

        /// <summary>
        /// Materials use the same naming rule as sounds, reported under the field "matiere".
        /// </summary>
        private string Material(string? material, string path) => SoundName(material, path, "matiere");

        /// <summary>Bloc de sons du héros s'il en porte un (<c>Sons?</c> d'une fiche) ; matières identifiées par leur nom.</summary>
        private Dictionary<string, HeroSoundDef> BuildHeroSounds(Dictionary<string, (string Path, FicheHeros Value)> heroes)
        {
            // Sounds are keyed by hero id, and heroes without a "sons" block are skipped.
            var sounds = new Dictionary<string, HeroSoundDef>();
            foreach (var (id, entry) in heroes)
            {
                var (path, f) = entry;
                if (f.Sons is not { } s) continue;
                var impacts = new Dictionary<string, string>();
                foreach (var (material, name) in s.Impacts)
                    impacts[Material(material, path)] = SoundName(name, path, "sons.impacts." + material);
                // Any impact set must include "chair", the default material used when a material
                // has no sound.
                Check(impacts.Count == 0 || impacts.ContainsKey("chair"), path,
                    "« sons.impacts » : il faut un son pour « chair », la matière par défaut (et celle des matières sans son).");
                sounds[id] = new HeroSoundDef { Impacts = impacts };
            }
            return sounds;
        }

        // -- La musique du menu, du pillage et des combats de boss.

        private MusicRules BuildMusic(ReglesMusiques? m)
        {
            // Without the file every music name keeps its default.
            if (m is null) return new MusicRules();
            return new MusicRules
            {
                Menu = SoundName(m.Menu, MusicPath, "menu"),
                Raid = SoundName(m.Pillage, MusicPath, "pillage"),
                MiniBoss = SoundName(m.MiniBoss, MusicPath, "miniBoss"),
                Boss = SoundName(m.Boss, MusicPath, "boss"),
            };
        }

        private HeroStats BuildHero(Dictionary<string, (string Path, FicheHeros Value)> heroes)
        {
            // Hero stats come only from the default class's file, and a missing file gives empty
            // stats.
            if (!heroes.TryGetValue(DefaultHeroClass, out var hero)) { _errors.Add($"{HeroesFolder}/ : la classe « {DefaultHeroClass} » est manquante."); return new HeroStats(); }
            var (path, f) = hero;
            Positive(f.PointsDeVie, path, "pointsDeVie");
            Positive(f.Rayon, path, "rayon");
            Positive(f.Vitesse, path, "vitesse");
            // The attack arc is 1 to 360 degrees; potions heal 0 to 100 %.
            Check(f.Attaque.Angle is > 0 and <= 360, path, "« attaque.angle » : de 1 à 360 degrés.");
            Check(f.Potions.SoinPourcent is >= 0 and <= 100, path, "« potions.soinPourcent » : de 0 à 100.");
            // Cooldowns and durations go through Ticks, so each is positive and at least one tick.
            return new HeroStats
            {
                Name = f.Nom,
                MaxHp = f.PointsDeVie,
                Radius = ToFix(f.Rayon),
                Speed = ToFix(f.Vitesse),
                AttackDamage = f.Attaque.Degats,
                AttackCooldownTicks = Ticks(f.Attaque.Recharge, path, "attaque.recharge"),
                AttackAnimTicks = Ticks(f.Attaque.Animation, path, "attaque.animation"),
                AttackRange = ToFix(f.Attaque.Portee),
                AttackArcCos = ToFix(ContentLoader.Cos(f.Attaque.Angle / 2)),
                DodgeTicks = Ticks(f.Esquive.Duree, path, "esquive.duree"),
                DodgeCooldownTicks = Ticks(f.Esquive.Recharge, path, "esquive.recharge"),
                DodgeSpeed = ToFix(f.Esquive.Vitesse),
                MaxFury = f.Fureur.Max,
                FuryPerHit = f.Fureur.ParCoup,
                FuryWhenHurt = f.Fureur.QuandTouche,
                PotionCharges = f.Potions.Nombre,
                PotionHealPercent = f.Potions.SoinPourcent,
                PotionCooldownTicks = Ticks(f.Potions.Recharge, path, "potions.recharge"),
            };
        }

        /// <summary>Targeting rules: <paramref name="targeted"/> effects carry a <c>cible</c>; self ones never can.</summary>
        private void CheckEffects(Effets e, string path, string field, bool targeted)
        {
            // Targeted effects need a valid "cible", and hero effects must not have one.
            if (targeted) Check(e.Cible is not null && EffectTargets.IsValid(e.Cible), path,
                $"« {field}.cible » : identifiant d'élément, « monstres », « pieges », « tous » ou « gardien » " +
                $"attendu (valeur : « {e.Cible} »).");
            else Check(e.Cible is null, path, $"« {field}.cible » n'a pas de sens ici : l'effet s'applique au héros.");
            // The five percentage modifiers each range from −90 to 200.
            foreach (var (nom, v) in new[] { ("pointsDeViePourcent", e.PointsDeViePourcent), ("degatsPourcent", e.DegatsPourcent),
                     ("vitessePourcent", e.VitessePourcent), ("rechargePourcent", e.RechargePourcent), ("coutPourcent", e.CoutPourcent) })
                Check(v is >= -90 and <= 200, path, $"« {field}.{nom} » : de −90 à 200.");
            // Potions 0 to 5, fury per hit 0 to 20, sight within ±10 cells.
            Check(e.Potions is >= 0 and <= 5 && e.FureurParCoup is >= 0 and <= 20, path,
                $"« {field}.potions » : de 0 à 5, « {field}.fureurParCoup » : de 0 à 20.");
            Check(Math.Abs(e.Vue) <= Modifiers.MaxSightBonus, path,
                $"« {field}.vue » : de −10 à 10 cases.");
        }

        private void CheckCaps(Plafonds p, string path)
        {
            // The percentage floor is −90 to 0 and the ceiling 0 to 200, so zero always lies
            // between them.
            Check(p.Min is >= -90 and <= 0 && p.Max is >= 0 and <= 200, path,
                "« plafondsPourcent » : min de −90 à 0, max de 0 à 200.");
        }

        /// <summary>
        /// Same colour rule as the biome check: "#" followed by six hex digits.
        /// </summary>
        private static bool IsColor(string colour) => colour is { Length: 7 } && colour[0] == '#' && colour[1..].All(Uri.IsHexDigit);
        // -- Equipment, gems and its sets. -------------------------------------------

        private InventoryRules BuildInventory(ReglesInventaire? r)
        {
            // Missing inventory rules give the defaults of InventoryRules.
            if (r == null) return new InventoryRules();
            // Slots and rarities need at least one entry each, with unique ids.
            Check(r.Emplacements.Count > 0 && r.Emplacements.Select(e => e.Id).Distinct().Count() == r.Emplacements.Count,
                InventoryPath, "« emplacements » : au moins un, identifiants uniques.");
            Check(r.Raretes.Count > 0 && r.Raretes.Select(e => e.Id).Distinct().Count() == r.Raretes.Count,
                InventoryPath, "« raretes » : au moins une, identifiants uniques.");
            foreach (var rarity in r.Raretes)
            {
                Check(IsColor(rarity.Couleur), InventoryPath, $"rareté « {rarity.Id} » : couleur au format #rrvvbb.");
                Check(rarity.PoidsButin >= 0 && rarity.Recyclage >= 0, InventoryPath, $"rareté « {rarity.Id} » : « poidsButin » et « recyclage » positifs ou nuls.");
            }
            // Capacity 1 to 200; drop chances 0 to 100.
            Check(r.Capacite is >= 1 and <= 200, InventoryPath, "« capacite » : de 1 à 200.");
            var butin = r.Butin;
            Check(butin.MonstrePourcent is >= 0 and <= 100 && butin.PiegePourcent is >= 0 and <= 100 && butin.GemmePourcent is >= 0 and <= 100,
                InventoryPath, "« butin » : « monstrePourcent », « piegePourcent » et « gemmePourcent » vont de 0 à 100.");
            var pince = r.Pince;
            // The "pince" block is optional; when present it needs a non-empty name and
            // percentages of 0 to 100.
            Check(pince is null || (pince.ButinPourcent is >= 0 and <= 100 && pince.CoffresPourcent is >= 0 and <= 100 && pince.Nom.Length > 0),
                InventoryPath, "« pince » : un « nom », « butinPourcent » et « coffresPourcent » de 0 à 100.");
            Check(butin.ObjetsDuGardien is >= 0 and <= 10, InventoryPath, "« butin.objetsDuGardien » : de 0 à 10.");
            Check(butin.NiveauxAuDessusDuHeros is >= 0 and <= 10 && butin.EcartDeNiveauDesObjets is >= 0 and <= 50,
                InventoryPath, "« butin.niveauxAuDessusDuHeros » : de 0 à 10 ; « butin.ecartDeNiveauDesObjets » : de 0 à 50.");
            Check(butin.RayonDeRamassage is > 0 and <= 3, InventoryPath, "« butin.rayonDeRamassage » : de 0 à 3 cases (0 exclu).");
            Check(butin.BonusRaretePourcent.Monstre >= 0 && butin.BonusRaretePourcent.Piege >= 0 && butin.BonusRaretePourcent.Gardien >= 0,
                InventoryPath, "« butin.bonusRaretePourcent » : valeurs positives ou nulles.");
            // Each rarity gives five weights, one for each socket count from 1 to 5; they must not
            // be negative and at least one must be non-zero.
            foreach (var rarity in r.Raretes)
                Check(rarity.EmplacementsDeGemme.Count == ItemRules.MaxSockets
                      && rarity.EmplacementsDeGemme.All(w => w >= 0) && rarity.EmplacementsDeGemme.Sum() > 0,
                      InventoryPath, $"rareté « {rarity.Id} » : « emplacementsDeGemme » donne 5 poids positifs " +
                      "(1 à 5 emplacements), dont au moins un non nul.");
            // The inventory's percentage caps follow the same bounds as talent caps.
            CheckCaps(r.PlafondsPourcent, InventoryPath);
            // A rarity's rank is its position in the file, so listing order decides which rarity
            // sorts higher.
            return new InventoryRules
            {
                Slots = r.Emplacements.Select(e => new ItemSlot(e.Id, e.Nom)).ToList(),
                Rarities = r.Raretes.Select((e, i) => new Rarity(e.Id, e.Nom, e.Couleur, i, e.PoidsButin, e.Recyclage,
                    e.EmplacementsDeGemme.ToArray())).ToList(),
                Capacity = r.Capacite,
                Drops = new DropRules
                {
                    MonsterPercent = butin.MonstrePourcent,
                    GuardianDrops = butin.ObjetsDuGardien,
                    TrapPercent = butin.PiegePourcent,
                    RunePercent = butin.GemmePourcent,
                    LevelsAboveHero = butin.NiveauxAuDessusDuHeros,
                    LevelSpan = butin.EcartDeNiveauDesObjets,
                    PickupRadius = ToFix(butin.RayonDeRamassage),
                    MonsterRarityBonus = butin.BonusRaretePourcent.Monstre,
                    TrapRarityBonus = butin.BonusRaretePourcent.Piege,
                    GuardianRarityBonus = butin.BonusRaretePourcent.Gardien,
                    ExtractorPercent = pince?.ButinPourcent ?? DefaultDrops.ExtractorPercent,
                    ChestExtractorPercent = pince?.CoffresPourcent ?? DefaultDrops.ChestExtractorPercent,
                    ExtractorName = pince?.Nom ?? DefaultDrops.ExtractorName,
                    ExtractorDescription = pince?.Description ?? DefaultDrops.ExtractorDescription,
                },
                StarterItems = r.ObjetsDeDepart,
                MinPercent = r.PlafondsPourcent.Min,
                MaxPercent = r.PlafondsPourcent.Max,
            };
        }

        private (IReadOnlyList<ItemDef> List, IReadOnlyDictionary<string, ItemDef> ById) BuildItems(
            List<(string Path, FicheObjet Value)> files, InventoryRules rules,
            IReadOnlyDictionary<string, ItemSetDef> sets, ProgressionRules progression)
        {
            // Items are keyed by id; a duplicate is reported and then replaces the earlier item.
            var byId = new Dictionary<string, ItemDef>();
            foreach (var (path, f) in files)
            {
                Check(!byId.ContainsKey(f.Id), path, $"l'identifiant d'objet « {f.Id} » est déjà utilisé.");
                // Slot, rarity, set and required level must all point to defined data; the level
                // runs from 1 to the progression maximum.
                Check(rules.Slots.Any(s => s.Id == f.Emplacement), path, $"emplacement « {f.Emplacement} » inconnu ({string.Join(", ", rules.Slots.Select(s => s.Id))}).");
                Check(rules.Rarities.Any(s => s.Id == f.Rarete), path, $"rareté « {f.Rarete} » inconnue ({string.Join(", ", rules.Rarities.Select(s => s.Id))}).");
                Check(f.NiveauRequis >= 1 && f.NiveauRequis <= progression.MaxLevel, path, $"« niveauRequis » : de 1 à {progression.MaxLevel} (niveau maximal).");
                Check(sets.ContainsKey(f.Ensemble), path, $"ensemble « {f.Ensemble} » inconnu dans {SetsFolder}/.");
                // Item effects apply to the hero, so they take no target, no cost change and no
                // sight change.
                CheckEffects(f.Effets, path, "effets", targeted: false);
                Check(f.Effets.CoutPourcent == 0, path, "« effets.coutPourcent » ne concerne que les éléments de château.");
                Check(f.Effets.Vue == 0, path, "« effets.vue » ne concerne que les monstres.");
                byId[f.Id] = new ItemDef(f.Id, f.Nom, f.Description, f.Emplacement, f.Rarete, f.NiveauRequis,
                                         f.Classe, Modifiers.From(f.Effets), f.Ensemble);
            }
            // Every starter item named in the inventory rules must exist.
            foreach (var id in rules.StarterItems)
                Check(byId.ContainsKey(id), InventoryPath, $"objet de départ « {id} » inconnu dans {ItemsFolder}/.");
            // An item's slot position in the rules; an unknown slot gives −1 and sorts first.
            var indexOf = (ItemDef i) => rules.Slots.ToList().FindIndex(s => s.Id == i.Slot);
            // The list is ordered by slot, then rarity rank, then id in Ordinal order.
            var list = byId.Values.OrderBy(indexOf).ThenBy(i => rules.RarityOf(i.Rarity).Rank)
                           .ThenBy(i => i.Id, StringComparer.Ordinal).ToList();
            return (list, byId);
        }

        // -- Classes, their talents and their spells (doc 04 §9-§10). An absent chapter is an empty tree.

        private List<HeroClassDef> BuildClasses(ReglesClasses? r, Dictionary<string, (string Path, FicheHeros Value)> heroes)
        {
            // Missing class rules give an empty list.
            var classes = new List<HeroClassDef>();
            if (r == null) return classes;
            foreach (var c in r.Classes)
            {
                // A class marked available needs its hero file.
                Check(!c.Disponible || heroes.ContainsKey(c.Id), ClassesPath, $"la classe « {c.Id} » est marquée disponible, mais {HeroesFolder}/ ne la définit pas.");
                classes.Add(new HeroClassDef(c.Id, c.Nom, c.Role, c.Ressource, c.Description, c.Styles, c.Disponible));
            }
            // Class ids must be unique, and at least one class must be available.
            Check(classes.Select(c => c.Id).Distinct().Count() == classes.Count, ClassesPath, "identifiants de classe en double.");
            Check(classes.Any(c => c.Available), ClassesPath, "au moins une classe doit être disponible.");
            return classes;
        }

        private TalentTree BuildTalents(FicheTalentsChateau? t)
        {
            // A missing file gives an empty tree owned by the castle.
            if (t == null) return new TalentTree { Owner = DefaultTreeOwner };
            CheckCaps(t.PlafondsPourcent, CastleTalentsPath);
            // Castle talents are targeted, since each effect names the element it changes.
            var tree = BuildTree(CastleTalentsPath, DefaultTreeOwner, t.PointsDeBase, t.PointsParNiveau, t.Branches, t.Talents, targeted: true);
            tree.MinPercent = t.PlafondsPourcent.Min;
            tree.MaxPercent = t.PlafondsPourcent.Max;
            return tree;
        }

        /// <summary>The building list and the domain's rules (ARMEMENT.md §3.1-§3.2). Every number lives in
        /// the files: the buildings and their level metrics in <c>domaine/</c>, the shares and the
        /// building's strength in <c>regles/domaine.json</c>.</summary>
        private (List<DomainBuildingDef> Buildings, DomainRules Rules) BuildDomain(
            List<(string Path, FicheBatimentDomaine Value)> files, ReglesDomaine? rules, ProgressionRules progression)
        {
            // Domain buildings come from their own folder; the shared rules come from
            // regles/domaine.json.
            var buildings = new List<DomainBuildingDef>();
            foreach (var (path, f) in files)
            {
                // The id must be unique, and the resource must be one of Domain.Resources.
                Check(buildings.All(b => b.Id != f.Id), path, $"le bâtiment « {f.Id} » existe déjà.");
                Check(Domain.Resources.Contains(f.Ressource), path,
                    $"« ressource » vaut {string.Join(" ou ", Domain.Resources.Select(r => $"« {r} »"))}.");
                Check(f.NiveauChateauRequis >= 1 && f.NiveauChateauRequis <= progression.MaxLevel, path, "« niveauChateauRequis » : de 1 au niveau maximal.");
                // 1 to 10 levels.
                Check(f.Niveaux.Count is >= 1 and <= 10, path, "« niveaux » : de 1 à 10.");
                // Production may stay equal but never drop between levels: 10, 15, 15 passes, 10
                // then 8 fails.
                var last = 0;
                foreach (var n in f.Niveaux)
                {
                    // Capacity must hold at least one hour of production, and production runs from
                    // 1 to 100 000 per hour.
                    Check(n.Prix >= 0 && n.ProductionParHeure is >= 1 and <= 100000 && n.Capacite >= n.ProductionParHeure, path,
                        "chaque niveau : prix positif, production de 1 à 100 000 par heure, " +
                        "capacité d'au moins une heure de production.");
                    Check(n.ProductionParHeure >= last, path, "la production ne baisse pas d'un niveau à l'autre.");
                    last = n.ProductionParHeure;
                }
                buildings.Add(new DomainBuildingDef(f.Id, f.Nom, f.Description, f.Ressource,
                    f.NiveauChateauRequis, f.Ordre,
                    f.Niveaux.Select(n => new DomainLevel(n.Prix, n.ProductionParHeure, n.Capacite)).ToList(),
                    Material(f.Matiere, path)));
            }
            // The defaults of DomainRules stay when the rules file is missing.
            var domainRules = new DomainRules();
            if (rules != null)
            {
                Check(rules.PartProtegeePourcent is >= 0 and <= 100, DomainPath, "« partProtegeePourcent » : de 0 à 100.");
                Check(rules.PartCasseePourcent is >= 0 and <= 100, DomainPath, "« partCasseePourcent » : de 0 à 100.");
                Check(rules.PointsDeVieBatiment >= 1, DomainPath, "« pointsDeVieBatiment » : au moins 1.");
                domainRules.ProtectedPercent = rules.PartProtegeePourcent;
                domainRules.BreakPercent = rules.PartCasseePourcent;
                Check(rules.PartPilleePourcent is >= 0 and <= 100, DomainPath, "« partPilleePourcent » : de 0 à 100.");
                domainRules.PillagePercent = rules.PartPilleePourcent;
                domainRules.BuildingHp = rules.PointsDeVieBatiment;
            }
            // Rangés par ordre, puis niveau de château requis, puis identifiant.
            buildings = buildings.OrderBy(b => b.Order).ThenBy(b => b.RequiredCastleLevel).ThenBy(b => b.Id, StringComparer.Ordinal).ToList();
            // The list is sorted by order, then required castle level, then id, before it is
            // returned.
            return (buildings, domainRules);
        }

        private TalentTree BuildEncrage(FicheCheminEncrage? t)
        {
            // A missing file gives an empty tree.
            if (t == null) return new TalentTree { Owner = "encrage" };
            CheckCaps(t.PlafondsPourcent, EncragePath);
            // This tree gives no base or per-level points; its effects are targeted.
            var tree = BuildTree(EncragePath, "encrage", 0, 0, t.Branches, t.Talents, targeted: true);
            tree.MinPercent = t.PlafondsPourcent.Min;
            tree.MaxPercent = t.PlafondsPourcent.Max;
            return tree;
        }

        private Dictionary<string, TalentTree> BuildHeroTalents(List<(string Path, FicheTalentsHeros Value)> files,
                                                                IReadOnlyList<HeroClassDef> classes)
        {
            // One talent tree per class, keyed by class id.
            var trees = new Dictionary<string, TalentTree>();
            foreach (var (path, f) in files)
            {
                Check(classes.Any(c => c.Id == f.Classe), path, $"classe « {f.Classe} » inconnue dans {ClassesPath}.");
                Check(!trees.ContainsKey(f.Classe), path, $"la classe « {f.Classe} » a déjà un arbre de talents.");
                // One point every 1 to 10 levels; the value is set on the tree after BuildTree.
                Check(f.NiveauxParPoint is >= 1 and <= 10, path, "« niveauxParPoint » : de 1 à 10.");
                // Hero trees are untargeted, since their effects apply to the hero.
                trees[f.Classe] = BuildTree(path, f.Classe, f.PointsDeBase, f.PointsParNiveau, f.Branches, f.Talents, false);
                trees[f.Classe].LevelsPerPoint = f.NiveauxParPoint;
            }
            // A class with no tree file is an error.
            foreach (var c in classes.Where(c => !trees.ContainsKey(c.Id)))
                _errors.Add($"{HeroTalentsFolder}/ : la classe « {c.Id} » n'a pas d'arbre de talents.");
            return trees;
        }

        /// <summary>
        /// Shared by every tree. It checks branches and talents and returns the tree; the caller
        /// sets caps or levels per point afterwards.
        /// </summary>
        private TalentTree BuildTree(string p, string owner, int basePoints, int perLevel,
            List<BrancheTalents> branches, List<FicheTalent> nodes, bool targeted)
        {
            // Points must not be negative; there must be at least one branch, with unique ids.
            Check(basePoints >= 0 && perLevel >= 0, p, "« pointsDeBase » et « pointsParNiveau » positifs ou nuls.");
            Check(branches.Count > 0 && branches.Select(b => b.Id).Distinct().Count() == branches.Count, p, "« branches » : au moins une, identifiants uniques.");
            var ids = new HashSet<string>();
            var talents = new List<TalentDef>();
            foreach (var n in nodes)
            {
                // A repeated talent id is reported, but the talent is still added to the list.
                Check(ids.Add(n.Id), p, $"talent « {n.Id} » en double.");
                Check(branches.Any(b => b.Id == n.Branche), p, $"talent « {n.Id} » : branche « {n.Branche} » inconnue.");
                // Rank 1 to 8, cost 1 to 10.
                Check(n.Rang is >= 1 and <= 8 && n.Cout is >= 1 and <= 10, p, $"talent « {n.Id} » : « rang » de 1 à 8, « cout » de 1 à 10.");
                for (int i = 0; i < n.Effets.Count; i++)
                {
                    CheckEffects(n.Effets[i], p, $"{n.Id}.effets[{i}]", targeted);
                    // Untargeted trees also refuse cost and sight changes, which only apply to
                    // castle elements and monsters.
                    if (!targeted)
                    {
                        Check(n.Effets[i].CoutPourcent == 0, p, $"« {n.Id}.effets[{i}].coutPourcent » ne concerne que les éléments de château.");
                        Check(n.Effets[i].Vue == 0, p, $"« {n.Id}.effets[{i}].vue » ne concerne que les monstres.");
                    }
                }
                // Untargeted effects store an empty target.
                talents.Add(new TalentDef(n.Id, n.Nom, n.Description, n.Branche, n.Rang, n.Cout, n.Requis,
                    n.Effets.Select(e => new TargetedEffect(e.Cible ?? "", Modifiers.From(e))).ToList()));
            }
            // Each prerequisite must exist and have a lower rank, which rules out loops: a rank-2
            // talent that requires another rank-2 talent fails.
            foreach (var n in nodes)
                foreach (var req in n.Requis)
                {
                    var r = nodes.FirstOrDefault(x => x.Id == req);
                    Check(r != null && r.Rang < n.Rang, p, $"talent « {n.Id} » : le prérequis « {req} » doit exister et être d'un rang inférieur.");
                }
            return new TalentTree
            {
                Owner = owner,
                BasePoints = basePoints,
                PointsPerLevel = perLevel,
                Branches = branches.Select(b => new TalentBranch(b.Id, b.Nom, b.Description)).ToList(),
                Talents = talents,
            };
        }

        // -- Cibles de personnalisation : un palier de 3 améliorations par tranche de 10 niveaux (doc 04 §3.4).

        private Dictionary<string, CustomTarget> BuildCustomizations(List<(string Path, FichePersonnalisation Value)> files,
            Dictionary<ElementKind, ElementDef> defs, GuardianDef guardian, IReadOnlyDictionary<string, string> bosses)
        {
            // Targets keyed by "cible"; option ids are tracked across every file of the folder.
            var targets = new Dictionary<string, CustomTarget>();
            var ids = new HashSet<string>();
            foreach (var (path, f) in files)
            {
                // Room and exit targets are "named": each effect carries its own target, which may
                // point anywhere in the room.
                var named = f.Cible is RoomTarget or ExitTarget;
                // The reserved words are tried first, then boss and mini-boss ids, then element
                // ids; anything else has no name.
                string? name = f.Cible switch
                {
                    RoomTarget => "Salle",
                    ExitTarget => "Salle de sortie",
                    GuardianTarget => guardian.Name,
                    _ when bosses.TryGetValue(f.Cible, out var boss) => boss,
                    _ => ElementIds.TryParse(f.Cible, out var k) && defs.TryGetValue(k, out var d) ? d.Name : null,
                };
                // An unknown target is reported and the file skipped.
                if (name == null)
                {
                    _errors.Add($"{path} : cible « {f.Cible} » inconnue (identifiant d'élément, de boss ou de mini-boss, " +
                                $"« {RoomTarget} », « {ExitTarget} » ou « {GuardianTarget} »).");
                    continue;
                }
                // A second file for the same target is reported and then replaces the first.
                Check(!targets.ContainsKey(f.Cible), path, $"la cible « {f.Cible} » a déjà un fichier de personnalisation.");
                var branches = new List<CustomBranch>();
                foreach (var branch in f.Branches)
                {
                    var options = new List<CustomOption>();
                    foreach (var o in branch.Options)
                    {
                        // Option ids are unique across the whole folder, not just within one file.
                        Check(ids.Add(o.Id), path, $"option « {o.Id} » en double (les identifiants sont uniques dans tout le dossier).");
                        Check(o.NiveauRequis >= 1, path, $"option « {o.Id} » : « niveauRequis » vaut au moins 1.");
                        var effects = new List<TargetedEffect>();
                        for (int i = 0; i < o.Effets.Count; i++)
                        {
                            var e = o.Effets[i];
                            CheckEffects(e, path, $"{o.Id}.effets[{i}]", targeted: named);
                            if (named)
                                Check(e.Cible != GuardianTarget || f.Cible == ExitTarget, path, $"{o.Id} : seule la salle de sortie peut viser le Gardien.");
                            // Potions and fury per hit are hero-only, so no customization may
                            // change them.
                            Check(e.Potions == 0 && e.FureurParCoup == 0, path, $"{o.Id} : « potions » et « fureurParCoup » ne concernent que le héros.");
                            // Element and boss targets apply every effect to themselves; named
                            // targets use each effect's own "cible".
                            effects.Add(new TargetedEffect(named ? e.Cible ?? "" : f.Cible, Modifiers.From(e)));
                        }
                        options.Add(new CustomOption(o.Id, o.Nom, o.Description, o.NiveauRequis, effects));
                    }
                    // A branch needs at least two options, so there is a real choice.
                    Check(options.Count >= 2, path, $"branche « {branch.Id} » : au moins deux options (un choix).");
                    branches.Add(new CustomBranch(branch.Id, branch.Nom, options));
                }
                // Element and boss targets need tiers of three options that share one required
                // level.
                if (!named && f.Cible != GuardianTarget)
                {
                    // Un élément a un palier tous les 10 niveaux, de trois options du même niveau chacun.
                    var levels = branches.Select(b => b.Options.Select(o => o.RequiredLevel).Distinct().ToList()).ToList();
                    Check(levels.All(l => l.Count == 1) && branches.All(b => b.Options.Count == CastleModifiers.TierChoices), path,
                        "chaque palier (branche) a 3 options du même « niveauRequis ».");
                    // Tier levels run 10, 20, 30… so three branches must require levels 10, 20 and
                    // 30, in that order.
                    var tiersExpected = branches.Select((_, i) => (i + 1) * CastleModifiers.TierEvery).ToList();
                    Check(levels.Select(l => l[0]).SequenceEqual(tiersExpected) && branches.Count >= 1, path,
                        $"les paliers se suivent tous les 10 niveaux du château ({string.Join(", ", tiersExpected)}).");
                }
                targets[f.Cible] = new CustomTarget(f.Cible, name, branches);
            }
            return targets;
        }

        // -- Raid pacing (doc 06 §3.1 grille d'équilibrage du jeu). Defaults in §12 of doc 02.

        private RaidRules BuildRaid(ReglesRaid? raid)
        {
            // Without the file, the defaults stay, but the minimum telegraph still follows the
            // value read from chateau.json.
            if (raid == null) return new RaidRules { MinTelegraphTicks = ToTicks(_minTelegraph) };
            // A raid lasts 30 to 3 600 s; traps spare the entry zone for at least 2 s.
            Check(raid.DureeMax is >= 30 and <= 3600, RaidPath, "« dureeMax » : de 30 à 3 600 secondes.");
            Check(raid.RepitDesPieges >= 2, RaidPath, "« repitDesPieges » : au moins 2 s (aucun piège ne touche la zone d'entrée pendant 2 s, doc 04 §6.3).");
            Check(raid.DelaiPremierCoup.Min >= 0 && raid.DelaiPremierCoup.Max >= raid.DelaiPremierCoup.Min, RaidPath,
                "« delaiPremierCoup » : 0 ≤ min ≤ max.");
            Check(raid.AleaCadencePourcent is >= 0 and <= 50, RaidPath, "« aleaCadencePourcent » : de 0 à 50.");
            var garde = raid.RayonGarde;
            // Guard radius: 1 ≤ min ≤ default ≤ max ≤ 30 cells.
            Check(garde.Min >= 1 && garde.Max >= garde.Min && garde.Max <= 30 && garde.Defaut >= garde.Min && garde.Defaut <= garde.Max, RaidPath,
                "« rayonGarde » : 1 ≤ min ≤ defaut ≤ max ≤ 30 (cases).");
            Check(raid.VueParDefaut is > 0 and <= 30, RaidPath, "« vueParDefaut » : de 0 à 30 cases (0 exclu).");
            Check(raid.PerteAggro >= 0, RaidPath, "« perteAggro » ne peut pas être négative.");
            var vision = raid.Vision;
            // Vision: a cone of 1 to 360 degrees, near sight 0 to 100 %, pull 0 to 10 cells.
            Check(vision.AngleDuCone is > 0 and <= 360, RaidPath, "« vision.angleDuCone » : de 1 à 360 degrés.");
            Check(vision.VisionProchePourcent is >= 0 and <= 100, RaidPath, "« vision.visionProchePourcent » : de 0 à 100.");
            Check(vision.Entrainement is >= 0 and <= 10, RaidPath, "« vision.entrainement » : de 0 à 10 cases.");
            // The duration is whole seconds times 30, so 600 s gives 18 000 ticks. The
            // first-attack delays and the aggro loss use ToTicks and may be 0 ticks. The cone,
            // like the hero's arc, is stored as the cosine of half its angle.
            return new RaidRules
            {
                TimeLimitTicks = raid.DureeMax * ContentDb.TicksPerSecond,
                TrapGraceTicks = Ticks(raid.RepitDesPieges, RaidPath, "repitDesPieges"),
                FirstAttackMinTicks = ToTicks(raid.DelaiPremierCoup.Min),
                FirstAttackMaxTicks = ToTicks(raid.DelaiPremierCoup.Max),
                CadenceJitterPercent = raid.AleaCadencePourcent,
                GuardRadiusMin = garde.Min,
                GuardRadiusMax = garde.Max,
                GuardRadiusDefault = garde.Defaut,
                DefaultSight = ToFix(raid.VueParDefaut),
                ConeCos = ToFix(ContentLoader.Cos(vision.AngleDuCone / 2)),
                NearSightPercent = vision.VisionProchePourcent,
                PullRadius = ToFix(vision.Entrainement),
                AggroLossTicks = ToTicks(raid.PerteAggro),
                ProjectileLifetimeTicks = Ticks(raid.DureeVieProjectiles, RaidPath, "dureeVieProjectiles"),
                ZoneDamageIntervalTicks = Ticks(raid.IntervalleDegatsDeZone, RaidPath, "intervalleDegatsDeZone"),
                MinTelegraphTicks = ToTicks(_minTelegraph),
            };
        }

        private LootRules BuildLoot(ReglesPillage? l)
        {
            // Missing loot rules give defaults.
            if (l == null) return new LootRules();
            // Every percentage is checked to lie between 0 and 100.
            Check(IsPercent(l.CoffreFort.PartProtegeePourcent) && IsPercent(l.TauxDeBasePourcent)
                  && IsPercent(l.BonusSystemePourcent) && IsPercent(l.EchecMaxPourcent)
                  && IsPercent(l.Bouclier.ButinPourcent), LootPath, "les pourcentages vont de 0 à 100.");
            Check(l.EssaisPourcent.Count > 0 && l.EssaisPourcent.All(IsPercent), LootPath, "« essaisPourcent » : au moins une valeur, de 0 à 100.");
            // The level-gap factor needs 0 < min ≤ max.
            Check(l.EcartDeNiveauPourcent.Min > 0 && l.EcartDeNiveauPourcent.Max >= l.EcartDeNiveauPourcent.Min, LootPath,
                "« ecartDeNiveauPourcent » : 0 < min ≤ max.");
            var r = l.Recompenses;
            // Percentages become Fix ratios over 100. A level-gap minimum of 50 becomes 0.5, raw
            // 32768, and the shield duration is built from hours.
            return new LootRules
            {
                VaultPercent = l.CoffreFort.PartProtegeePourcent,
                VaultMinPerLevel = l.CoffreFort.MinimumParNiveau,
                BaseRate = Fix.Ratio(l.TauxDeBasePourcent, 100),
                SystemBonusRate = Fix.Ratio(l.BonusSystemePourcent, 100),
                FailMaxRate = Fix.Ratio(l.EchecMaxPourcent, 100),
                MinLevelFactor = ToFix(l.EcartDeNiveauPourcent.Min / 100m),
                MaxLevelFactor = ToFix(l.EcartDeNiveauPourcent.Max / 100m),
                AttemptPercents = [.. l.EssaisPourcent],
                ShieldDuration = TimeSpan.FromHours((double)l.Bouclier.DureeHeures),
                ShieldRate = Fix.Ratio(l.Bouclier.ButinPourcent, 100),
                RaiderWinBase = r.Pilleur.VictoireBase,
                RaiderWinPerRoom = r.Pilleur.VictoireParSalle,
                RaiderLossBase = r.Pilleur.DefaiteBase,
                RaiderLossPerRoom = r.Pilleur.DefaiteParSalleFranchie,
                DefenseWinEclats = r.Architecte.DefenseReussie.Eclats,
                DefenseWinRenown = r.Architecte.DefenseReussie.Renommee,
                DefenseLossEclats = r.Architecte.DefenseEchouee.Eclats,
                DefenseLossRenown = r.Architecte.DefenseEchouee.Renommee,
                FirstPublishRenown = r.Architecte.PremierePublication,
            };
        }

        private (IReadOnlyList<BotProfile> Profiles, int RunsPerProfile) BuildBots(ReglesIa? ia)
        {
            // Missing AI rules give no profiles and one run per profile.
            var profiles = new List<BotProfile>();
            if (ia == null) return (profiles, 1);
            // The three skill ids are required and are added in this fixed order; a missing one is
            // reported and skipped.
            var names = new[] { ("debutant", BotSkill.Beginner), ("moyen", BotSkill.Average), ("expert", BotSkill.Expert) };
            foreach (var (id, skill) in names)
            {
                var p = ia.Profils.FirstOrDefault(x => x.Id == id);
                if (p == null) { _errors.Add($"{IaPath} : le profil « {id} » est manquant (debutant, moyen et expert sont obligatoires)."); continue; }
                // Reaction must not be negative; the dodge and potion thresholds run 0 to 100 %.
                Check(p.Reaction >= 0 && p.EsquivePourcent is >= 0 and <= 100 && p.PotionSousPourcentPV is >= 0 and <= 100, IaPath,
                    $"profil « {id} » : réaction positive et pourcentages de 0 à 100.");
                profiles.Add(new BotProfile(skill, p.Nom, ToTicks(p.Reaction), p.EsquivePourcent, p.PotionSousPourcentPV, p.Competences));
            }
            // Runs per profile run from 1 to 50; the returned value is clamped to that range even
            // when the check failed.
            Check(ia.TentativesParProfil is >= 1 and <= 50, IaPath, "« tentativesParProfil » : de 1 à 50.");
            return (profiles, Math.Clamp(ia.TentativesParProfil, 1, 50));
        }

        private (List<CosmeticDef> List, Dictionary<string, CosmeticDef> ById, CosmeticRules Rules) BuildCosmetics(
            List<(string Path, FicheCosmetique Value)> files, ReglesCosmetiques? rules)
        {
            // Cosmetics are keyed by id; TryAdd keeps the first and reports any repeat.
            var byId = new Dictionary<string, CosmeticDef>();
            foreach (var (path, f) in files)
            {
                // Only the terrain category has a pattern, and it must be one of
                // Cosmetics.Patterns.
                var isTerrain = f.Categorie == TerrainKind;
                Check(Cosmetics.Categories.Contains(f.Categorie), path, $"« categorie » vaut {string.Join(", ", Cosmetics.Categories.Select(c => $"« {c} »"))} (valeur : « {f.Categorie} »).");
                Check(f.Prix >= 0, path, "« prix » ne peut pas être négatif.");
                // Both optional colours must match #rrggbb exactly.
                foreach (var colour in new[] { f.Couleur, f.Couleur2 })
                    Check(colour == null || Regex.IsMatch(colour, @"^#[0-9a-fA-F]{6}$"), path, $"couleur « {colour} » : format #rrggbb attendu.");
                Check(isTerrain ? f.Motif != null && Cosmetics.Patterns.Contains(f.Motif) : f.Motif == null, path,
                    isTerrain ? $"« motif » vaut {string.Join(", ", Cosmetics.Patterns.Select(m => $"« {m} »"))}." : "seul un terrain a un « motif ».");
                Check(byId.TryAdd(f.Id, new CosmeticDef
                {
                    Id = f.Id, Name = f.Nom, Description = f.Description, Category = f.Categorie,
                    Price = f.Prix, Color = f.Couleur, Color2 = f.Couleur2, Pattern = f.Motif ?? "",
                }), path, $"le cosmétique « {f.Id} » existe déjà.");
            }
            var cosmeticRules = new CosmeticRules();
            // With rules present, every category needs a default that exists, belongs to that
            // category and costs nothing.
            if (rules != null)
            {
                Check(rules.CouronnesDeDepart >= 0 && rules.CouronnesParVictoire >= 0, CosmeticsPath, "les Couronnes ne peuvent pas être négatives.");
                foreach (var category in Cosmetics.Categories)
                    if (!rules.ParDefaut.TryGetValue(category, out var id) || !byId.TryGetValue(id, out var owned))
                        _errors.Add($"{CosmeticsPath} : « parDefaut.{category} » doit désigner un cosmétique de {CosmeticsFolder}/.");
                    else Check(owned.Category == category && owned.Price == 0, CosmeticsPath,
                        $"« parDefaut.{category} » : « {id} » doit être de cette catégorie et gratuit.");
                cosmeticRules = new CosmeticRules
                {
                    StartingCrowns = rules.CouronnesDeDepart,
                    CrownsPerVictory = rules.CouronnesParVictoire,
                    Defaults = rules.ParDefaut,
                };
            }
            // The list is ordered by category position in Cosmetics.Categories, then price, then
            // name.
            var list = byId.Values.OrderBy(c => Array.IndexOf(Cosmetics.Categories, c.Category)).ThenBy(c => c.Price)
                           .ThenBy(c => c.Name, StringComparer.Ordinal).ToList();
            return (list, byId, cosmeticRules);
        }

        /// <summary>Les campagnes de <c>campagnes/</c> (d05 §3.3) : chaque chapitre renvoie à un château
        /// de la bibliothèque ; un château absent du dossier chateaux/ rejette le chargement.</summary>
        private List<CampaignDef> BuildCampaigns(List<(string Path, FicheCampagne Value)> files,
            IReadOnlyList<LibraryCastle> library)
        {
            // Campaign ids are unique; the side maps "pilleur" or "architecte".
            var campaigns = new List<CampaignDef>();
            var seenIds = new HashSet<string>();
            foreach (var (path, f) in files)
            {
                Check(seenIds.Add(f.Id), path, $"l'identifiant de campagne « {f.Id} » est déjà utilisé.");
                CampaignSide? side = f.Cote switch { "pilleur" => CampaignSide.Raider, "architecte" => CampaignSide.Architect, _ => null };
                Check(side.HasValue, path, $"« cote » vaut « pilleur » ou « architecte » (valeur : « {f.Cote} »).");
                Check(CampaignDef.Genres.Contains(f.Genre), path,
                    $"« genre » vaut {string.Join(", ", CampaignDef.Genres.Select(g => $"« {g} »"))} (valeur : « {f.Genre} »).");
                // An available campaign needs at least one chapter, and every chapter must name a
                // library castle.
                Check(!f.Disponible || f.Chapitres.Count > 0, path, "une campagne disponible a au moins un chapitre.");
                foreach (var chapter in f.Chapitres)
                    Check(library.Any(c => c.Castle.Id == chapter.Chateau), path,
                        $"le chapitre « {chapter.Titre} » renvoie au château « {chapter.Chateau} », absent du dossier {LibraryFolder}/.");
                // An invalid side is stored as Raider once the error is recorded.
                campaigns.Add(new CampaignDef(f.Id, f.Nom, f.Description, side ?? CampaignSide.Raider, f.Genre, f.Disponible, f.Ordre,
                    f.Chapitres.Select(c => new CampaignChapter(c.Chateau, c.Titre, c.Description)).ToList()));
            }
            // The result is sorted by side, then order, then id.
            return campaigns.OrderBy(c => c.Side).ThenBy(c => c.Order).ThenBy(c => c.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>Les éléments d'un château se posent librement : les anciennes coordonnées « q », « r » et
        /// « direction » sont refusées.</summary>
        private void CheckFreePlacement(string path, IEnumerable<RoomData> rooms)
        {
            // Rooms are numbered from 1 in the message.
            foreach (var (room, i) in rooms.Select((r, i) => (r, i)))
            {
                // The result is true only when no element of the room and no Guardian post carries
                // the old q or r coordinates, and no element carries the old direction.
                var freePlacement = room.Elements.All(e => e.LegacyQ == null && e.LegacyR == null && e.LegacyDir == null)
                             && room.GuardianPost is not { LegacyQ: not null } and not { LegacyR: not null };
                Check(freePlacement, path, $"salle {i + 1} : les éléments se posent librement (« x », « y », « angle ») : « q », « r » et « direction » ne sont plus lus.");
            }
        }

        private List<LibraryCastle> BuildLibrary(List<(string Path, FicheChateauPnj Value)> castles, BuildRules rules)
        {
            // Castles are collected with their order and sorted at the end.
            var entries = new List<(int Order, LibraryCastle Castle)>();
            var ids = new HashSet<string>();
            foreach (var (path, f) in castles)
            {
                var c = f.Chateau;
                // Castle ids must be unique across the library.
                Check(ids.Add(c.Id), path, $"l'identifiant de château « {c.Id} » est déjà utilisé.");
                // Le format du fichier borne la géométrie lue : un fichier d'une autre version n'est pas le
                // monde que ce contenu suppose, il est rejeté au chargement (data-model.md §5.1).
                // TRADUCTION : le format du fichier borne la géométrie lue ; un fichier d'une autre version
                // n'est pas le monde que le contenu suppose.
                if (c.FormatVersion != 4)
                {
                    // Only format 4 is accepted; any other version is reported and the castle
                    // skipped, so the structure checks never run on it.
                    _errors.Add($"{path} : « versionFormat » {c.FormatVersion} : le contenu attend le format " +
                                "4 (salles hexagonales, « entree », « type », « rotation »).");
                    continue;
                }
                // Library castles use free placement, like the starter castle.
                CheckFreePlacement(path, c.Rooms);
                // Un château de bibliothèque se joue avant d'être attaqué : ses salles doivent respecter les
                // types de salles du contenu.
                // TRADUCTION : un château de bibliothèque se joue avant d'être attaqué : ses salles doivent
                // respecter les types de salles du contenu.
                if (rules.RoomTypes.Count > 0)
                    foreach (var issue in CastleRules.StructureIssues(c, rules.RoomTypes))
                        _errors.Add($"{path} : {issue}");
                // The ceiling is the level-50 room count, and at least 1.
                var maxRooms = Math.Max(1, rules.MaxRooms(50));
                Check(c.RoomCount >= Math.Max(1, rules.MinRooms) && c.RoomCount <= maxRooms,
                      path, $"un château compte de {rules.MinRooms} à {maxRooms} salles (entrée non comprise).");
                // Levels start at 1 and stocks must not be negative.
                Check(c.Level >= 1 && f.Seigneur.Niveau >= 1 && f.Seigneur.Stocks >= 0, path, "niveaux à partir de 1 et stocks positifs.");
                entries.Add((f.Ordre, new LibraryCastle(c, new NpcDefender(f.Seigneur.Nom, f.Seigneur.Niveau, f.Seigneur.Stocks), f.Accroche)));
            }
            // Library order is "ordre", then castle id in Ordinal order.
            return entries.OrderBy(x => x.Order).ThenBy(x => x.Castle.Castle.Id, StringComparer.Ordinal).Select(x => x.Castle).ToList();
        }


        // -- Checksum and data hash. ------------------------------------------------------------------------------
        //
        // The hash summarizes the game data: file names and contents, in Ordinal order.
        // TRADUCTION : le hachage résume les données du jeu : noms et contenus des fichiers, dans l'ordre Ordinal.

        private static string ComputeHash(IReadOnlyDictionary<string, string> files)
        {
            // Each kept file adds its name, a newline, its text without sounds and a newline, in
            // Ordinal order.
            var text = new StringBuilder();
            foreach (var (name, value) in files.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                // Cosmetics are not game data (d07 §1.2): swapping one must not register as a version change.
                // Campaigns and sounds are not game data either.
                // TRADUCTION : les cosmétiques, les campagnes et les sons ne sont pas des données du jeu — les
                // changer ne doit pas s'annoncer comme un changement de version.
                if (Cosmetics.IsCosmeticFile(name) || CampaignDef.IsCampaignFile(name) || SoundSettings.IsSoundFile(name)) continue;
                // The raw text is hashed, not the canonical form, so a whitespace-only change to a
                // kept file changes the hash.
                text.Append(name).Append('\n').Append(SoundSettings.WithoutSounds(value)).Append('\n');
            }
            // SHA-256 over the UTF-8 bytes; only the first 8 bytes are kept, giving 16 lowercase
            // hex digits.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()));
            return Convert.ToHexString(bytes, 0, 8).ToLowerInvariant();
        }

        // -- The progression law (doc 05) et ce qui en dépend : les ensembles et les gemmes.

        private ProgressionRules BuildProgression(ReglesProgression? r)
        {
            // Missing progression rules give defaults; every later level check uses the resulting
            // MaxLevel.
            if (r == null) return new ProgressionRules();
            // Maximum level 2 to 200; growth 1 to 25 % per level.
            Check(r.NiveauMax is >= 2 and <= 200, ProgressionPath, "« niveauMax » : de 2 à 200.");
            Check(r.CroissanceParNiveauPourcent is >= 1 and <= 25, ProgressionPath,
                "« croissanceParNiveauPourcent » : de 1 à 25 (au-delà, la puissance au niveau maximal devient démesurée).");
            // XP per level needs 1 ≤ first ≤ last.
            Check(r.XpParNiveau.Premier >= 1 && r.XpParNiveau.Dernier >= r.XpParNiveau.Premier, ProgressionPath,
                "« xpParNiveau » : 1 ≤ premier ≤ dernier.");
            Check(r.NiveauxAuDessusDansLaListe is >= 0 and <= 20, ProgressionPath,
                "« niveauxAuDessusDansLaListe » : de 0 à 20.");
            var p = r.PierresDePouvoir;
            // The power tree unlocks between level 1 and the maximum.
            Check(p.NiveauArbre >= 1 && p.NiveauArbre <= r.NiveauMax, ProgressionPath,
                "« pierresDePouvoir.niveauArbre » : de 1 au niveau maximal.");
            Check(p.Renforcement.Couts.Count is >= 0 and <= 10
                  && p.Renforcement.Couts.All(c => c >= 1), ProgressionPath,
                "« pierresDePouvoir.renforcement.couts » : 10 niveaux au plus, " +
                "chacun coûtant au moins une pierre.");
            Check(p.Renforcement.BonusPourcentParNiveau is >= 0 and <= 100, ProgressionPath,
                "« pierresDePouvoir.renforcement.bonusPourcentParNiveau » : de 0 à 100.");
            // Socketing takes four costs, for the 2nd to the 5th socket, each at least 1.
            Check(p.Percage.Count == 4 && p.Percage.All(c => c >= 1), ProgressionPath,
                "« pierresDePouvoir.percage » : 4 coûts (2e à 5e emplacement), chacun d'au moins une pierre.");
            return new ProgressionRules
            {
                MaxLevel = r.NiveauMax, GrowthPercent = r.CroissanceParNiveauPourcent,
                FirstLevelXp = r.XpParNiveau.Premier, LastLevelXp = r.XpParNiveau.Dernier,
                LadderLevelsAbove = r.NiveauxAuDessusDansLaListe, PowerTreeLevel = p.NiveauArbre,
                UpgradeCosts = p.Renforcement.Couts, UpgradePercentPerLevel = p.Renforcement.BonusPourcentParNiveau,
                SocketCosts = p.Percage,
            };
        }

        private Dictionary<string, ItemSetDef> BuildSets(List<(string Path, FicheEnsemble Value)> files)
        {
            // Sets are keyed by id; a duplicate is reported and replaces the earlier set.
            var sets = new Dictionary<string, ItemSetDef>();
            foreach (var (path, f) in files)
            {
                Check(!sets.ContainsKey(f.Id), path, $"l'identifiant d'ensemble « {f.Id} » est déjà utilisé.");
                Check(f.Paliers.Count > 0, path, "« paliers » : au moins un.");
                // Piece counts must rise strictly from at least 2 up to 7: 2, 4, 6 passes; 2, 2
                // fails.
                var last = 1;
                foreach (var t in f.Paliers)
                {
                    Check(t.Pieces > last && t.Pieces <= 7, path, "« paliers » : nombres de pièces croissants, de 2 à 7.");
                    last = t.Pieces;
                    // Set bonuses are hero effects, with no target, cost or sight change.
                    CheckHeroEffects(t.Effets, path, $"paliers[{t.Pieces}].effets");
                }
                sets[f.Id] = new ItemSetDef(f.Id, f.Nom, f.Description,
                    f.Paliers.Select(t => new SetBonus(t.Pieces, Modifiers.From(t.Effets))).ToList());
            }
            return sets;
        }

        private (List<RuneColorDef> Colors, Dictionary<string, RuneDef> ByTypeId) BuildRunes(
            List<(string Path, FicheRune Value)> files, ProgressionRules progression)
        {
            // Each file is one gem colour holding 1 to 5 ranks.
            var colors = new List<RuneColorDef>();
            var byId = new Dictionary<string, RuneDef>();
            foreach (var (path, f) in files)
            {
                Check(colors.All(c => c.Id != f.Id), path, $"la couleur de gemme « {f.Id} » est déjà utilisée.");
                Check(IsColor(f.Couleur), path, "« couleur » au format #rrvvbb.");
                Check(f.PoidsButin >= 0, path, "« poidsButin » positif ou nul.");
                Check(f.Rangs.Count is >= 1 and <= 5, path, "« rangs » : de 1 à 5.");
                // A colour always accepts itself, so "accepte" lists other colours only, without
                // repeats.
                Check(f.Accepte.All(a => a != f.Id) && f.Accepte.Distinct().Count() == f.Accepte.Count, path,
                    "« accepte » : d'autres couleurs que la sienne (toujours acceptée), sans doublon.");
                var types = new List<RuneDef>();
                int last = 0;
                for (int i = 0; i < f.Rangs.Count; i++)
                {
                    var t = f.Rangs[i];
                    // Rank levels must rise strictly and stay within the maximum level.
                    Check(t.Niveau > last && t.Niveau <= progression.MaxLevel, path, $"rangs[{i}] : niveaux croissants, de 1 au niveau maximal.");
                    last = t.Niveau;
                    CheckHeroEffects(t.Effets, path, $"rangs[{i}].effets");
                    // Un type tient d'un niveau au prochain (doc 03 §4) ; le dernier dure jusqu'au niveau maximal.
                    int highest = i + 1 < f.Rangs.Count ? Math.Max(t.Niveau, f.Rangs[i + 1].Niveau - 1) : progression.MaxLevel;
                    // A rank's id is the colour id, a dash and its 1-based rank, so the third rank
                    // of colour x is "x-3". The type lasts up to the level before the next rank,
                    // and the last up to the maximum level: ranks at 1, 20, 40 with a maximum of
                    // 60 cover 1–19, 20–39 and 40–60.
                    var type = new RuneDef($"{f.Id}-{i + 1}", t.Nom, f.Id, f.Nom, f.Couleur, f.Rare, i + 1,
                                           t.Niveau, highest, Modifiers.From(t.Effets));
                    types.Add(type);
                    byId[type.Id] = type;
                }
                colors.Add(new RuneColorDef(f.Id, f.Nom, f.Couleur, f.Description, f.PoidsButin, f.Rare, types, f.Accepte));
            }
            // Accepted colours are checked only after every colour is loaded, so files can refer
            // to each other in any order.
            foreach (var c in colors)
                foreach (var other in c.Accepts)
                    Check(colors.Any(x => x.Id == other), $"{GemsFolder}/{c.Id}.json",
                          $"« accepte » : couleur de gemme « {other} » inconnue.");
            // At least one colour must have drop weight, unless there are no colours at all.
            Check(colors.Sum(c => c.DropWeight) > 0 || colors.Count == 0, GemsFolder + "/", "au moins une couleur doit avoir un « poidsButin » non nul.");
            return (colors, byId);
        }

        // -- Classes, their talents and their spells (doc 04 §9-§10). -------------

        /// <summary>Every playable class's spell catalogue; its balance fields run to the progression cap.</summary>
        private Dictionary<string, ClassKit> BuildKits(List<(string Path, FicheSorts Value)> files,
                                                       IReadOnlyList<HeroClassDef> classes, ProgressionRules progression)
        {
            // Each file gives one class's spells and passives.
            var kits = new Dictionary<string, ClassKit>();
            foreach (var (path, f) in files)
            {
                var klass = classes.FirstOrDefault(c => c.Id == f.Classe);
                Check(klass != null, path, $"classe « {f.Classe} » inconnue dans {ClassesPath}.");
                Check(!kits.ContainsKey(f.Classe), path, $"la classe « {f.Classe} » a déjà ses sorts.");
                var spells = new List<SpellDef>();
                foreach (var s in f.Sorts)
                {
                    var where = $"sort « {s.Id} »";
                    Check(spells.All(x => x.Id != s.Id), path, where + " en double.");
                    Check(s.Niveau >= 1 && s.Niveau <= progression.MaxLevel, path, where + " : « niveau » de 1 au niveau maximal.");
                    // An unknown behaviour name is reported and that spell skipped.
                    if (!Spells.Ids.TryGetValue(s.Comportement, out var behavior))
                    { _errors.Add($"{path} : {where} : comportement « {s.Comportement} » inconnu ({string.Join(", ", Spells.Ids.Keys)})."); continue; }
                    // An available class may only use behaviours that Spells reports as
                    // implemented.
                    if (klass is { Available: true }) Check(Spells.IsImplemented(behavior), path,
                        where + " : le comportement « " + s.Comportement + " » n'est pas encore programmé, la classe ne peut pas être disponible.");
                    spells.Add(BuildSpell(path, where, f.Classe, s, behavior));
                }
                var passives = new List<PassiveDef>();
                foreach (var p in f.Passifs)
                {
                    Check(passives.All(x => x.Id != p.Id), path, $"passif « {p.Id} » en double.");
                    Check(p.Niveau >= 1 && p.Niveau <= progression.MaxLevel, path, $"passif « {p.Id} » : « niveau » de 1 au niveau maximal.");
                    CheckHeroEffects(p.Effets, path, p.Id + ".effets");
                    passives.Add(new PassiveDef(p.Id, p.Nom, p.Description, f.Classe, p.Niveau, Modifiers.From(p.Effets)));
                }
                var defaults = f.SortsDeDepart;
                // One to four starting spells, each existing and available at level 1; the
                // starting passive must also be a level-1 passive.
                Check(defaults.Count is >= 1 and <= Spells.Slots, path, "« sortsDeDepart » : de 1 à 4 sorts.");
                foreach (var id in defaults)
                    Check(spells.Any(x => x.Id == id && x.Level == 1), path, $"sort de départ « {id} » : inconnu ou pas disponible au niveau 1.");
                Check(passives.Any(x => x.Id == f.PassifDeDepart && x.Level == 1), path, $"passif de départ « {f.PassifDeDepart} » : inconnu ou pas disponible au niveau 1.");
                // Spells and passives are sorted by level; OrderBy is stable, so file order holds
                // within a level.
                kits[f.Classe] = new ClassKit
                {
                    ClassId = f.Classe,
                    Spells = spells.OrderBy(x => x.Level).ToList(), Passives = passives.OrderBy(x => x.Level).ToList(),
                    DefaultSpells = defaults, DefaultPassive = f.PassifDeDepart,
                };
            }
            // A class without a spell file is an error.
            foreach (var c in classes.Where(c => !kits.ContainsKey(c.Id)))
                _errors.Add($"{SpellsFolder}/ : la classe « {c.Id} » n'a pas de fichier de sorts.");
            return kits;
        }

        private SpellDef BuildSpell(string path, string where, string classId, FicheSort s, SpellBehavior behavior)
        {
            // At least 0.5 s of recharge, which is 15 ticks.
            Check(s.Recharge >= 0.5m, path, where + " : « recharge » d'au moins 0,5 s.");
            Check(s.Cout >= 0 && s.Gain >= 0 && s.Degats >= 0 && s.SoinPourcent is >= 0 and <= 100, path,
                where + " : « cout », « gain », « degats » positifs ou nuls, « soinPourcent » de 0 à 100.");
            Check(s.VitesseDeplacementPourcent is > 0 and <= 200, path, where + " : « vitesseDeplacementPourcent » de 1 à 200.");
            // A missing "renfort" block is treated as one with every field at 0.
            var r = s.Renfort ?? new RenfortSort();
            Check(r.DegatsPourcent is >= 0 and <= 100 && r.ReductionDegatsPourcent is >= 0 and <= 75
                  && r.VitessePourcent is >= -50 and <= 100, path,
                where + " : « renfort » : degatsPourcent de 0 à 100, reductionDegatsPourcent de 0 à 75, vitessePourcent de −50 à 100.");
            // Each behaviour has its own required fields; a shout needs a non-zero buff.
            switch (behavior)
            {
                case SpellBehavior.Dash: Check(s.Duree > 0 && s.Vitesse > 0, path, where + " (ruée) : « duree » et « vitesse » strictement positives."); break;
                case SpellBehavior.Whirl: Check(s.Duree > 0 && s.Intervalle > 0 && s.Rayon > 0 && s.Degats > 0, path,
                    where + " (tourbillon) : « duree », « intervalle », « rayon » et « degats » strictement positifs."); break;
                case SpellBehavior.Nova: Check(s.Rayon > 0 && (s.Degats > 0 || s.Etourdissement > 0), path,
                    where + " (onde) : « rayon » positif, et des dégâts ou un étourdissement."); break;
                case SpellBehavior.Strike: Check(s.Portee > 0 && s.Degats > 0 && s.Angle is > 0 and <= 360, path,
                    where + " (frappe) : « portee » et « degats » positifs, « angle » de 1 à 360."); break;
                case SpellBehavior.Shout: Check(s.Duree > 0 && (r.DegatsPourcent != 0 || r.ReductionDegatsPourcent != 0 || r.VitessePourcent != 0), path,
                    where + " (cri) : « duree » positive et un « renfort »."); break;
                case SpellBehavior.Heal: Check(s.SoinPourcent > 0, path, where + " (soin) : « soinPourcent » positif."); break;
            }
            // Durations use ToTicks with a floor of one tick, but a zero duration, interval or
            // stun stays 0 ticks. Without an angle, ArcCos is Fix.One.
            return new SpellDef
            {
                Id = s.Id, Name = s.Nom, Description = s.Description, ClassId = classId, Level = s.Niveau, Behavior = behavior,
                CooldownTicks = Math.Max(1, ToTicks(s.Recharge)), Cost = s.Cout, Gain = s.Gain, Damage = s.Degats,
                DurationTicks = s.Duree > 0 ? Math.Max(1, ToTicks(s.Duree)) : 0,
                IntervalTicks = s.Intervalle > 0 ? Math.Max(1, ToTicks(s.Intervalle)) : 0,
                Radius = ToFix(s.Rayon), Range = ToFix(s.Portee),
                ArcCos = s.Angle > 0 ? ToFix(ContentLoader.Cos(s.Angle / 2)) : Fix.One,
                Speed = ToFix(s.Vitesse), MovePercent = s.VitesseDeplacementPourcent,
                StunTicks = s.Etourdissement > 0 ? Math.Max(1, ToTicks(s.Etourdissement)) : 0,
                HealPercent = s.SoinPourcent,
                BuffDamage = r.DegatsPourcent, BuffArmor = r.ReductionDegatsPourcent, BuffSpeed = r.VitessePourcent,
            };
        }

        private Dictionary<string, TalentTree> BuildPowerTrees(
            List<(string Path, FicheArbrePouvoir Value)> files, IReadOnlyList<HeroClassDef> classes)
        {
            // One power tree per class, untargeted, with zero base and per-level points.
            var trees = new Dictionary<string, TalentTree>();
            foreach (var (path, f) in files)
            {
                Check(classes.Any(c => c.Id == f.Classe), path, $"classe « {f.Classe} » inconnue dans {ClassesPath}.");
                Check(!trees.ContainsKey(f.Classe), path, $"la classe « {f.Classe} » a déjà un arbre de pouvoir.");
                CheckCaps(f.PlafondsPourcent, path);
                var tree = BuildTree(path, f.Classe, 0, 0, f.Branches, f.Talents, targeted: false);
                tree.MinPercent = f.PlafondsPourcent.Min;
                tree.MaxPercent = f.PlafondsPourcent.Max;
                trees[f.Classe] = tree;
            }
            // A class without a power tree is an error.
            foreach (var c in classes.Where(c => !trees.ContainsKey(c.Id)))
                _errors.Add($"{PowerTreesFolder}/ : la classe « {c.Id} » n'a pas d'arbre de pouvoir.");
            return trees;
        }

        /// <summary>
        /// Hero-side effects: untargeted, with no cost or sight change.
        /// </summary>
        private void CheckHeroEffects(Effets e, string path, string field)
        {
            CheckEffects(e, path, field, false);
            Check(e.CoutPourcent == 0, path, $"« {field}.coutPourcent » ne concerne que les éléments de château.");
            Check(e.Vue == 0, path, $"« {field}.vue » ne concerne que les monstres.");
        }

        /// <summary>The drop values used when the inventory rules have no « pince » block.</summary>
        private static readonly DropRules DefaultDrops = new();

        /// <summary>
        /// A missing required integer is reported and read as 0.
        /// </summary>
        private int D(int? v, string field, string path) { Check(v != null, path, $"« {field} » est obligatoire pour ce piège."); return v ?? 0; }
        /// <summary>
        /// A missing decimal is reported and read as 1, a positive value, so Ticks and the range
        /// checks do not add a second error.
        /// </summary>
        private decimal R(decimal? v, string field, string path) { Check(v != null, path, $"« {field} » est obligatoire pour ce piège."); return v ?? 1; }

        /// <summary>
        /// Inclusive 0 to 100.
        /// </summary>
        private static bool IsPercent(int v) => v is >= 0 and <= 100;

        private const string BiomesFolder = "biomes";
        private const string CastlePath = "regles/chateau.json";
        private const string CastleTalentsPath = "talents/chateau.json";
        private const string ClassesPath = "regles/classes.json";
        /// <summary>
        /// An id refused in the building folder.
        /// </summary>
        private const string PillarId = "pilier";
        private const string CosmeticsFolder = "cosmetiques";
        private const string CosmeticsPath = "regles/cosmetiques.json";
        private const string CustomizationFolder = "personnalisation";
        /// <summary>
        /// The class whose hero file supplies HeroStats.
        /// </summary>
        private const string DefaultHeroClass = "rempart";
        private const string DefaultTreeOwner = "chateau";
        private const string DomainPath = "regles/domaine.json";
        private const string EffectsFolder = "effets";
        private const string EncragePath = "talents/encrage.json";
        private const string GemsFolder = "gemmes";
        private const string BossesFolder = "boss";
        private const string MiniBossesFolder = "mini-boss";
        private const string HeroesFolder = "heros";
        private const string HeroTalentsFolder = "talents/heros";
        private const string IaPath = "regles/ia-validation.json";
        private const string InventoryPath = "regles/inventaire.json";
        private const string ItemsFolder = "objets";
        private const string LibraryFolder = "chateaux";
        private const string LootPath = "regles/pillage.json";
        private const string MusicPath = "regles/musiques.json";
        /// <summary>
        /// Used as the reported path for checks that span every monster file.
        /// </summary>
        private const string MonsterPath = "monstres/";
        private const string ProgressionPath = "regles/progression.json";
        private const string PowerTreesFolder = "talents/pouvoir";
        private const string RaidPath = "regles/raid.json";
        /// <summary>
        /// Reserved target words; boss ids must not use any of them.
        /// </summary>
        private const string RoomTarget = "salle";
        private const string ExitTarget = "salle-de-sortie";
        private const string GuardianTarget = "gardien";
        private const string MonstersTarget = "monstres";
        private const string TrapsTarget = "pieges";
        private const string AllTarget = "tous";
        private const string SalleFolder = "salles";
        private const string SetsFolder = "ensembles";
        private const string SpellsFolder = "sorts";
        /// <summary>
        /// The starter castle's file.
        /// </summary>
        private const string StarterPath = "regles/brouillon-de-depart.json";
        private const string TerrainKind = "terrain";
    }
}
