using System.Collections;

namespace Axiom.Core;

/// <summary>The dimensions of a tensor, outermost first.</summary>
public sealed class Shape : IReadOnlyList<long>, IEquatable<Shape>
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

    /// <summary>Returns a copy of the dimensions.</summary>
    public long[] ToArray() => (long[])dims.Clone();

    /// <inheritdoc />
    public IEnumerator<long> GetEnumerator() => ((IEnumerable<long>)dims).GetEnumerator();

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <inheritdoc />
    public bool Equals(Shape? other) => other is not null && dims.AsSpan().SequenceEqual(other.dims);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as Shape);

    /// <inheritdoc />
    public override int GetHashCode() => dims.Aggregate(17, (hash, dim) => (hash * 31) + dim.GetHashCode());

    /// <inheritdoc />
    public override string ToString() => "[" + string.Join(", ", dims) + "]";
}
