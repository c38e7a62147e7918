using Axiom.Core;
using ScalarType = TorchSharp.torch.ScalarType;

namespace Axiom.NN;

/// <summary>Small metric helpers that produce interop-ready scalars.</summary>
/// <remarks>
/// Usage:
/// <code>
/// double accuracy = Metric.Accuracy(logits, labels);
/// double tokenAccuracy = Metric.MaskedAccuracy(logits, targets, mask);
/// </code>
/// Metrics are evaluation utilities, not training state. They perform ordinary
/// tensor operations and materialize only small scalar summaries for callbacks,
/// examples, and Python result dictionaries.
/// </remarks>
public static class Metric
{
    /// <summary>
    /// Computes prediction accuracy as a fraction in the range [0, 1].
    /// </summary>
    /// <remarks>
    /// Usage:
    /// <code>
    /// double accuracy = Metric.Accuracy(logits, labels); // logits [N, C], labels [N]
    /// double accuracy = Metric.Accuracy(
    ///     predictedLabels,
    ///     labels); // predictedLabels [N]
    /// </code>
    /// Rank-two inputs are argmaxed along <paramref name="dim"/> before comparing
    /// with <paramref name="target"/>. Inputs may be rank one or rank two;
    /// labels must be rank one and Int64.
    /// </remarks>
    public static double Accuracy(Tensor predictions, Tensor target, long dim = 1)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(target);

        if (target.Rank != 1 || target.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                "accuracy expects a 1-D Int64 label tensor.",
                nameof(target));
        }

        if (predictions.Rank == 1)
        {
            if (predictions.Dtype != Dtype.Int64)
            {
                throw new ArgumentException(
                    "accuracy expects rank-1 predicted labels to be Int64.",
                    nameof(predictions));
            }

            return Score(predictions, target);
        }

        // Argmax without keepDim turns [N, C] logits into [N] labels aligned with target. The
        // default dim of 1 is the class axis.
        using var predicted = predictions.Argmax(dim, false);
        return Score(predicted, target);
    }

    private static double Score(Tensor predicted, Tensor target)
    {
        // Only element counts are compared, so any prediction tensor with N elements is paired
        // index by index with the labels.
        if (predicted.Count != target.Count)
        {
            throw new ArgumentException(
                $"accuracy batch mismatch: {predicted.Count} predictions against {target.Count} labels.",
                nameof(target));
        }

        // An empty batch returns 0 rather than dividing zero by zero.
        if (target.Count == 0)
        {
            return 0.0;
        }

        using var matches = predicted.Eq(target);
        // The Bool matches are summed as Int64 so the result is a count. Example: 3 matches out of
        // 4 labels give 0.75.
        using var total = matches.Sum(null, false, ScalarType.Int64);
        // The count is cast to double before dividing, which avoids integer division.
        return (double)total.ToScalar<long>() / target.Count;
    }

    /// <summary>
    /// Computes accuracy over sequence positions where <paramref name="mask"/> is true.
    /// </summary>
    /// <remarks>
    /// Usage:
    /// <code>
    /// double accuracy = Metric.MaskedAccuracy(
    ///     logits,
    ///     targets,
    ///     mask); // logits [B, T, C], targets/mask [B, T]
    /// double accuracy = Metric.MaskedAccuracy(
    ///     predictedTokens,
    ///     targets,
    ///     mask); // predictedTokens [B, T]
    /// </code>
    /// Rank-three inputs are argmaxed along <paramref name="dim"/>. Targets and
    /// masks have shape [B, T]. Padding positions do not contribute to the
    /// numerator or denominator.
    /// </remarks>
    public static double MaskedAccuracy(
        Tensor predictions,
        Tensor target,
        Tensor mask,
        long dim = 2)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(mask);

        if (target.Rank != 2 || target.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                "masked accuracy expects a 2-D Int64 target tensor.",
                nameof(target));
        }

        if (mask.Rank != 2 || mask.Dtype != Dtype.Bool)
        {
            throw new ArgumentException(
                "masked accuracy expects a 2-D Bool sequence mask.",
                nameof(mask));
        }

        if (predictions.Rank == 2)
        {
            if (predictions.Dtype != Dtype.Int64)
            {
                throw new ArgumentException(
                    "masked accuracy expects rank-2 predicted tokens to be Int64.",
                    nameof(predictions));
            }

            return Score(predictions, target, mask);
        }

        // The default dim of 2 is the class axis of [B, T, C] logits, which leaves [B, T] tokens.
        using var predicted = predictions.Argmax(dim, false);
        return Score(predicted, target, mask);
    }

    private static double Score(Tensor predicted, Tensor target, Tensor mask)
    {
        if (predicted.Shape[0] != target.Shape[0] ||
            predicted.Shape[1] != target.Shape[1] ||
            mask.Shape[0] != target.Shape[0] ||
            mask.Shape[1] != target.Shape[1])
        {
            throw new ArgumentException(
                $"masked accuracy shape mismatch: predictions [{predicted.Shape[0]}, {predicted.Shape[1]}] " +
                $"against targets [{target.Shape[0]}, {target.Shape[1]}] and mask [{mask.Shape[0]}, {mask.Shape[1]}].",
                nameof(target));
        }

        using var valid = mask.Sum(null, false, ScalarType.Int64);
        long denominator = valid.ToScalar<long>();
        // A fully padded batch returns 0 instead of dividing by zero, mirroring the empty case in
        // the unmasked overload.
        if (denominator == 0)
        {
            return 0.0;
        }

        using var matches = predicted.Eq(target);
        // ANDing with the mask drops padded positions where prediction and target happen to agree.
        // Example: 2 correct out of 3 valid positions gives about 0.667, whatever the padding
        // holds.
        using var maskedMatches = matches.LogicalAnd(mask);
        using var correct = maskedMatches.Sum(null, false, ScalarType.Int64);
        return (double)correct.ToScalar<long>() / denominator;
    }
}
