/*
 * Holds the player's audio levels and per-action input bindings, and saves them as indented
 * camelCase JSON. The shared instance is built lazily by Current through Load. Load reads the file
 * or, when it is absent or unreadable, detects the keyboard family, fills in that family's
 * defaults and saves at once; Normalize then repairs whatever was read. Detection tries physical
 * key positions first and falls back to the system locale. The chosen family drives LetterAt,
 * which turns QWERTY positions into the letters of the player's layout when Defaults is built.
 * Callers query and edit bindings through Of, Pressed, Held, Assign and Clear, push volumes with
 * ApplyAudio, and must call Save themselves to keep changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Forteresse.Client;

/// <summary>Les réglages du joueur, enregistrés dans `user://reglages.json`. Tout lit le même bloc en un point : `§6.4`, `DESIGN.md` § Configurations minimale et confortable.
/// Chaque action a jusqu'à trois liaisons ; les défauts partent des positions QWERTY et suivent la famille de clavier.</summary>
public sealed class Settings {
	public const string Path = "user://reglages.json";
	public const int MaxBindings = 3;

	/// <summary>
	/// Enum property values are written as camelCase strings rather than numbers, so the file stays
	/// readable and does not depend on enum numbering.
	/// </summary>
	static readonly JsonSerializerOptions Json = new() {
		WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
	};

	static Settings _current;
	/// <summary>
	/// The first access loads from disk; later accesses return the same instance, so edits made
	/// through Current are seen by every caller for the rest of the process.
	/// </summary>
	public static Settings Current => _current ??= Load();

	// Les réglages de son (`§6.5`), en pourcentages.
	public int MasterVolume { get; set; } = 80;
	public int MusicVolume { get; set; } = 70;
	public int EffectsVolume { get; set; } = 100;
	public bool Muted { get; set; }
	/// Couper le son quand la fenêtre n'a plus le focus.
	public bool MuteInBackground { get; set; }

	public Dictionary<GameAction, List<InputBinding>> Bindings { get; set; } = new();
	public KeyboardFamily Keyboard { get; set; }

	/// Les huit sorts sont des actions consécutives (`§6.0`) : le slot devient un index, pas huit branches.
	public static GameAction SpellAction(int slot) => GameAction.Spell1 + slot;

	/// L'ordre d'affichage du contrôle (DESIGN.md § Récapitulatif des commandes).
	public static readonly IReadOnlyList<(GameAction Action, string Label)> Actions = new[] {
		(GameAction.MoveUp, "Avancer (haut de l'écran)"), (GameAction.MoveDown, "Reculer (bas de l'écran)"),
		(GameAction.MoveLeft, "Aller à gauche"), (GameAction.MoveRight, "Aller à droite"),
		(GameAction.Attack, "Attaque (maintenir)"), (GameAction.Dodge, "Esquive"),
		(GameAction.Spell1, "Sort 1"), (GameAction.Spell2, "Sort 2"), (GameAction.Spell3, "Sort 3"), (GameAction.Spell4, "Sort 4"),
		(GameAction.Potion, "Potion"),
	};

	static Settings Load() {
		string file = GameSession.Global(Path);
		Settings settings = null;
		if (File.Exists(file))
			try { settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), Json); }
			// Un réglage abîmé ne doit pas empêcher le jeu de démarrer.
			catch (Exception e) when (e is JsonException or IOException or NotSupportedException)
				{ GD.PushWarning($"Réglages illisibles, réglages par défaut : {e.Message}"); }
		// A null result covers three cases: no file, a read or parse failure caught above, and a
		// file holding the JSON literal null.
		if (settings == null) {
			settings = new Settings();
			settings.ResetBindings(DetectKeyboard());
			settings.Save();
		}
		// This runs on both paths, so a hand-edited file that lacks actions or holds a volume like
		// 150 is repaired before use. The repair is not written to disk until the next Save.
		settings.Normalize();
		return settings;
	}

	/// Reconstruit les jeux absents et plafonne les listes.
	void Normalize() {
		Bindings ??= new Dictionary<GameAction, List<InputBinding>>();
		var defaults = Defaults(Keyboard);
		foreach (var (action, _) in Actions) {
			// A missing or null list gets the default for the stored Keyboard family. An existing
			// list loses its null entries and is cut to three, so five saved bindings keep only
			// the first three. An empty list stays empty, and the action stays unbound.
			if (!Bindings.TryGetValue(action, out var bound) || bound == null) Bindings[action] = defaults[action];
			else Bindings[action] = bound.Where(b => b != null).Take(MaxBindings).ToList();
		}
		MasterVolume = Math.Clamp(MasterVolume, 0, 100);
		MusicVolume = Math.Clamp(MusicVolume, 0, 100);
		EffectsVolume = Math.Clamp(EffectsVolume, 0, 100);
	}

	public void Save() {
		// Errors are logged rather than thrown, so a read-only settings folder does not stop the
		// game; the settings in memory still apply for this session.
		try { File.WriteAllText(GameSession.Global(Path), JsonSerializer.Serialize(this, Json)); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{ GD.PushWarning($"Réglages non enregistrés : {e.Message}"); }
	}

	public static string FamilyName(KeyboardFamily f) => f switch {
		KeyboardFamily.Azerty => "AZERTY",
		KeyboardFamily.Qwertz => "QWERTZ",
		KeyboardFamily.Other => "autre disposition",
		_ => "QWERTY",
	};

	/// Le clavier du joueur, déduit de la position physique de deux touches de lettres : ZQ en AZERTY, WA en QWERTZ (DESIGN.md § Configurations clavier). Sans affichage, ou si la lecture échoue, la langue système sert de suggestion.
	public static KeyboardFamily DetectKeyboard() {
		// Without a display the physical-key lookup is skipped and the locale decides.
		if (DisplayServer.GetName() != "headless") {
			var w = DisplayServer.KeyboardGetKeycodeFromPhysical(Key.W);
			var a = DisplayServer.KeyboardGetKeycodeFromPhysical(Key.A);
			var y = DisplayServer.KeyboardGetKeycodeFromPhysical(Key.Y);
			// Key.None from either lookup counts as a failed reading and falls through to the
			// locale. If physical W gives Z and physical A gives Q, the result is AZERTY. If W and
			// A are unchanged and physical Y gives Z, the result is QWERTZ. Any other pair gives
			// Other.
			if (w != Key.None && a != Key.None) {
				if (w == Key.Z && a == Key.Q) return KeyboardFamily.Azerty;
				if (w == Key.W && a == Key.A) return y == Key.Z ? KeyboardFamily.Qwertz : KeyboardFamily.Qwerty;
				return KeyboardFamily.Other;
			}
		}
		return FromLocale(OS.GetLocale());
	}

	/// La suggestion de repli : l'AZERTY se repère à la langue. Les langues des régions QWERTZ servent d'indice — un PC en anglais posé en allemand tombera à QWERTY ; le panneau le corrigera d'une touche.
	public static KeyboardFamily FromLocale(string locale) {
		// "en-US" and "en_US" split the same way. The region is the first later segment with two
		// letters, so "zh_Hans_CN" skips "Hans" and takes "CN".
		var parts = locale.Replace('-', '_').Split('_');
		string lang = parts[0].ToLowerInvariant();
		string region = parts.Skip(1).FirstOrDefault(p => p.Length == 2)?.ToUpperInvariant() ?? "";
		// A region the code knows wins over the language: "en_DE" gives QWERTZ, while "fr_CA" has
		// region CA and gives QWERTY. The language decides only when no two-letter region exists,
		// so plain "de" gives QWERTZ and plain "fr" gives AZERTY.
		return region switch {
			"FR" or "BE" or "NE" or "MC" or "DZ" or "MA" or "GA" or "TN" or "SN" or "CI" or "CM" or "ML" or "BF"
				or "TG" or "CG" or "MG" or "BJ" or "CD" => KeyboardFamily.Azerty,
			"HR" or "DE" or "CZ" or "BA" or "LI" or "SI" or "AL" or "AT" or "CH" or "LU" or "HU" or "SK" or "XK" or "RS" => KeyboardFamily.Qwertz,
			"" => lang switch {
				"fr" => KeyboardFamily.Azerty,
				"hr" or "de" or "cs" or "bs" or "sk" or "hu" or "sl" or "sq" or "lb" => KeyboardFamily.Qwertz,
				_ => KeyboardFamily.Qwerty,
			},
			_ => KeyboardFamily.Qwerty,
		};
	}

	/// La position QWERTY → la lettre qui s'y trouve dans la famille donnée. Familles sans lettres connues (`Other`) : la touche locale.
	public static Key LetterAt(KeyboardFamily family, Key qwertyPosition) => family switch {
		KeyboardFamily.Azerty => qwertyPosition switch { Key.A => Key.Q, Key.Q => Key.A, Key.Z => Key.W, Key.W => Key.Z, _ => qwertyPosition },
		KeyboardFamily.Qwertz => qwertyPosition switch { Key.Y => Key.Z, Key.Z => Key.Y, _ => qwertyPosition },
		KeyboardFamily.Other => Ui.LocalKey(qwertyPosition),
		_ => qwertyPosition,
	};

	/// Les défauts, donnés en positions QWERTY pour les lettres ; les chiffres des sorts, la barre d'espace et les flèches restent les mêmes sur toutes les familles.
	public static Dictionary<GameAction, List<InputBinding>> Defaults(KeyboardFamily family) {
		// Letters pass through LetterAt, so MoveUp's W becomes Z on AZERTY. Arrows, Space and
		// modifiers go straight to InputBinding.Label, and the spell digits use
		// InputBinding.Physical. Spell2 starts with three entries, which is already MaxBindings.
		InputBinding L(Key qwertyPosition) => InputBinding.Label(LetterAt(family, qwertyPosition));
		return new() {
			[GameAction.MoveUp] = new() { L(Key.W), InputBinding.Label(Key.Up) },
			[GameAction.MoveDown] = new() { L(Key.S), InputBinding.Label(Key.Down) },
			[GameAction.MoveLeft] = new() { L(Key.A), InputBinding.Label(Key.Left) },
			[GameAction.MoveRight] = new() { L(Key.D), InputBinding.Label(Key.Right) },
			[GameAction.Attack] = new() { InputBinding.Mouse(MouseButton.Left) },
			[GameAction.Dodge] = new() { InputBinding.Label(Key.Space), InputBinding.Label(Key.Shift) },
			[GameAction.Spell1] = new() { InputBinding.Mouse(MouseButton.Right), InputBinding.Physical(Key.Key1) },
			[GameAction.Spell2] = new() { L(Key.Q), InputBinding.Physical(Key.Key2), InputBinding.Label(Key.Ctrl) },
			[GameAction.Spell3] = new() { L(Key.R), InputBinding.Physical(Key.Key3) },
			[GameAction.Spell4] = new() { L(Key.F), InputBinding.Physical(Key.Key4) },
			[GameAction.Potion] = new() { L(Key.E), InputBinding.Label(Key.Delete) },
		};
	}

	/// Repart des défauts de la famille demandée (le bouton du panneau, ou la première visite).
	public void ResetBindings(KeyboardFamily family) { Keyboard = family; Bindings = Defaults(family); }

	/// Les entrées d'une action ; jamais null, pour que l'appelant n'ait pas à le tester.
	public IReadOnlyList<InputBinding> Of(GameAction action) =>
		Bindings.TryGetValue(action, out var list) ? list : Array.Empty<InputBinding>();

	public bool Pressed(GameAction action, InputEvent e) => Of(action).Any(b => b.Matches(e));
	public bool Held(GameAction action) => Of(action).Any(b => b.Held());
	/// <summary>
	/// Only bindings flagged IsMouse count, so a held keyboard binding on the same action is
	/// ignored.
	/// </summary>
	public bool MouseHeld(GameAction action) => Of(action).Any(b => b.IsMouse && b.Held());

	/// Les liaisons d'une action, écrites — pour les rappels d'interface.
	public string Text(GameAction action, string separator = " / ") {
		var bindings = Of(action);
		// An action with no bindings shows a dash instead of an empty string.
		return bindings.Count == 0 ? "—" : string.Join(separator, bindings.Select(b => b.Text()));
	}

	/// Pose une liaison dans le slot donné (ou en complément s'il reste de la place) ; rend l'action qui perd un de ses boutons au passage, pour que l'appelant puisse prévenir. La même liaison posée ailleurs est reprise, pas dupliquée.
	public GameAction? Assign(GameAction action, int index, InputBinding binding) {
		GameAction? displaced = null;
		foreach (var (owner, list) in Bindings)
			if (list.RemoveAll(b => b.SameAs(binding)) > 0 && owner != action) displaced = owner;
		var own = Bindings.TryGetValue(action, out var l) ? l : Bindings[action] = new();
		// An index inside the list replaces that slot. An index at or past the end appends while
		// fewer than three are bound; otherwise nothing is added.
		if (index < own.Count) own[index] = binding;
		else if (own.Count < MaxBindings) own.Add(binding);
		return displaced;
	}

	/// Efface le slot ; vider le dernier est possible : l'action reste muette jusqu'au prochain choix.
	public void Clear(GameAction action, int index) {
		// An index past the end is ignored, and an action with no dictionary entry is left alone.
		if (Bindings.TryGetValue(action, out var list) && index < list.Count) list.RemoveAt(index);
	}

	/// Applique les volumes aux trois bus ; `focused` indique si la fenêtre a le focus.
	public void ApplyAudio(bool focused = true) {
		void Set(string bus, int volume, bool mute) {
			int i = AudioServer.GetBusIndex(bus);
			if (i < 0) return; // Un bus absent est ignoré.
			// Muting at zero is needed because the decibel call never receives zero. Max(volume,
			// 1) keeps the logarithm finite: 0 becomes 0.01, about -40 dB, while 50 maps to 0.5,
			// about -6 dB.
			AudioServer.SetBusMute(i, mute || volume == 0);
			AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Mathf.Max(volume, 1) / 100f));
		}
		// Only Master takes Muted and the background rule. The other two buses are muted only when
		// their own volume is 0.
		Set("Master", MasterVolume, Muted || (MuteInBackground && !focused));
		Set("Musique", MusicVolume, false);
		Set("Bruitages", EffectsVolume, false);
	}
}
