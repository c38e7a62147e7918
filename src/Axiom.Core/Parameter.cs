namespace Axiom.Core;

/// <summary>A trainable leaf tensor: its <see cref="Value"/> requires a gradient and owns it.</summary>
public sealed class Parameter : IDisposable
{
    /// <summary>Initializes a new instance of the <see cref="Parameter"/> class around a leaf tensor, which it takes over.</summary>
    /// <param name="value">The tensor; it leaves the current dispose scope.</param>
    public Parameter(Tensor value)
    {
        ArgumentNullException.ThrowIfNull(value);
        DisposeScope.Current?.Detach(value.Handle);
        value.RequiresGrad = true;
        value.OwnsGrad = true;
        Value = value;
    }

    /// <summary>Gets the parameter's tensor.</summary>
    public Tensor Value { get; }

    /// <summary>Disposes the tensor.</summary>
    public void Dispose() => Value.Dispose();
}
