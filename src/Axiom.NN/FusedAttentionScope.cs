namespace Axiom.NN;

/// <summary>
/// The per-thread scope that switches self-attention to the fused streaming kernel while it is
/// alive. Nested scopes shadow and restore; dispose on the creating thread.
/// </summary>
public sealed class FusedAttentionScope : IDisposable
{
    /// <summary>
    /// Per-thread, so opening a scope never switches attention running on other threads.
    /// </summary>
    [ThreadStatic]
    private static FusedAttentionScope? current;
    private readonly FusedAttentionScope? parent;
    private bool disposed;

    /// <summary>Enter the scope, capturing and shadowing any enclosing one on this thread.</summary>
    /// <remarks>Create and <see cref="Dispose"/> on the same thread; exit restores the parent.</remarks>
    public FusedAttentionScope()
    {
        // Scopes form a stack through parent; the newest one shadows the enclosing scope.
        parent = current;
        current = this;
    }

    /// <summary>
    /// Whether self-attention should take the fused kernel: any open scope on the calling thread.
    /// </summary>
    public static bool IsActive => current is not null;

    /// <summary>Exit the scope, restoring the enclosing one as current.</summary>
    public void Dispose()
    {
        // A repeated Dispose returns early, so it cannot reset current a second time.
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Restores this scope's parent, not null. Disposing out of order therefore sets current to
        // this scope's parent even while an inner scope is still open.
        current = parent;
    }
}
