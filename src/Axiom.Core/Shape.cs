using System.Collections;

namespace Axiom.Core;

/// <summary>The dimensions of a tensor, outermost first.</summary>
public sealed class Shape : IReadOnlyList<long>
{
    private readonly long[] dims;

    /// <summary>Initializes a new instance of the <see cref="Shape"/> class.</summary>
    /// <param name="dims">The dimensions.</param>
    public Shape(params long[] dims)
    {
        ArgumentNullException.ThrowIfNull(dims);
        this.dims = (long[])dims.Clone();
    }

    /// <summary>Gets the number of dimensions.</summary>
    public int Rank => dims.Length;

    /// <inheritdoc />
    public int Count => dims.Length;

    /// <inheritdoc />
    public long this[int index] => dims[index];

    /// <summary>Returns the dimensions as a read-only span.</summary>
    public ReadOnlySpan<long> AsSpan() => dims;

    /// <inheritdoc />
    public IEnumerator<long> GetEnumerator() => ((IEnumerable<long>)dims).GetEnumerator();

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <inheritdoc />
    public override string ToString() => "[" + string.Join(", ", dims) + "]";
}
