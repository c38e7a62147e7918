using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Builders for the token tensors teacher-forced training and decoding
/// reason about.
/// </summary>
public static class TeacherForcing
{
    /// <summary>
    /// Builds the decoder's input from shifted targets: a full
    /// <paramref name="bos" /> column at position zero followed by every
    /// position but the last, so position <c>t</c> holds the target at
    /// <c>t-1</c> and the output at <em>t</em> predicts <c>target[t]</c>.
    /// Returns an [N, T] Int64 tensor on the target's device.
    /// </summary>
    /// <remarks>
    /// This is the causal-safety device behind splitting the target tensor:
    /// predicting at position <c>t</c> never sees the token at <c>t</c>
    /// itself, only <c>t-1</c> and earlier — the same shift greedy decoding
    /// uses at inference.
    /// </remarks>
    public static Tensor DecoderInput(Tensor target, long bos)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Rank != 2)
        {
            throw new ArgumentException(
                "DecoderInput requires a rank-2 [N, T] target tensor.",
                nameof(target));
        }

        if (target.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                $"DecoderInput requires an Int64 target tensor, got {target.Dtype}.",
                nameof(target));
        }

        long n = target.Shape[0];
        long steps = target.Shape[1];
        // A zero-length time axis would ask Narrow for steps - 1 = -1 columns, so it is rejected
        // first.
        if (steps == 0)
        {
            throw new ArgumentException(
                "DecoderInput requires a positive time axis.",
                nameof(target));
        }

        // The BOS column is built on the host and moved once — one small
        // host-to-device copy per batch, never a per-row readback.
        var seed = new long[n];
        Array.Fill(seed, bos);
        Tensor column = Tensor.FromArray<long>(
            seed,
            [n, 1],
            target.Device);

        // Example: target [[5, 6, 7]] with bos 1 gives [[1, 5, 6]]. The last target column is
        // dropped, so the result keeps the target's [N, T] shape.
        return Tensor.Cat([column, target.Narrow(1, 0, steps - 1)], 1);
    }
}
