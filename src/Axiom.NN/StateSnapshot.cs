using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// An immutable deep copy of a module's state, made by <see cref="Module.CaptureState" />: same names, same
/// shapes, same dtypes, same byte contents — but every tensor is owned by
/// the snapshot alone, so later optimizer steps on the model mutate their
/// own storage and leave these bytes untouched.
/// </summary>
/// <remarks>
/// <para>
/// Taking a snapshot costs one full copy of the model's memory, which is why
/// it is a deliberate call rather than something done routinely.
/// </para>
/// <para>
/// A snapshot owns its tensors: dispose it to release them, or load it into a
/// model and dispose it afterwards — <see cref="Module.RestoreState" />
/// copies the bytes into the model's own storage, so a disposed snapshot
/// leaves the loaded model fully intact.
/// </para>
/// </remarks>
public sealed class StateSnapshot : IDisposable
{
    private readonly Dictionary<string, Tensor> values;
    private bool disposed;

    internal StateSnapshot(Dictionary<string, Tensor> values)
    {
        this.values = values;
    }

    internal IReadOnlyDictionary<string, Tensor> Values
    {
        get
        {
            // Once disposed, the snapshot throws instead of handing out its cleared dictionary, so
            // it cannot be restored as if it were an empty state.
            ObjectDisposedException.ThrowIf(disposed, this);
            return values;
        }
    }

    /// <summary>
    /// Releases the snapshot's tensors. Idempotent.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Marked disposed before the tensors are released, so repeat calls return at once.
        disposed = true;
        foreach (Tensor value in values.Values)
        {
            value.Dispose();
        }

        values.Clear();
    }
}
