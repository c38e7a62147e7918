namespace Axiom.Core;

/// <summary>Shape, slicing and indexing ops.</summary>
public sealed partial class Tensor
{
    /// <summary>Concatenates tensors along an existing axis.</summary>
    /// <param name="tensors">The tensors, equal in every other axis.</param>
    /// <param name="dim">The axis.</param>
    public static Tensor Cat(IEnumerable<Tensor> tensors, long dim)
    {
        ArgumentNullException.ThrowIfNull(tensors);
        Tensor[] parts = [.. tensors];
        if (parts.Length == 0)
        {
            throw new ArgumentException("Cat needs at least one tensor.", nameof(tensors));
        }

        int axis = parts[0].Axis(dim);
        long[] outDims = (long[])parts[0].dims.Clone();
        outDims[axis] = 0;
        foreach (Tensor part in parts)
        {
            if (part.Rank != outDims.Length || part.dims.Where((size, d) => d != axis && size != outDims[d]).Any())
            {
                throw new ArgumentException($"Cat shape mismatch: {parts[0].Shape} against {part.Shape} on axis {axis}.", nameof(tensors));
            }

            outDims[axis] += part.dims[axis];
        }

        long outer = ElementCount(outDims[..axis]);
        long inner = ElementCount(outDims[(axis + 1)..]);
        var y = new double[ElementCount(outDims)];
        long[] starts = new long[parts.Length];
        long position = 0;
        for (int p = 0; p < parts.Length; p++)
        {
            starts[p] = position;
            long block = parts[p].dims[axis] * inner;
            double[] x = parts[p].Data;
            for (long o = 0; o < outer; o++)
            {
                Array.Copy(x, o * block, y, (o * outDims[axis] * inner) + (position * inner), block);
            }

            position += parts[p].dims[axis];
        }

        Dtype dtype = parts.Select(part => part.Dtype).Aggregate(Dtype.Promote);
        long[] sizes = [.. parts.Select(part => part.dims[axis])];
        return new Tensor(y, outDims, dtype).Record(
            g => [.. sizes.Select((size, p) => (Tensor?)g.Narrow(axis, starts[p], size))],
            parts);
    }

    /// <summary>Stacks equally shaped tensors along a new axis.</summary>
    /// <param name="tensors">The tensors.</param>
    /// <param name="dimension">Where the new axis goes.</param>
    public static Tensor Stack(IEnumerable<Tensor> tensors, long dimension = 0)
    {
        ArgumentNullException.ThrowIfNull(tensors);
        return Cat(tensors.Select(tensor => tensor.Unsqueeze(dimension)), dimension);
    }

    /// <summary>Gives the values a new shape with the same element count; one dimension may be -1.</summary>
    /// <param name="shape">The new shape.</param>
    public Tensor Reshape(params long[] shape)
    {
        ArgumentNullException.ThrowIfNull(shape);
        long[] target = (long[])shape.Clone();
        int unknown = Array.IndexOf(target, -1L);
        if (unknown >= 0)
        {
            long known = ElementCount([.. target.Where((_, d) => d != unknown)]);
            target[unknown] = known == 0 ? 0 : Count / known;
        }

        if (ElementCount(target) != Count)
        {
            throw new ArgumentException($"Cannot reshape {Shape} to [{string.Join(", ", shape)}].", nameof(shape));
        }

        long[] source = dims;
        return new Tensor((double[])Data.Clone(), target, Dtype).Record(g => [g.Reshape(source)], this);
    }

    /// <summary>Inserts an axis of size one.</summary>
    /// <param name="dim">Where the axis goes; negative counts from the end.</param>
    public Tensor Unsqueeze(long dim)
    {
        long axis = dim < 0 ? dim + Rank + 1 : dim;
        if (axis < 0 || axis > Rank)
        {
            throw new ArgumentOutOfRangeException(nameof(dim), dim, $"Axis out of range for unsqueezing a rank-{Rank} tensor.");
        }

        List<long> shape = [.. dims];
        shape.Insert((int)axis, 1);
        return Reshape([.. shape]);
    }

    /// <summary>Removes an axis of size one (a larger axis stays).</summary>
    /// <param name="dim">The axis.</param>
    public Tensor Squeeze(long dim)
    {
        int axis = Axis(dim);
        return dims[axis] != 1 ? Reshape(dims) : Reshape([.. dims.Where((_, d) => d != axis)]);
    }

    /// <summary>Swaps two axes.</summary>
    /// <param name="dim0">The first axis.</param>
    /// <param name="dim1">The second axis.</param>
    public Tensor Transpose(long dim0, long dim1)
    {
        int[] order = [.. Enumerable.Range(0, Rank)];
        (order[Axis(dim0)], order[Axis(dim1)]) = (order[Axis(dim1)], order[Axis(dim0)]);
        return Permute(order);
    }

    /// <summary>The transpose of a matrix (the last two axes swapped).</summary>
    public Tensor T() => Rank < 2 ? Reshape(dims) : Transpose(-2, -1);

    /// <summary>The slice <c>[start, start + length)</c> of an axis.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="start">The first index.</param>
    /// <param name="length">How many indices.</param>
    public Tensor Narrow(long dim, long start, long length)
    {
        int axis = Axis(dim);
        if (start < 0 || length < 0 || start + length > dims[axis])
        {
            throw new ArgumentOutOfRangeException(
                nameof(length), $"Narrow [{start}, {start + length}) is outside axis {axis} of size {dims[axis]}.");
        }

        long[] range = new long[length];
        for (long i = 0; i < length; i++)
        {
            range[i] = start + i;
        }

        return IndexSelect(axis, new Tensor([.. range.Select(i => (double)i)], [length], Dtype.Int64));
    }

    /// <summary>One index of an axis, with the axis removed.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="index">The index.</param>
    public Tensor Select(long dim, long index) => Narrow(dim, index, 1).Squeeze(dim);

    /// <summary>Repeats the values over the broadcast axes of a larger shape.</summary>
    /// <param name="shape">The target shape.</param>
    public Tensor BroadcastTo(long[] shape)
    {
        ArgumentNullException.ThrowIfNull(shape);
        long[] target = (long[])shape.Clone();
        if (!BroadcastShape(dims, target).AsSpan().SequenceEqual(target))
        {
            throw new ArgumentException($"Cannot broadcast {Shape} to [{string.Join(", ", shape)}].", nameof(shape));
        }

        int[]? map = Offsets(target, dims);
        double[] x = Data;
        double[] y = map is null ? (double[])x.Clone() : [.. map.Select(offset => x[offset])];
        long[] source = dims;
        return new Tensor(y, target, Dtype).Record(g => [g.SumTo(source)], this);
    }

    /// <summary>Picks entries of an axis by a 1-D Int64 index.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="index">The indices.</param>
    public Tensor IndexSelect(long dim, Tensor index)
    {
        ArgumentNullException.ThrowIfNull(index);
        int axis = Axis(dim);
        long[] picks = IndexValues(index, dims[axis]);
        long[] outDims = (long[])dims.Clone();
        outDims[axis] = picks.Length;
        long inner = ElementCount(dims[(axis + 1)..]);
        long outer = ElementCount(dims[..axis]);
        double[] x = Data;
        var y = new double[ElementCount(outDims)];
        for (long o = 0; o < outer; o++)
        {
            for (int k = 0; k < picks.Length; k++)
            {
                Array.Copy(x, ((o * dims[axis]) + picks[k]) * inner, y, ((o * picks.Length) + k) * inner, inner);
            }
        }

        long[] source = dims;
        return new Tensor(y, outDims, Dtype).Record(
            g =>
            {
                double[] gy = g.Data;
                var gx = new double[ElementCount(source)];
                for (long o = 0; o < outer; o++)
                {
                    for (int k = 0; k < picks.Length; k++)
                    {
                        long from = ((o * picks.Length) + k) * inner;
                        long to = ((o * source[axis]) + picks[k]) * inner;
                        for (long i = 0; i < inner; i++)
                        {
                            gx[to + i] += gy[from + i];
                        }
                    }
                }

                return [new Tensor(gx, source, g.Dtype)];
            },
            this);
    }

    /// <summary>Copies the entries of <paramref name="source"/> into the picked entries of an axis.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="index">A 1-D Int64 index into the axis.</param>
    /// <param name="source">The entries, one per index along the axis.</param>
    public Tensor IndexCopy(long dim, Tensor index, Tensor source)
    {
        ArgumentNullException.ThrowIfNull(source);
        int axis = Axis(dim);
        long[] picks = IndexValues(index, dims[axis]);
        long inner = ElementCount(dims[(axis + 1)..]);
        long outer = ElementCount(dims[..axis]);
        double[] y = (double[])Data.Clone();
        double[] s = source.Data;
        var keep = new double[y.Length];
        Array.Fill(keep, 1d);
        for (long o = 0; o < outer; o++)
        {
            for (int k = 0; k < picks.Length; k++)
            {
                long to = ((o * dims[axis]) + picks[k]) * inner;
                Array.Copy(s, ((o * picks.Length) + k) * inner, y, to, inner);
                Array.Clear(keep, (int)to, (int)inner);
            }
        }

        long[] inputDims = dims;
        return new Tensor(y, dims, Dtype).Record(
            g => [g.Mul(new Tensor(keep, inputDims, g.Dtype)), g.IndexSelect(axis, index)],
            this,
            source);
    }

    /// <summary>Reads, along an axis, the entries that an Int64 index of the same rank names.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="index">The indices; the result has its shape.</param>
    public Tensor Gather(long dim, Tensor index)
    {
        int axis = Axis(dim);
        long[] targets = Targets(axis, index);
        double[] x = Data;
        var y = new double[targets.Length];
        for (int i = 0; i < y.Length; i++)
        {
            y[i] = x[targets[i]];
        }

        long[] source = dims;
        return new Tensor(y, (long[])index.dims.Clone(), Dtype).Record(
            g =>
            {
                double[] gy = g.Data;
                var gx = new double[ElementCount(source)];
                for (int i = 0; i < gy.Length; i++)
                {
                    gx[targets[i]] += gy[i];
                }

                return [new Tensor(gx, source, g.Dtype)];
            },
            this);
    }

    /// <summary>Writes a value, along an axis, into the entries that an Int64 index names.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="index">The indices.</param>
    /// <param name="value">The value.</param>
    public Tensor Scatter(long dim, Tensor index, double value)
    {
        long[] targets = Targets(Axis(dim), index);
        double[] y = (double[])Data.Clone();
        var keep = new double[y.Length];
        Array.Fill(keep, 1d);
        foreach (long target in targets)
        {
            y[target] = value;
            keep[target] = 0d;
        }

        long[] source = dims;
        return new Tensor(y, dims, Dtype).Record(g => [g.Mul(new Tensor(keep, source, g.Dtype))], this);
    }

    /// <summary>Adds the entries of <paramref name="source"/>, along an axis, into the entries that an Int64 index names.</summary>
    /// <param name="dim">The axis.</param>
    /// <param name="index">The indices, shaped like <paramref name="source"/>.</param>
    /// <param name="source">The values to add.</param>
    public Tensor ScatterAdd(long dim, Tensor index, Tensor source)
    {
        ArgumentNullException.ThrowIfNull(source);
        int axis = Axis(dim);
        long[] targets = Targets(axis, index);
        double[] y = (double[])Data.Clone();
        double[] s = source.Data;
        for (int i = 0; i < targets.Length; i++)
        {
            y[targets[i]] += s[i];
        }

        return new Tensor(y, dims, Dtype.Promote(Dtype, source.Dtype)).Record(g => [g, g.Gather(axis, index)], this, source);
    }

    /// <summary>Reorders the axes.</summary>
    internal Tensor Permute(int[] order)
    {
        long[] outDims = [.. order.Select(axis => dims[axis])];
        long[] strides = Strides(dims);
        double[] x = Data;
        var y = new double[x.Length];
        var index = new long[order.Length];
        for (int n = 0; n < y.Length; n++)
        {
            long offset = 0;
            for (int d = 0; d < order.Length; d++)
            {
                offset += index[d] * strides[order[d]];
            }

            y[n] = x[offset];
            for (int d = order.Length - 1; d >= 0; d--)
            {
                if (++index[d] < outDims[d])
                {
                    break;
                }

                index[d] = 0;
            }
        }

        int[] inverse = new int[order.Length];
        for (int d = 0; d < order.Length; d++)
        {
            inverse[order[d]] = d;
        }

        return new Tensor(y, outDims, Dtype).Record(g => [g.Permute(inverse)], this);
    }

    internal static long[] Strides(long[] dims)
    {
        var strides = new long[dims.Length];
        long stride = 1;
        for (int d = dims.Length - 1; d >= 0; d--)
        {
            strides[d] = stride;
            stride *= dims[d];
        }

        return strides;
    }

    private static long[] IndexValues(Tensor index, long size)
    {
        ArgumentNullException.ThrowIfNull(index);
        long[] values = [.. index.Data.Select(value => (long)value)];
        foreach (long value in values)
        {
            if (value < 0 || value >= size)
            {
                throw new IndexOutOfRangeException($"Index {value} is out of range for an axis of size {size}.");
            }
        }

        return values;
    }

    /// <summary>For each element of <paramref name="index"/>, the flat offset in this tensor it names along <paramref name="axis"/>.</summary>
    private long[] Targets(int axis, Tensor index)
    {
        ArgumentNullException.ThrowIfNull(index);
        if (index.Rank != Rank)
        {
            throw new ArgumentException($"Index rank {index.Rank} does not match tensor rank {Rank}.", nameof(index));
        }

        long[] values = IndexValues(index, dims[axis]);
        long[] strides = Strides(dims);
        long[] indexStrides = Strides(index.dims);
        var targets = new long[values.Length];
        for (int n = 0; n < values.Length; n++)
        {
            long rest = n;
            long offset = 0;
            for (int d = 0; d < Rank; d++)
            {
                long coordinate = rest / indexStrides[d];
                rest %= indexStrides[d];
                offset += (d == axis ? values[n] : coordinate) * strides[d];
            }

            targets[n] = offset;
        }

        return targets;
    }
}
