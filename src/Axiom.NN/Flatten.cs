namespace Axiom.NN;

/// <summary>
/// The flatten module: collapses a contiguous run of dims into one, precisely an element-count-preserving
/// view (Torch <c>Flatten</c>). The forward is one reshape, so it is differentiable through the
/// autograd's reshape backward (the gradient reshapes back). The defaults keep the leading batch dim
/// and flatten the rest.
/// </summary>
public sealed class Flatten : Module
{
    private readonly int startDim;
    private readonly int endDim;

    /// <summary>Initialize a flatten over an inclusive dim range (Torch-style negative dims).</summary>
    /// <param name="startDim">The first flattened dim; negative counts from the end. Default 1 (keep batch).</param>
    /// <param name="endDim">The last flattened dim, inclusive; negative counts from the end. Default -1 (to the end).</param>
    public Flatten(int startDim = 1, int endDim = -1)
    {
        // Stored unresolved because the rank is unknown until an input arrives. Range errors
        // surface only in Forward or OutputShape.
        this.startDim = startDim;
        this.endDim = endDim;
    }

    /// <summary>The first flattened dim as given (may be negative).</summary>
    internal int StartDim => startDim;

    /// <summary>The last flattened dim as given, inclusive (may be negative).</summary>
    internal int EndDim => endDim;

    /// <inheritdoc />
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return input.Reshape(Fold([.. input.Shape]));
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape) => new(Fold(inputShape.AsSpan()));

    /// <summary>Collapse the dim range into one extent (product of the range), other dims unchanged.</summary>
    private long[] Fold(ReadOnlySpan<long> dims)
    {
        var rank = dims.Length;
        var start = Normalize(startDim, rank);
        var end = Normalize(endDim, rank);
        // Compared after normalization, so start 1 with end -1 is valid at any rank of 2 or more.
        if (start > end)
        {
            throw new ArgumentException($"Flatten start dim {startDim} must not follow end dim {endDim}.");
        }

        var span = 1L;
        for (var index = start; index <= end; index++)
        {
            span *= dims[index];
        }

        // The range of end - start + 1 dims collapses into one. Example: [2, 3, 4, 5] with start 1
        // and end -1 gives span 60 and length 4 - 2 = 2, so [2, 60]. When start equals end the
        // shape is unchanged.
        var folded = new long[rank - (end - start)];
        for (var index = 0; index < start; index++)
        {
            folded[index] = dims[index];
        }

        folded[start] = span;
        for (var index = end + 1; index < rank; index++)
        {
            folded[index - (end - start)] = dims[index];
        }

        return folded;
    }

    /// <summary>Resolve a Torch-style (possibly negative) dim into the in-range index.</summary>
    private static int Normalize(int dim, int rank)
    {
        // With rank zero every dim is out of range, so a scalar input always throws.
        var normalized = dim < 0 ? dim + rank : dim;
        if (normalized < 0 || normalized >= rank)
        {
            throw new ArgumentException($"Flatten dim {dim} is out of range for rank {rank}.");
        }

        return normalized;
    }
}
