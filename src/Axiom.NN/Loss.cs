using System;
using Axiom.Core;
using ScalarType = TorchSharp.torch.ScalarType;

namespace Axiom.NN;

/// <summary>
/// Differentiable loss functions, composed from the existing graph-supported operators so
/// gradients flow without any custom backward implementation.
/// </summary>
public static class Loss
{
    /// <summary>Mean squared error between <paramref name="prediction"/> and <paramref name="target"/>.</summary>
    public static Tensor MeanSquaredError(
        Tensor prediction,
        Tensor target,
        Reduction reduction = Reduction.Mean)
    {
        ArgumentNullException.ThrowIfNull(prediction);
        ArgumentNullException.ThrowIfNull(target);

        Tensor residual = prediction - target;
        // Squaring by self-multiplication stays within graph-supported operators. Example:
        // prediction [1, 3] against target [0, 1] gives squares 1 and 4, so Mean returns 2.5 and
        // Sum returns 5.
        return Reduce(residual * residual, reduction);
    }

    /// <summary>
    /// Softmax cross-entropy from class logits <paramref name="logits"/> and integer class
    /// labels <paramref name="target"/>.
    /// </summary>
    /// <param name="logits">Shape <c>[batch, classes]</c>.</param>
    /// <param name="target">Shape <c>[batch]</c>, dtype <see cref="Dtype.Int64"/>.</param>
    public static Tensor CrossEntropy(
        Tensor logits,
        Tensor target,
        Reduction reduction = Reduction.Mean)
    {
        ArgumentNullException.ThrowIfNull(logits);
        ArgumentNullException.ThrowIfNull(target);

        if (logits.Rank != 2)
        {
            throw new ArgumentException(
                $"cross-entropy expects 2-D logits [batch, classes], got rank {logits.Rank}.", nameof(logits));
        }

        if (target.Rank != 1 || target.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                "cross-entropy expects a 1-D Int64 label tensor.", nameof(target));
        }

        if (target.Shape[0] != logits.Shape[0])
        {
            throw new ArgumentException(
                $"cross-entropy batch mismatch: {logits.Shape[0]} logits rows against {target.Shape[0]} labels.",
                nameof(target));
        }

        long batch = logits.Shape[0];
        Tensor logProbabilities = logits.LogSoftmax(dim: 1);
        // Gather needs an index of the source's rank, so the [batch] labels become [batch, 1], one
        // class column per row.
        Tensor index = target.Reshape(batch, 1);
        // The result is -log p[label] per row. Example: a row with log-probabilities [-0.1, -2.3]
        // and label 1 costs 2.3.
        Tensor perSample = logProbabilities.Gather(1, index).Reshape(batch).Neg();
        return Reduce(perSample, reduction);
    }

    /// <summary>
    /// Softmax cross-entropy over padded per-token logits: <paramref name="logits"/>
    /// [N, T, V] against integer targets [N, T], contributing only where the Bool
    /// <paramref name="mask"/> [N, T] is set — the masked counterpart of
    /// <see cref="CrossEntropy"/> for sequence models, where the loss must not
    /// depend on how sequences were padded.
    /// </summary>
    public static Tensor MaskedCrossEntropy(
        Tensor logits,
        Tensor target,
        Tensor mask,
        Reduction reduction = Reduction.Mean)
    {
        ArgumentNullException.ThrowIfNull(logits);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(mask);

        if (logits.Rank != 3)
        {
            throw new ArgumentException(
                $"masked cross-entropy expects 3-D logits [N, T, V], got rank {logits.Rank}.",
                nameof(logits));
        }

        if (target.Rank != 2 || target.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                "masked cross-entropy expects a 2-D Int64 target tensor.", nameof(target));
        }

        if (mask.Rank != 2 || mask.Dtype != Dtype.Bool)
        {
            throw new ArgumentException(
                "masked cross-entropy expects a 2-D Bool sequence mask.", nameof(mask));
        }

        long batch = logits.Shape[0];
        long time = logits.Shape[1];
        if (target.Shape[0] != batch || target.Shape[1] != time
            || mask.Shape[0] != batch || mask.Shape[1] != time)
        {
            throw new ArgumentException(
                $"masked cross-entropy shape mismatch: logits [{batch}, {time}] against targets "
                + $"[{target.Shape[0]}, {target.Shape[1]}] and mask [{mask.Shape[0]}, {mask.Shape[1]}].",
                nameof(target));
        }

        Tensor logProbabilities = logits.LogSoftmax(dim: 2);
        Tensor index = target.Reshape(batch, time, 1);
        // Padded positions are zeroed after the gather, so Sum and Mean ignore them. With
        // Reduction.None the full [N, T] grid is returned, with zeros at padding.
        Tensor perToken = logProbabilities.Gather(2, index).Reshape(batch, time).Neg()
            .MaskedFill(mask.LogicalNot(), 0);
        // ReduceMasked is used instead of Reduce because a plain mean would divide by N*T and
        // count padding. Example: losses [1, 2, 3, pad] with three valid tokens give 6 / 3 = 2.
        return ReduceMasked(perToken, mask, reduction);
    }

    /// <summary>
    /// Mean-reduces the contributing entries: the sum over all padded entries divided by the
    /// count of those inside the mask, clamped at one so a fully padded batch yields zero
    /// rather than a division by zero.
    /// </summary>
    private static Tensor ReduceMasked(Tensor perToken, Tensor mask, Reduction reduction) =>
        reduction switch
        {
            Reduction.None => perToken,
            Reduction.Sum => perToken.Sum(),
            Reduction.Mean => perToken.Sum().Div(
                mask.Sum(scalarType: ScalarType.Int64).To(perToken)
                    .ClampMin(1)),
            _ => throw new ArgumentOutOfRangeException(
                nameof(reduction), reduction, "Unknown reduction mode.")
        };

    /// <summary>
    /// Mean divides by the full element count, so it is only used where no entry is padding.
    /// </summary>
    private static Tensor Reduce(Tensor terms, Reduction reduction) =>
        reduction switch
        {
            Reduction.None => terms,
            Reduction.Mean => terms.Mean(),
            Reduction.Sum => terms.Sum(),
            _ => throw new ArgumentOutOfRangeException(
                nameof(reduction), reduction, "Unknown reduction mode.")
        };
}
