namespace Axiom.Memory;

/// <summary>While open on this thread, no op records a graph. Scopes nest.</summary>
public sealed class NoGradScope : IDisposable
{
    private bool disposed;

    /// <summary>Initializes a new instance of the <see cref="NoGradScope"/> class and disables gradients.</summary>
    public NoGradScope() => GradMode.Disable();

    /// <summary>Restores the gradient mode in force before the scope opened.</summary>
    public void Dispose()
    {
        if (!disposed)
        {
            disposed = true;
            GradMode.Restore();
        }
    }
}
