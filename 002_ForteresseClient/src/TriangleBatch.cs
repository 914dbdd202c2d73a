/*
 * Accumulates filled polygons as indexed triangles and submits them to the RenderingServer on
 * Flush. TriangleBatch keeps one set of lists for all colours. TextureBatch keeps one group per
 * texture, because each submitted triangle array takes a single texture. Both split convex
 * polygons into fans from their first point and empty their lists after flushing, so one batch can
 * be reused pass after pass.
 */
using System.Collections.Generic;
using Godot;

namespace Forteresse.Client;

/// <summary>Polygones colorés, un seul appel GPU pour tout le lot.</summary>
public sealed class TriangleBatch
{
    readonly List<Vector2> _points = new();
    readonly List<Color> _colors = new();
    readonly List<int> _indices = new();

    /// <summary>Polygone convexe, pris en éventail.</summary>
    public void Add(Vector2[] polygon, Color color)
    {
        var i0 = _points.Count;
        foreach (var p in polygon) { _points.Add(p); _colors.Add(color); }
        // A polygon with n points gives n−2 triangles. A quad added at i0 = 4 gives (4,5,6) and
        // (4,6,7). Fewer than three points adds vertices but no triangles.
        for (var i = 1; i < polygon.Length - 1; i++)
        {
            _indices.Add(i0); _indices.Add(i0 + i); _indices.Add(i0 + i + 1);
        }
    }

    public void AddLine(Vector2 a, Vector2 b, float width, Color color)
    {
        // The perpendicular offset, half the width on each side, turns the segment into a quad.
        var t = (b - a).Orthogonal().Normalized() * (width / 2);
        Add(new[] { a - t, b - t, b + t, a + t }, color);
    }

    public void Flush(CanvasItem ci)
    {
        // An empty batch makes no call, but the lists are cleared either way.
        if (_indices.Count > 0)
            RenderingServer.CanvasItemAddTriangleArray(ci.GetCanvasItem(), _indices.ToArray(), _points.ToArray(), _colors.ToArray());
        _points.Clear(); _colors.Clear(); _indices.Clear();
    }
}

/// <summary>Polygones remplis d'une texture, un appel GPU par texture.</summary>
public sealed class TextureBatch
{
    sealed class Group
    {
        public readonly List<Vector2> Points = new();
        public readonly List<Vector2> Uvs = new();
        public readonly List<Color> Colors = new();
        public readonly List<int> Indices = new();
    }

    /// <summary>
    /// Groups stay in the dictionary after a flush; they are emptied and reused for the same
    /// texture.
    /// </summary>
    readonly Dictionary<Texture2D, Group> _groups = new();

    public void Add(Texture2D texture, Vector2[] polygon, Vector2[] uvs, Color color)
    {
        if (!_groups.TryGetValue(texture, out var group))
            _groups[texture] = group = new Group();
        var i0 = group.Points.Count;
        for (var i = 0; i < polygon.Length; i++)
        {
            group.Points.Add(polygon[i]);
            group.Uvs.Add(uvs[i]);
            group.Colors.Add(color);
        }
        for (var i = 1; i < polygon.Length - 1; i++)
        {
            group.Indices.Add(i0); group.Indices.Add(i0 + i); group.Indices.Add(i0 + i + 1);
        }
    }

    public void Flush(CanvasItem ci)
    {
        foreach (var (texture, group) in _groups)
        {
            // A group left empty by the previous flush is skipped.
            if (group.Indices.Count > 0)
                RenderingServer.CanvasItemAddTriangleArray(
                    ci.GetCanvasItem(), group.Indices.ToArray(), group.Points.ToArray(),
                    group.Colors.ToArray(), group.Uvs.ToArray(), null, null, texture.GetRid());
            group.Points.Clear(); group.Uvs.Clear(); group.Colors.Clear(); group.Indices.Clear();
        }
    }
}
