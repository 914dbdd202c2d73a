using System;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Online;

/// <summary>
/// Timing rules shared by the client and the server.
/// </summary>
public static class OnlineRules
{
    /// <summary>How long a session may stay idle.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(2);

    /// <summary>How long a ticket stays valid.</summary>
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(20);

    /// <summary>How often a client sends its pending inputs.</summary>
    public static readonly TimeSpan BatchInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A generous bound on the ticks a client may have produced once <paramref name="elapsed"/> has passed: the
    /// clock runs at 30 Hz, with 10% and 90 ticks of slack.
    /// </summary>
    public static int MaxTicksAfter(TimeSpan elapsed) => (int)(elapsed.TotalSeconds * RaidSimulation.TicksPerSecond * 1.10) + 90;
}
