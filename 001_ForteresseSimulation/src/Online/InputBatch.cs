/*
 * Collects per-tick simulation inputs as runs for sending, and turns received runs back into
 * inputs. Each run is a two-element array holding a count, then a packed input. Recording A, A, B
 * gives [2, A] and [1, B], with Count 3.
 */
using System.IO;
using System.Linq;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Online;

/// <summary>
/// The inputs recorded since the last send, run-length encoded as pairs of a count and a packed input.
/// </summary>
public sealed class InputBatch
{
    private List<long[]> _pending = [];

    /// <summary>The number of inputs waiting to be sent.</summary>
    public int Count => _pending.Sum(p => (int)p[0]);

    /// <summary>Adds <paramref name="input"/>, extending the last run when it repeats the same input.</summary>
    public void Record(SimInput input)
    {
        var packed = input.Pack();
        // Only the last run is compared, so A, B, A makes three runs.
        if (_pending.Count > 0 && _pending[^1][1] == packed)
        {
            _pending[^1][0]++;
        }
        else
        {
            _pending.Add([1, packed]);
        }
    }

    /// <summary>Returns the pending runs and starts a new batch.</summary>
    public List<long[]> Take()
    {
        var taken = _pending;
        // A fresh list is installed, so later Record calls leave the returned runs unchanged.
        _pending = [];
        return taken;
    }

    /// <summary>The inputs <paramref name="runs"/> stand for, one per tick.</summary>
    /// <exception cref="InvalidDataException">A run is not a pair or has a negative count.</exception>
    public static IEnumerable<SimInput> Expand(IEnumerable<long[]> runs)
    {
        foreach (var run in runs)
        {
            // A zero count is accepted and yields nothing.
            if (run.Length != 2 || run[0] < 0)
            {
                throw new InvalidDataException("Plage d'entrées invalide.");
            }

            var input = SimInput.Unpack(run[1]);
            for (var i = 0L; i < run[0]; i++)
            {
                yield return input;
            }
        }
    }
}
