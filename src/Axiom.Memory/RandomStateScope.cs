namespace Axiom.Memory;

/// <summary>
/// While open on this thread, <see cref="RandomState.Default"/> is a stream seeded with the
/// scope's seed, so the same seed replays the same draws. Scopes nest.
/// </summary>
public sealed class RandomStateScope : IDisposable
{
    [ThreadStatic]
    private static RandomStateScope? current;

    private readonly RandomStateScope? parent;
    private bool disposed;

    /// <summary>Initializes a new instance of the <see cref="RandomStateScope"/> class.</summary>
    /// <param name="seed">The seed of the scope's stream.</param>
    public RandomStateScope(long seed)
    {
        State = new RandomState(seed);
        parent = current;
        current = this;
    }

    internal static RandomStateScope? Current => current;

    internal RandomState State { get; }

    /// <summary>Closes the scope and restores the enclosing stream.</summary>
    public void Dispose()
    {
        if (!disposed)
        {
            disposed = true;
            current = parent;
        }
    }
}
