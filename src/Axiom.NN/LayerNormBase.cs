using System;
using System.Collections.Generic;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// The shared core of normalization layers over a fixed trailing axis block: a stored
/// <c>normalizedShape</c>, an epsilon for variance stability, and a learned per-element
/// <see cref="Weight"/> broadcast over the normalized block.
/// </summary>
/// <remarks>
/// Subclasses choose <i>what</i> to subtract and divide by (mean, root-mean-square) and
/// whether a learned shift exists; this base owns the state and the shape checks they all
/// perform identically — verifying the input's trailing axes match the normalized shape on
/// the forward pass and reporting the (unchanged) input shape for building.
/// </remarks>
public abstract class LayerNormBase : Module
{
    private readonly long[] normalizedShape;
    private readonly long[] reductionDims;
    private readonly double eps;
    private readonly Parameter weight;

    private protected LayerNormBase(
        long[] normalizedShape,
        double eps,
        Dtype dtype,
        Device? device)
    {
        ArgumentNullException.ThrowIfNull(normalizedShape);
        // Zero epsilon is accepted; only negative values are rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(eps);
        if (normalizedShape.Length == 0)
        {
            throw new ArgumentException(
                GetType().Name + " requires at least one normalized axis.", nameof(normalizedShape));
        }

        foreach (long dim in normalizedShape)
        {
            if (dim <= 0)
            {
                throw new ArgumentException(
                    $"{GetType().Name} normalized axes must be positive, got {dim}.", nameof(normalizedShape));
            }
        }

        // Copy the caller's array so later changes to it cannot alter the stored shape or the
        // weight's shape.
        this.normalizedShape = (long[])normalizedShape.Clone();
        this.eps = eps;
        reductionDims = new long[normalizedShape.Length];
        for (int axis = 0; axis < reductionDims.Length; axis++)
        {
            // Negative axis indices counted from the end, so rank-2 normalization gives [-2, -1]
            // whatever the input rank.
            reductionDims[axis] = axis - reductionDims.Length;
        }

        // Starts as all ones, so the learned scale begins as identity over exactly the normalized
        // block.
        weight = RegisterParameter("weight", Init.Ones, this.normalizedShape, dtype, device);
    }

    /// <summary>Gets the trailing axes this layer normalizes over, outermost-first as given.</summary>
    public IReadOnlyList<long> NormalizedShape => normalizedShape;

    /// <summary>Gets the variance-stabilizing epsilon added to the variance before the reciprocal square root.</summary>
    public double Eps => eps;

    private protected Parameter Weight => weight;

    private protected long[] ReductionDims => reductionDims;

    /// <inheritdoc />
    /// <remarks>
    /// A shape-preserving operation, predicted exactly: reports the input shape provided the
    /// trailing axes match the normalized shape, and raises otherwise — so a wiring mistake
    /// surfaces before the model has ever run.
    /// </remarks>
    public override Shape OutputShape(Shape inputShape)
    {
        EnsureTrailingMatches(inputShape);
        // The same shape object comes back unchanged on success.
        return inputShape;
    }

    private protected void EnsureTrailingMatches(IReadOnlyList<long> dims)
    {
        int rank = dims.Count;
        int normRank = normalizedShape.Length;
        // Checked first so the trailing-index arithmetic below never goes negative.
        if (rank < normRank)
        {
            throw new ArgumentException(
                $"{GetType().Name} expects a rank of at least {normRank} to cover its normalized axes, got {rank}.",
                nameof(dims));
        }

        for (int k = 0; k < normRank; k++)
        {
            // Aligns normalized axis k with input axis rank-normRank+k: input [4, 10, 16] against
            // [10, 16] compares axes 1 and 2.
            if (dims[rank - normRank + k] != normalizedShape[k])
            {
                throw new ArgumentException(
                    $"{GetType().Name} expects trailing axes [{string.Join(", ", normalizedShape)}], got a trailing dimension of {dims[rank - normRank + k]} at axis {rank - normRank + k}.",
                    nameof(dims));
            }
        }
    }
}
