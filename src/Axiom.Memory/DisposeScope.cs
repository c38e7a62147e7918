namespace Axiom.Memory;

/// <summary>
/// Owns the tensors created on this thread while it is the innermost open scope, and disposes
/// every one still registered when it is disposed. Scopes nest.
/// </summary>
public sealed class DisposeScope : IDisposable
{
    [ThreadStatic]
    private static DisposeScope? current;

    private readonly DisposeScope? parent;
    private readonly Dictionary<long, IDisposable> owned = [];
    private bool disposed;

    /// <summary>Initializes a new instance of the <see cref="DisposeScope"/> class and makes it current.</summary>
    public DisposeScope()
    {
        parent = current;
        current = this;
    }

    /// <summary>Gets the innermost open scope on this thread, or <see langword="null"/>.</summary>
    public static DisposeScope? Current => current;

    /// <summary>Unregisters a tensor: the caller owns it from now on.</summary>
    /// <param name="handle">The tensor's handle.</param>
    public void Detach(long handle) => owned.Remove(handle);

    /// <summary>Hands a tensor to the enclosing scope, or unregisters it when this scope is the outermost.</summary>
    /// <param name="handle">The tensor's handle.</param>
    public void MoveToParent(long handle)
    {
        if (owned.Remove(handle, out IDisposable? item))
        {
            parent?.owned.TryAdd(handle, item);
        }
    }

    /// <summary>Disposes every tensor still registered and closes the scope.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        if (current == this)
        {
            current = parent;
        }

        foreach (IDisposable item in owned.Values)
        {
            item.Dispose();
        }

        owned.Clear();
    }

    internal static void Register(long handle, IDisposable item)
    {
        if (current is { } scope)
        {
            scope.owned[handle] = item;
        }
    }
}
