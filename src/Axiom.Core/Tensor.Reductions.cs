using ScalarType = TorchSharp.torch.ScalarType;

namespace Axiom.Core;

/// <summary>Reductions and scans along axes.</summary>
public sealed partial class Tensor
{
    /// <summary>Sums over the given axes (all when <see langword="null"/>); Bool and integer sums are Int64.</summary>
    /// <param name="dims">The axes, or <see langword="null"/> for all.</param>
    /// <param name="keepDimensions">Whether reduced axes stay with size one.</param>
    /// <param name="scalarType">The result type, or <see langword="null"/> for the default promotion.</param>
    public Tensor Sum(long[]? dims = null, bool keepDimensions = false, ScalarType? scalarType = null)
    {
        // Null selects every axis; listed axes are normalized, deduplicated and sorted, so a
        // repeated axis counts once.
        int[] axes = Axes(dims);
        long[] keep = KeptDims(axes);
        // The map sends each input flat index to its slot in the kept shape, in which the reduced
        // axes have size one.
        int[]? map = Offsets(this.dims, keep);
        double[] x = Data;
        var y = new double[ElementCount(keep)];
        for (int i = 0; i < x.Length; i++)
        {
            y[map?[i] ?? i] += x[i];
        }

        // Without an explicit type, float inputs keep their dtype and Bool or integer inputs sum
        // into Int64. For example, [true, true, false] sums to 2 as Int64.
        Dtype dtype = scalarType is { } raw ? Dtype.FromRaw(raw) : Dtype.IsFloatingPoint ? Dtype : Dtype.Int64;
        long[] inputDims = this.dims;
        long[] outDims = keepDimensions ? keep : DropAxes(axes);
        // The gradient is reshaped to the kept shape so that its size-one axes broadcast back over
        // the input.
        return new Tensor(y, outDims, dtype).Record(g => [g.Reshape(keep).BroadcastTo(inputDims)], this);
    }

    /// <summary>Sums over one axis.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="keepdim">Whether the axis stays with size one.</param>
    /// <param name="dtype">The result type, or <see langword="null"/> for the default promotion.</param>
    public Tensor Sum(long dim, bool keepdim = false, ScalarType? dtype = null) => Sum([dim], keepdim, dtype);

    /// <summary>Sums over one axis into a given type.</summary>
    /// <param name="dimension">The axis.</param>
    /// <param name="dtype">The result type.</param>
    public Tensor Sum(long dimension, ScalarType dtype) => Sum([dimension], false, dtype);

    /// <summary>Averages over the given axes (all when <see langword="null"/>).</summary>
    /// <param name="dims">The axes, or <see langword="null"/> for all.</param>
    /// <param name="keepDim">Whether reduced axes stay with size one.</param>
    public Tensor Mean(long[]? dims = null, bool keepDim = false)
    {
        // The divisor is the product of the reduced axis sizes. For shape [2, 3, 4] reduced over
        // axes 0 and 2, it is 8.
        long count = Axes(dims).Aggregate(1L, (product, axis) => product * this.dims[axis]);
        // Integer and Bool inputs are cast to Float32 first, so that the division is not truncated
        // by integer rounding.
        Tensor source = Dtype.IsFloatingPoint ? this : Cast(Dtype.Default);
        return source.Sum(dims, keepDim).Div(count);
    }

    /// <summary>Averages over one axis.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="keepdim">Whether the axis stays with size one.</param>
    public Tensor Mean(long dim, bool keepdim = false) => Mean([dim], keepdim);

    /// <summary>The variance over the given axes.</summary>
    /// <param name="dims">The axes, or <see langword="null"/> for all.</param>
    /// <param name="unbiased">Whether to divide by <c>n - 1</c> rather than <c>n</c>.</param>
    /// <param name="keepDim">Whether reduced axes stay with size one.</param>
    public Tensor Var(long[]? dims = null, bool unbiased = true, bool keepDim = false)
    {
        long count = Axes(dims).Aggregate(1L, (product, axis) => product * this.dims[axis]);
        // The mean keeps its reduced axes so that it broadcasts against this tensor.
        Tensor centered = Sub(Mean(dims, keepDim: true));
        // With unbiased set and only one element, the divisor is 0.
        return centered.Square().Sum(dims, keepDim).Div(unbiased ? count - 1 : count);
    }

    /// <summary>The largest element along an axis, and its index.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="keepdim">Whether the axis stays with size one.</param>
    public (Tensor Values, Tensor Indices) Max(long dim, bool keepdim = false)
    {
        // The indices keep the axis with size one so that Gather can use them along dim; both
        // results are squeezed afterwards unless keepdim is set.
        Tensor indices = Argmax(dim, keepdim: true);
        Tensor values = Gather(dim, indices);
        return keepdim ? (values, indices) : (values.Squeeze(dim), indices.Squeeze(dim));
    }

    /// <summary>The index of the largest element along an axis (the first on ties).</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="keepdim">Whether the axis stays with size one.</param>
    public Tensor Argmax(long dim, bool keepdim = false) => ArgBest(dim, keepdim, static (x, best) => x > best || (double.IsNaN(x) && !double.IsNaN(best)));

    /// <summary>The index of the largest element along an axis.</summary>
    /// <param name="dimension">The axis.</param>
    public Tensor Argmax(int dimension) => Argmax((long)dimension);

    /// <summary>The index of the smallest element along an axis (the first on ties).</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="keepdim">Whether the axis stays with size one.</param>
    public Tensor Argmin(long dim, bool keepdim = false) => ArgBest(dim, keepdim, static (x, best) => x < best);

    /// <summary>The running sum along an axis.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="dtype">The result type, or <see langword="null"/> for the default promotion.</param>
    public Tensor Cumsum(long dim, ScalarType? dtype = null)
    {
        int axis = Axis(dim);
        // The input is cloned because the scan below accumulates in place.
        double[] y = (double[])Data.Clone();
        Scan(axis, (offset, step, length) =>
        {
            for (long k = 1; k < length; k++)
            {
                // Each position adds the already accumulated previous one, so [1, 2, 3] becomes
                // [1, 3, 6].
                y[offset + (k * step)] += y[offset + ((k - 1) * step)];
            }
        });

        Dtype resultDtype = dtype is { } raw ? Dtype.FromRaw(raw) : Dtype.IsFloatingPoint ? Dtype : Dtype.Int64;
        // The gradient is a reversed running sum: for g = [1, 1, 1] the input gradient is [3, 2,
        // 1].
        return new Tensor(y, dims, resultDtype).Record(g => [g.Flip(axis).Cumsum(axis).Flip(axis)], this);
    }

    /// <summary>The log of the running sum of exponentials along an axis.</summary>
    /// <param name="dim">The axis.</param>
    public Tensor Logcumsumexp(long dim)
    {
        int axis = Axis(dim);
        double[] x = Data;
        var y = new double[x.Length];
        Scan(axis, (offset, step, length) =>
        {
            // Starting at negative infinity makes the first output equal to x[0], because
            // LogAddExp returns the other operand.
            double running = double.NegativeInfinity;
            for (long k = 0; k < length; k++)
            {
                long i = offset + (k * step);
                running = LogAddExp(running, x[i]);
                y[i] = running;
            }
        });

        Tensor result = new(y, dims, Dtype);
        // The result's own storage is captured, so the backward pass reads the forward outputs.
        double[] yr = result.Data;
        return result.Record(
            g =>
            {
                // d out_i / d x_j = exp(x_j - out_i) for j <= i.
                double[] gy = g.Data;
                var gx = new double[gy.Length];
                Scan(axis, (offset, step, length) =>
                {
                    for (long j = 0; j < length; j++)
                    {
                        double sum = 0d;
                        // Only outputs at i >= j depend on x_j.
                        for (long i = j; i < length; i++)
                        {
                            double weight = Math.Exp(x[offset + (j * step)] - yr[offset + (i * step)]);
                            // A NaN weight, such as one from -inf minus -inf, contributes nothing.
                            sum += gy[offset + (i * step)] * (double.IsNaN(weight) ? 0d : weight);
                        }

                        gx[offset + (j * step)] = sum;
                    }
                });

                return [new Tensor(gx, dims, g.Dtype)];
            },
            this);
    }

    /// <summary>The softmax along an axis.</summary>
    /// <param name="dim">The axis.</param>
    public Tensor Softmax(long dim)
    {
        // Subtracting the row maximum keeps every exp argument at or below zero. Softmax does not
        // change under a shift, so the values are unaffected.
        Tensor shifted = Sub(RowMax(dim)).Exp();
        return shifted.Div(shifted.Sum([dim], keepDimensions: true));
    }

    /// <summary>The log of the softmax along an axis.</summary>
    /// <param name="dim">The axis.</param>
    public Tensor LogSoftmax(long dim)
    {
        Tensor shifted = Sub(RowMax(dim));
        // This computes shifted - log(sum(exp(shifted))), so exp is never applied to the unshifted
        // values.
        return shifted.Sub(shifted.Exp().Sum([dim], keepDimensions: true).Log());
    }

    /// <summary>The <paramref name="k"/> largest (or smallest) elements along an axis, sorted, and their indices.</summary>
    /// <param name="k">How many.</param>
    /// <param name="dim">The axis.</param>
    /// <param name="largest">Whether to take the largest.</param>
    public (Tensor, Tensor) Topk(long k, long dim = -1, bool largest = true)
    {
        (Tensor values, Tensor indices) = Sort(dim, descending: largest);
        return (values.Narrow(dim, 0, k), indices.Narrow(dim, 0, k));
    }

    /// <summary>Sorts along an axis (stable), returning the values and their original indices.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="descending">Whether the largest comes first.</param>
    public (Tensor, Tensor) Sort(long dim = -1, bool descending = false)
    {
        int axis = Axis(dim);
        double[] x = Data;
        var order = new double[x.Length];
        Scan(axis, (offset, step, length) =>
        {
            long[] index = new long[length];
            for (long k = 0; k < length; k++)
            {
                index[k] = k;
            }

            // OrderBy is stable, so equal keys keep their original order. Descending order negates
            // the key rather than reversing, so ties still come first-seen first. The default
            // double comparer puts NaN first in both directions.
            long[] sorted = [.. index.OrderBy(k => descending ? -x[offset + (k * step)] : x[offset + (k * step)])];
            for (long k = 0; k < length; k++)
            {
                // The indices are stored as doubles in an Int64 tensor.
                order[offset + (k * step)] = sorted[k];
            }
        });

        Tensor indices = new(order, dims, Dtype.Int64);
        // The values come through Gather, so their gradient flows back to this tensor.
        return (Gather(axis, indices), indices);
    }

    /// <summary>Reverses an axis.</summary>
    internal Tensor Flip(int axis)
    {
        double[] x = Data;
        var y = new double[x.Length];
        Scan(axis, (offset, step, length) =>
        {
            for (long k = 0; k < length; k++)
            {
                // Position k reads from the mirrored position, so [a, b, c] becomes [c, b, a].
                y[offset + (k * step)] = x[offset + ((length - 1 - k) * step)];
            }
        });

        // Flipping is its own inverse, so the gradient is flipped back.
        return new Tensor(y, dims, Dtype).Record(g => [g.Flip(axis)], this);
    }

    /// <summary>Calls <paramref name="line"/> with the start offset, stride and length of every line along an axis.</summary>
    internal void Scan(int axis, Action<long, long, long> line)
    {
        // A rank-0 tensor is scanned as one line of length 1.
        long length = dims.Length == 0 ? 1 : dims[axis];
        long inner = 1;
        for (int d = axis + 1; d < dims.Length; d++)
        {
            inner *= dims[d];
        }

        // Max guards against a zero-sized axis. For example, dims [2, 3, 4] on axis 1 give length
        // 3, inner 4 and outer 2: eight lines starting at o * 12 + i, each with stride 4.
        long outer = Count / Math.Max(length * inner, 1);
        for (long o = 0; o < outer; o++)
        {
            for (long i = 0; i < inner; i++)
            {
                line((o * length * inner) + i, inner, length);
            }
        }
    }

    private static double LogAddExp(double a, double b)
    {
        // The infinite cases return early so that -inf - -inf, which is NaN, never reaches the
        // formula below.
        if (double.IsNegativeInfinity(a))
        {
            return b;
        }

        if (double.IsNegativeInfinity(b))
        {
            return a;
        }

        double max = Math.Max(a, b);
        // Factoring out the maximum keeps Exp from overflowing. For a = b = 1000, the result is
        // 1000 + log 2.
        return max + Math.Log(Math.Exp(a - max) + Math.Exp(b - max));
    }

    /// <summary>The detached maximum along an axis, kept, with infinite maxima replaced by zero.</summary>
    private Tensor RowMax(long dim)
    {
        // The maximum is detached so the shift gets no gradient.
        Tensor max = Gather(dim, Argmax(dim, keepdim: true)).Detach();
        double[] m = max.Data;
        for (int i = 0; i < m.Length; i++)
        {
            // Replacing an infinite maximum with 0 keeps the later subtraction from computing
            // infinity minus infinity.
            m[i] = double.IsInfinity(m[i]) ? 0d : m[i];
        }

        return max;
    }

    private Tensor ArgBest(long dim, bool keepdim, Func<double, double, bool> better)
    {
        int axis = Axis(dim);
        double[] x = Data;
        long[] keep = KeptDims([axis]);
        var y = new double[ElementCount(keep)];
        // Scan visits lines in row-major order of the kept shape, so n is each line's flat output
        // index.
        int n = 0;
        Scan(axis, (offset, step, length) =>
        {
            long best = 0;
            // Best changes only on a strictly better value, so ties keep the first index. Under
            // Argmax, the first NaN beats every number.
            for (long k = 1; k < length; k++)
            {
                if (better(x[offset + (k * step)], x[offset + (best * step)]))
                {
                    best = k;
                }
            }

            y[n++] = best;
        });

        return new Tensor(y, keepdim ? keep : DropAxes([axis]), Dtype.Int64);
    }

    private int[] Axes(long[]? axes) =>
        axes is null ? [.. Enumerable.Range(0, Rank)] : [.. axes.Select(axis => Axis(axis)).Distinct().Order()];

    private long[] KeptDims(int[] axes)
    {
        long[] keep = (long[])dims.Clone();
        foreach (int axis in axes)
        {
            keep[axis] = 1;
        }

        return keep;
    }

    private long[] DropAxes(int[] axes) => [.. dims.Where((_, axis) => !axes.Contains(axis))];
}
