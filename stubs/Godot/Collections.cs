/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): the typed engine array
 * that Node.GetChildren and Input.GetConnectedJoypads return, a plain list here.
 */
namespace Godot.Collections;

/// <summary>Tableau typé du moteur.</summary>
public sealed class Array<T> : System.Collections.ObjectModel.Collection<T>
{
    public Array() { }
    public Array(IEnumerable<T> items) : base(items.ToList()) { }
}
