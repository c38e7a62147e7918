/*
 * Multiplies matrices over the last two axes. Batch axes are broadcast to one shape, with each
 * output matrix built by a triple loop. A backward function is recorded that returns the gradient
 * for each operand.
 */
namespace Axiom.Core;

/// <summary>Matrix products.</summary>
public sealed partial class Tensor
{
    /// <summary>
    /// The matrix product over the last two axes, broadcasting the leading (batch) axes; a 1-D
    /// operand is treated as a row (left) or column (right) vector and that axis is dropped.
    /// </summary>
    /// <param name="other">The right operand.</param>
    public Tensor Matmul(Tensor other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (Rank == 1)
        {
            // A 1-D left operand becomes a 1×k row. If the right operand is also 1-D, the inner
            // call already drops its column axis, so the final squeeze of -1 leaves a scalar;
            // otherwise -2 drops the added row.
            return Unsqueeze(0).Matmul(other).Squeeze(other.Rank == 1 ? -1 : -2);
        }

        if (other.Rank == 1)
        {
            return Matmul(other.Unsqueeze(1)).Squeeze(-1);
        }

        long n = dims[^2], k = dims[^1], m = other.dims[^1];
        if (other.dims[^2] != k)
        {
            throw new ArgumentException($"Matmul shape mismatch: {Shape} against {other.Shape}.", nameof(other));
        }

        long[] batch = BroadcastShape(dims[..^2], other.dims[..^2]);
        int[]? ia = Offsets(batch, dims[..^2]);
        int[]? ib = Offsets(batch, other.dims[..^2]);
        double[] a = Data;
        double[] b = other.Data;
        long batches = ElementCount(batch);
        var y = new double[batches * n * m];
        for (long p = 0; p < batches; p++)
        {
            // A null offset map means batch p reads operand matrix p directly.
            long aBase = (ia?[p] ?? p) * n * k;
            long bBase = (ib?[p] ?? p) * k * m;
            long yBase = p * n * m;
            for (long i = 0; i < n; i++)
            {
                // The i, t, j order reads b and writes y along contiguous rows; y starts at zero,
                // so += accumulates.
                for (long t = 0; t < k; t++)
                {
                    double av = a[aBase + (i * k) + t];
                    long bRow = bBase + (t * m);
                    long yRow = yBase + (i * m);
                    for (long j = 0; j < m; j++)
                    {
                        y[yRow + j] += av * b[bRow + j];
                    }
                }
            }
        }

        Tensor left = Saved();
        Tensor right = other.Saved();
        long[] leftDims = dims;
        long[] rightDims = other.dims;
        // SumTo folds broadcast batch axes back: for a [2,3,4] left and a [4,5] right, the right
        // gradient [2,4,5] sums to [4,5].
        return new Tensor(y, [.. batch, n, m], Dtype.Promote(Dtype, other.Dtype)).Record(
            g =>
            [
                g.Matmul(right.Transpose(-2, -1)).SumTo(leftDims),
                left.Transpose(-2, -1).Matmul(g).SumTo(rightDims),
            ],
            this,
            other);
    }
}
