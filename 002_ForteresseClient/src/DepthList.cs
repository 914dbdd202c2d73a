/*
 * Collects draw callbacks with a depth key and runs them at Flush in ascending key order, breaking
 * ties by order of addition, then empties itself for the next pass.
 */
using System;
using System.Collections.Generic;

namespace Forteresse.Client;

/// <summary>Tri par clé ascendante : de l'arrière vers le premier plan, à clé égale
/// dans l'ordre d'ajout.</summary>
public sealed class DepthList
{
    readonly List<(float Key, int Serial, Action Draw)> _items = new();

    /// <summary>
    /// The serial is the list size at insertion, which gives each entry a unique rising number.
    /// </summary>
    public void Add(float key, Action draw) => _items.Add((key, _items.Count, draw));

    public void Flush()
    {
        // List.Sort is not stable, so the serial keeps equal keys in the order they were added.
        _items.Sort((a, b) => a.Key != b.Key ? a.Key.CompareTo(b.Key) : a.Serial.CompareTo(b.Serial));
        foreach (var item in _items) item.Draw();
        _items.Clear();
    }
}
