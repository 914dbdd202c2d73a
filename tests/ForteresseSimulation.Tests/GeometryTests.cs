/*
 * Hex grid and fixed-point geometry: cube distance, rotation, the centre of a cell and back, and
 * the distance from a point to a cell's hexagon.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Maths;
using Xunit;

namespace Forteresse.Simulation.Tests;

public class GeometryTests
{
    [Fact]
    public void HexDistanceAndRotationFollowCubeCoordinates()
    {
        Assert.Equal(2, Hex.Zero.DistanceTo(new Hex(2, -1)));
        Assert.Equal(3, new Hex(1, 2).Length);
        // Six steps of 60° bring a cell back; one step keeps its distance to the centre.
        var h = new Hex(2, -1);
        Assert.Equal(h, h.Rotate(6));
        Assert.Equal(h, h.Rotate(-1).Rotate(1));
        Assert.Equal(h.Length, h.Rotate(1).Length);
        Assert.Equal(HexDirs.All[0], HexDirs.All[0].Opposite().Opposite());
        Assert.Equal(1, h.Neighbor(HexDirs.All[0]).DistanceTo(h));
    }

    [Fact]
    public void CellAtInvertsCenterAndDistanceIsNegativeInside()
    {
        for (int q = -4; q <= 4; q++)
            for (int r = -4; r <= 4; r++)
            {
                var cell = new Hex(q, r);
                var center = HexGeometry.Center(cell);
                Assert.Equal(cell, HexGeometry.CellAt(center));
                Assert.True(HexGeometry.DistanceToCell(center, cell) < Fix.Zero);
            }
        // A point two cells away lies outside the hexagon, by more than one cell's inner radius.
        var far = HexGeometry.Center(new Hex(2, 0));
        Assert.True(HexGeometry.DistanceToCell(far, Hex.Zero) > HexGeometry.InnerRadius);
    }

    [Fact]
    public void FixedPointArithmeticIsExact()
    {
        Assert.Equal(Fix.FromInt(3), Fix.FromInt(6) / Fix.FromInt(2));
        Assert.Equal(Fix.Half, Fix.Milli(500));
        Assert.Equal(Fix.FromInt(3), Fix.Sqrt(Fix.FromInt(9)));
        Assert.Equal(-2, Fix.Ratio(-3, 2).FloorToInt());
        Assert.Equal(2, Fix.Ratio(3, 2).RoundToInt());
        // Angles in tenths of a degree, 0 along +X and +Y down: 90° points down.
        Assert.Equal(new FixVec2(Fix.Zero, Fix.One), FixVec2.FromAngle(900));
        Assert.Equal(FixVec2.Right, FixVec2.FromAngle(3600));
        Assert.True(Fix.Abs(FixVec2.FromAngle(HexGeometry.AngleOf(HexDirs.All[1])).Length - Fix.One) <= Fix.FromRaw(2));
    }
}
