using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Collapses the time axis of a sequence encoding, leaving one vector per example.
/// </summary>
public sealed class SequencePool : Module
{
    private readonly SequencePooling mode;

    /// <summary>
    /// Initializes a new instance of the <see cref="SequencePool"/> class.
    /// </summary>
    /// <param name="mode">
    /// How the time axis is collapsed.
    /// </param>
    public SequencePool(SequencePooling mode = SequencePooling.Last)
    {
        this.mode = mode;
    }

    /// <summary>
    /// Gets the mode by which the time axis is collapsed.
    /// </summary>
    public SequencePooling Mode => mode;

    /// <inheritdoc />
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Rank != 3)
        {
            throw new ArgumentException($"{nameof(SequencePool)} requires a rank-three [N, T, H] input, got rank {input.Rank}.", nameof(input));
        }

        SequenceMaskScope? scope = SequenceMaskScope.Current;
        // With no ambient scope, padding is pooled like real tokens across the full width T.
        return scope is null ? PoolWhole(input) : PoolMasked(input, Validate(scope, input));
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Rank != 3)
        {
            throw new ArgumentException($"{nameof(SequencePool)} requires a rank-three [N, T, H] input shape, got rank {inputShape.Rank}.", nameof(inputShape));
        }

        // [N, T, H] becomes [N, H]. The time axis is gone in every mode.
        return new Shape([inputShape[0], inputShape[2]]);
    }

    /// <summary>
    /// Collapses a rectangular sequence along a fixed axis.
    /// </summary>
    private Tensor PoolWhole(Tensor input) => mode switch
    {
        SequencePooling.Mean => input.Mean(dim: 1),
        SequencePooling.Max => input.Max(dim: 1).Values,
        _ => input.Select(dim: 1, input.Shape[1] - 1),
    };

    /// <summary>
    /// Collapses a ragged sequence along its token count rather than its width.
    /// </summary>
    private Tensor PoolMasked(Tensor input, SequenceMaskScope scope) => mode switch
    {
        SequencePooling.Mean => MaskedMean(input, scope.Mask, scope.Lengths),
        SequencePooling.Max => MaskedMax(input, scope.Mask),
        _ => Last(input, scope.Lengths),
    };

    /// <summary>
    /// Averages over the tokens a row really has.
    /// </summary>
    /// <remarks>
    /// The padded positions are zeroed and the sum is divided by the token count, so the mean is
    /// the one the row would have had were its padding removed. The count is floored at one, which
    /// leaves an empty row at zero rather than producing a division by zero.
    /// </remarks>
    private static Tensor MaskedMean(Tensor input, Tensor mask, Tensor lengths)
    {
        // The mask [N, T] becomes [N, T, 1] so it broadcasts over H.
        Tensor padded = mask.LogicalNot().Unsqueeze(2);
        Tensor sum = input.MaskedFill(padded, 0).Sum(dim: 1);
        // Example: lengths [3, 0] divide by [3, 1]. A zero-length row whose mask is all false has
        // a zero sum and stays at zero.
        return sum.Div(lengths.ClampMin(1).Reshape([input.Shape[0], 1]));
    }

    /// <summary>
    /// Takes the largest value at each position over the tokens a row really has.
    /// </summary>
    private static Tensor MaskedMax(Tensor input, Tensor mask)
    {
        Tensor padded = mask.LogicalNot().Unsqueeze(2);
        // −∞ means padding never wins. A row with no real tokens comes out as −∞ at every
        // position.
        return input.MaskedFill(padded, double.NegativeInfinity).Max(dim: 1).Values;
    }

    /// <summary>
    /// Reads the encoding at each row's final real token.
    /// </summary>
    private static Tensor Last(Tensor input, Tensor lengths)
    {
        long batch = input.Shape[0];
        long width = input.Shape[2];
        // Example: lengths [3, 0] give indices [2, 0]. The clamp keeps a zero-length row in range,
        // and the index is broadcast over H for Gather.
        Tensor index = lengths.ClampMin(1).Subtract(1).Reshape([batch, 1, 1]).BroadcastTo(new long[] { batch, 1, width });
        // Zero-length rows read position 0 and are then zeroed, which matches MaskedMean for an
        // empty row.
        return input.Gather(dim: 1, index).Squeeze(1).MaskedFill(lengths.Eq(0).Reshape([batch, 1]), 0);
    }

    private static SequenceMaskScope Validate(SequenceMaskScope scope, Tensor input)
    {
        scope.ValidatedMask(input);
        // Lengths is checked here because ValidatedMask checks only the mask.
        if (scope.Lengths.Rank != 1 || scope.Lengths.Shape[0] != input.Shape[0])
        {
            throw new ArgumentException(
                $"The ambient sequence lengths must be [{input.Shape[0]}] to match the input batch, got [{string.Join(", ", scope.Lengths.Shape)}].",
                nameof(input));
        }

        return scope;
    }
}
