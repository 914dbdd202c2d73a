/*
 * Monster behaviour states: idle, chasing, winding up, charging, recovering.
 */
namespace Forteresse.Simulation.Sim;

public enum MonsterState
{
    Idle,
    Chase,
    Windup,
    Charging,
    Recover,
}
