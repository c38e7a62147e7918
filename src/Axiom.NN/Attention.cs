using Axiom.Core;

namespace Axiom.NN;

/// <summary>The scaled dot product attention kernel and its causal mask.</summary>
public static class Attention
{
    /// <summary>The key block width of the streaming pass taken inside a <see cref="FusedAttentionScope"/>.</summary>
    private const long KeyBlock = 32;

    /// <summary>
    /// Computes <c>softmax(q · kᵀ / √D + mask) · v</c> over <c>[N, H, T, D]</c> heads. Inside a
    /// <see cref="FusedAttentionScope"/> the same result comes from a streaming pass over key blocks
    /// with a running maximum and sum (online softmax); gradients flow either way.
    /// </summary>
    /// <param name="query">The query heads, <c>[N, H, TQuery, D]</c>.</param>
    /// <param name="key">The key heads, <c>[N, H, TKey, D]</c>.</param>
    /// <param name="value">The value heads, <c>[N, H, TKey, DValue]</c>.</param>
    /// <param name="mask">
    /// <c>null</c>, or a mask broadcastable against <c>[N, H, TQuery, TKey]</c>: a Bool keep-mask
    /// (false positions get zero weight and each row is renormalised; a fully masked row gives
    /// zeros) or a floating mask added to the scores.
    /// </param>
    /// <returns>The attended values, <c>[N, H, TQuery, DValue]</c>.</returns>
    public static Tensor ScaledDotProduct(Tensor query, Tensor key, Tensor value, Tensor? mask = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        Tensor scaled = query.Mul(1d / Math.Sqrt(query.Shape[^1]));
        long keys = key.Shape[^2];
        long block = FusedAttentionScope.IsActive ? KeyBlock : Math.Max(keys, 1);
        Tensor? max = null, sum = null, acc = null;
        for (long start = 0; start < keys; start += block)
        {
            long width = Math.Min(block, keys - start);
            Tensor scores = scaled.Matmul(key.Narrow(-2, start, width).Transpose(-2, -1));
            if (mask is not null)
            {
                Tensor part = mask.Rank == 0 || mask.Shape[^1] == 1 ? mask : mask.Narrow(-1, start, width);
                scores = part.Dtype == Dtype.Bool
                    ? scores.MaskedFill(part.LogicalNot(), double.NegativeInfinity)
                    : scores.Add(part);
            }

            // The running maximum is a constant shift (softmax does not depend on it), so it is
            // detached; a row with no finite score yet shifts by zero instead of -∞.
            Tensor blockMax = (max is null ? scores.Detach() : Tensor.Cat([max, scores.Detach()], -1)).Max(-1, keepdim: true).Values;
            Tensor shift = blockMax.MaskedFill(blockMax.Eq(double.NegativeInfinity), 0d);
            Tensor weights = scores.Sub(shift).Exp();
            Tensor blockSum = weights.Sum(-1, true);
            Tensor blockAcc = weights.Matmul(value.Narrow(-2, start, width));
            if (max is null)
            {
                (sum, acc) = (blockSum, blockAcc);
            }
            else
            {
                Tensor rescale = max.Sub(shift).Exp();
                (sum, acc) = (sum!.Mul(rescale).Add(blockSum), acc!.Mul(rescale).Add(blockAcc));
            }

            max = blockMax;
        }

        // The maximum contributes exp(0) = 1, so a row with any finite score sums to at least 1;
        // a fully masked row sums to 0 and, clamped, gives zeros rather than NaN.
        return acc!.Div(sum!.ClampMin(1d));
    }

    /// <summary>The additive causal mask <c>[1, 1, T, T]</c>: 0 on and below the diagonal, -∞ above.</summary>
    /// <param name="length">The sequence length <c>T</c>.</param>
    /// <param name="dtype">The floating dtype of the mask.</param>
    /// <param name="device">The device, or <see langword="null"/> for the CPU.</param>
    public static Tensor CausalMask(long length, Dtype dtype, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var values = new double[length * length];
        for (long row = 0; row < length; row++)
        {
            for (long column = row + 1; column < length; column++)
            {
                values[(row * length) + column] = double.NegativeInfinity;
            }
        }

        return Tensor.FromArray(values, [1, 1, length, length], dtype, device);
    }
}
