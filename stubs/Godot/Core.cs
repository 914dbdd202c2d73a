/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): the object base
 * (GodotObject, RefCounted, Resource), StringName, Variant, Callable, Rid, Error, GD and the main
 * loop's queue. Deferred calls and the continuations posted to the synchronization context wait in
 * one queue that the SceneTree's frame drains, as Godot's message queue and
 * GodotSynchronizationContext do. GD.Print writes to standard output, PushError/PushWarning to
 * standard error.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;

namespace Godot;

/// <summary>Base de tout objet du moteur ; un objet libéré n'est plus valide.</summary>
public class GodotObject : IDisposable
{
    internal bool Freed;

    public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance.Freed;

    public void Dispose() => GC.SuppressFinalize(this);

    public virtual void _Notification(int what) { }

    /// <summary>Appelle la méthode nommée à la fin de l'image, si l'objet vit encore.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        MainQueue.Post(() =>
        {
            if (Freed) return;
            // Les noms du moteur sont en snake_case (« grab_focus ») : on cherche aussi GrabFocus.
            string name = method.ToString(), pascal = string.Concat(name.Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
            var m = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(x => (x.Name == name || x.Name == pascal) && x.GetParameters().Length == args.Length);
            if (m is null) { GD.PushError($"CallDeferred : méthode « {method} » introuvable sur {GetType().Name}."); return; }
            m.Invoke(this, Variant.ToArguments(m.GetParameters(), args));
        });
        return default;
    }
}

/// <summary>Objet compté par références.</summary>
public class RefCounted : GodotObject
{
}

/// <summary>Ressource : donnée chargeable, identifiée par un Rid.</summary>
public class Resource : RefCounted
{
    private Rid _rid;

    public Rid GetRid() => _rid.IsValid ? _rid : _rid = Rid.Next();
}

/// <summary>Nom interné.</summary>
public sealed class StringName
{
    private readonly string _value;

    public StringName(string name) { _value = name ?? ""; }

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from._value;

    public override string ToString() => _value;
}

/// <summary>Identifiant d'une ressource du moteur.</summary>
public readonly struct Rid
{
    private static long _last;

    public Rid(ulong id) { Id = id; }

    public ulong Id { get; }
    public bool IsValid => Id != 0;

    internal static Rid Next() => new((ulong)Interlocked.Increment(ref _last));
}

/// <summary>Valeur de type quelconque.</summary>
public partial struct Variant
{
    private readonly object? _obj;

    private Variant(object? obj) { _obj = obj; }

    public static Variant From<T>(in T from) => new(from);
    public T As<T>() => (T)ToType(_obj, typeof(T))!;
    public string AsString() => _obj switch
    {
        null => "<null>",
        float f => f.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => _obj.ToString() ?? "",
    };

    public static implicit operator Variant(float from) => new(from);
    public static implicit operator Variant(string from) => new(from);

    internal static object? ToType(object? value, Type type)
    {
        if (value is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value)) return value;
        if (type == typeof(string)) return new Variant(value).AsString();
        if (type.IsEnum) return Enum.ToObject(type, value);
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        throw new InvalidCastException($"Variant : {value.GetType().Name} ne se convertit pas en {type.Name}.");
    }

    internal static object?[] ToArguments(ParameterInfo[] parameters, Variant[] args) =>
        parameters.Select((p, i) => ToType(i < args.Length ? args[i]._obj : null, p.ParameterType)).ToArray();
}

/// <summary>Appel différable vers un délégué C#.</summary>
public readonly struct Callable
{
    private readonly Delegate? _delegate;

    private Callable(Delegate d) { _delegate = d; }

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);

    /// <summary>L'objet du moteur qui porte le délégué, s'il y en a un.</summary>
    public GodotObject? Target => _delegate?.Target as GodotObject;

    public Variant Call(params Variant[] args)
    {
        if (_delegate is null) return default;
        if (Target is { } target && !GodotObject.IsInstanceValid(target))
        {
            GD.PushError("Callable : appel sur une instance libérée, ignoré.");
            return default;
        }
        var result = _delegate.DynamicInvoke(Variant.ToArguments(_delegate.Method.GetParameters(), args));
        return result is null ? default : Variant.From(result);
    }

    /// <summary>Appelle le délégué pendant l'étape des appels différés de l'image.</summary>
    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        MainQueue.Post(() => self.Call(args));
    }
}

/// <summary>Codes d'erreur du moteur.</summary>
public enum Error : long
{
    Ok = 0,
    FileCantWrite = 13,
}

/// <summary>Chemin du script qu'une classe C# implémente.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) { Path = path; }
    public string Path { get; }
}

/// <summary>Fonctions globales : sortie console et hasard.</summary>
public static class GD
{
    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static double RandRange(double from, double to) => from + Random.Shared.NextDouble() * (to - from);
}

/// <summary>
/// La file de la boucle principale : appels différés et suites des tâches attendues, vidée par
/// l'image du SceneTree (étape 3).
/// </summary>
internal static class MainQueue
{
    private static readonly ConcurrentQueue<Action> Queue = new();

    public static void Post(Action action) => Queue.Enqueue(action);

    public static void Clear() => Queue.Clear();

    /// <summary>Exécute ce qui attend, et ce qui s'ajoute pendant ce temps (borné).</summary>
    public static void Drain()
    {
        for (int n = 0; n < 100_000 && Queue.TryDequeue(out var action); n++)
        {
            try { action(); }
            catch (Exception e) { GD.PushError((e is TargetInvocationException { InnerException: { } inner } ? inner : e).ToString()); }
        }
    }
}

/// <summary>Contexte de synchronisation de la boucle principale : les suites y sont postées.</summary>
internal sealed class GodotSynchronizationContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => MainQueue.Post(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => d(state);
    public override SynchronizationContext CreateCopy() => this;
}
