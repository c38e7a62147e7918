namespace Axiom.Core;

/// <summary>Convolutions and pooling over [N, C, spatial...] tensors.</summary>
public sealed partial class Tensor
{
    /// <summary>A 1-D cross-correlation of this [N, C, L] input, as PyTorch's <c>conv1d</c>.</summary>
    /// <param name="weight">The kernels [out, C / groups, k].</param>
    /// <param name="bias">The per-output-channel bias [out], or <see langword="null"/>.</param>
    /// <param name="stride">The stride (one value).</param>
    /// <param name="padding">The zero padding on each side (one value).</param>
    /// <param name="dilation">The spacing between kernel taps (one value).</param>
    /// <param name="groups">How many channel groups; C for a depth-wise convolution.</param>
    public Tensor Conv1d(Tensor weight, Tensor? bias, long[] stride, long[] padding, long[] dilation, int groups)
    {
        ArgumentNullException.ThrowIfNull(weight);
        ShapeMath.Conv1d(dims, weight.dims, stride, padding, dilation, groups);
        return Unsqueeze(2).Conv2d(weight.Unsqueeze(2), bias, [1, .. stride], [0, .. padding], [1, .. dilation], groups).Squeeze(2);
    }

    /// <summary>A 2-D cross-correlation of this [N, C, H, W] input, as PyTorch's <c>conv2d</c>.</summary>
    /// <param name="weight">The kernels [out, C / groups, kh, kw].</param>
    /// <param name="bias">The per-output-channel bias [out], or <see langword="null"/>.</param>
    /// <param name="stride">The stride per spatial axis.</param>
    /// <param name="padding">The zero padding on each side, per spatial axis.</param>
    /// <param name="dilation">The spacing between kernel taps, per spatial axis.</param>
    /// <param name="groups">How many channel groups.</param>
    public Tensor Conv2d(Tensor weight, Tensor? bias, long[] stride, long[] padding, long[] dilation, int groups)
    {
        ArgumentNullException.ThrowIfNull(weight);
        long[] outDims = ShapeMath.Conv2d(dims, weight.dims, stride, padding, dilation, groups);
        return Convolve(weight, bias, outDims, stride, padding, dilation, groups, transposed: false);
    }

    /// <summary>A 1-D transposed convolution of this [N, C, L] input (the gradient of <see cref="Conv1d"/> to its input), as PyTorch's <c>conv_transpose1d</c>.</summary>
    /// <param name="weight">The kernels [C, out / groups, k].</param>
    /// <param name="bias">The per-output-channel bias [out], or <see langword="null"/>.</param>
    /// <param name="stride">The stride (one value).</param>
    /// <param name="padding">The size cut from each side of the output (one value).</param>
    /// <param name="outputPadding">The size added to the end of the output (one value).</param>
    /// <param name="dilation">The spacing between kernel taps (one value).</param>
    /// <param name="groups">How many channel groups.</param>
    public Tensor ConvTranspose1d(Tensor weight, Tensor? bias, long[] stride, long[] padding, long[] outputPadding, long[] dilation, int groups)
    {
        ArgumentNullException.ThrowIfNull(weight);
        ShapeMath.ConvTranspose1d(dims, weight.dims, stride, padding, outputPadding, dilation, groups);
        return Unsqueeze(2)
            .ConvTranspose2d(weight.Unsqueeze(2), bias, [1, .. stride], [0, .. padding], [0, .. outputPadding], [1, .. dilation], groups)
            .Squeeze(2);
    }

    /// <summary>A 2-D transposed convolution of this [N, C, H, W] input (the gradient of <see cref="Conv2d"/> to its input), as PyTorch's <c>conv_transpose2d</c>.</summary>
    /// <param name="weight">The kernels [C, out / groups, kh, kw].</param>
    /// <param name="bias">The per-output-channel bias [out], or <see langword="null"/>.</param>
    /// <param name="stride">The stride per spatial axis.</param>
    /// <param name="padding">The size cut from each side of the output, per spatial axis.</param>
    /// <param name="outputPadding">The size added to the end of the output, per spatial axis.</param>
    /// <param name="dilation">The spacing between kernel taps, per spatial axis.</param>
    /// <param name="groups">How many channel groups.</param>
    public Tensor ConvTranspose2d(Tensor weight, Tensor? bias, long[] stride, long[] padding, long[] outputPadding, long[] dilation, int groups)
    {
        ArgumentNullException.ThrowIfNull(weight);
        long[] outDims = ShapeMath.ConvTranspose2d(dims, weight.dims, stride, padding, outputPadding, dilation, groups);
        return Convolve(weight, bias, outDims, stride, padding, dilation, groups, transposed: true);
    }

    /// <summary>The maximum of each window of this [N, C, H, W] input; padded cells never win, and the gradient goes to the maxima.</summary>
    /// <param name="kernelSize">The window size per spatial axis.</param>
    /// <param name="stride">The stride per spatial axis, or <see langword="null"/> for the window size.</param>
    /// <param name="padding">The padding on each side, at most half the window, per spatial axis.</param>
    /// <param name="dilation">The spacing between window cells, per spatial axis.</param>
    /// <param name="ceilMode">Whether to round the window count up (the last window still starts inside the input or the left padding).</param>
    public Tensor MaxPool2d(long[] kernelSize, long[]? stride, long[] padding, long[] dilation, bool ceilMode)
    {
        ArgumentNullException.ThrowIfNull(kernelSize);
        stride ??= kernelSize;
        long[] outDims = ShapeMath.Pool2d(dims, kernelSize, stride, padding, dilation, ceilMode);
        double[] x = Data;
        var y = new double[ElementCount(outDims)];
        var winners = new int[y.Length];
        Array.Fill(y, double.NegativeInfinity);
        Array.Fill(winners, -1);
        ForEachTap(dims, outDims, [dims[1], 1, .. kernelSize], stride, padding, dilation, (int)dims[1], false, (i, o, _) =>
        {
            if (x[i] > y[o] || (double.IsNaN(x[i]) && !double.IsNaN(y[o])))
            {
                y[o] = x[i];
                winners[o] = i;
            }
        });

        long[] source = dims;
        return new Tensor(y, outDims, Dtype).Record(
            g =>
            {
                double[] gy = g.Data;
                var gx = new double[ElementCount(source)];
                for (int o = 0; o < gy.Length; o++)
                {
                    if (winners[o] >= 0)
                    {
                        gx[winners[o]] += gy[o];
                    }
                }

                return [new Tensor(gx, source, g.Dtype)];
            },
            this);
    }

    /// <summary>A convolution from this input to <paramref name="outDims"/>, or a transposed one, plus the bias.</summary>
    private Tensor Convolve(Tensor weight, Tensor? bias, long[] outDims, long[] stride, long[] padding, long[] dilation, int groups, bool transposed)
    {
        long[] inDims = dims, weightDims = weight.dims;
        long[] big = transposed ? outDims : inDims, small = transposed ? inDims : outDims;
        void Taps(Action<int, int, int> tap) => ForEachTap(big, small, weightDims, stride, padding, dilation, groups, transposed, tap);
        double[] x = Data, w = weight.Data;
        var y = new double[ElementCount(outDims)];
        Taps((i, o, k) => y[o] += x[i] * w[k]);
        Tensor result = new Tensor(y, outDims, Dtype.Promote(Dtype, weight.Dtype)).Record(
            g =>
            {
                double[] gy = g.Data;
                var gx = new double[x.Length];
                var gw = new double[w.Length];
                Taps((i, o, k) =>
                {
                    gx[i] += gy[o] * w[k];
                    gw[k] += gy[o] * x[i];
                });
                return [new Tensor(gx, inDims, g.Dtype), new Tensor(gw, weightDims, g.Dtype)];
            },
            this,
            weight);
        return bias is null ? result : result.Add(bias.Reshape(outDims[1], 1, 1));
    }

    /// <summary>
    /// Calls <paramref name="tap"/>(input offset, output offset, weight offset) for every product of a grouped 2-D
    /// cross-correlation from <paramref name="big"/> [N, C, H, W] to <paramref name="small"/> [N, out, H', W'] under
    /// a <paramref name="kernel"/> [out, C / groups, kh, kw]; a transposed convolution has the same products from small to big.
    /// </summary>
    private static void ForEachTap(
        long[] big, long[] small, long[] kernel, long[] stride, long[] padding, long[] dilation, int groups, bool transposed, Action<int, int, int> tap)
    {
        long perGroup = kernel[1], outPerGroup = small[1] / groups, area = small[2] * small[3];
        for (long t = 0; t < small[0] * small[1] * perGroup; t++)
        {
            long channel = t / perGroup % small[1], n = t / perGroup / small[1];
            long plane = (n * big[1]) + (channel / outPerGroup * perGroup) + (t % perGroup);
            for (long p = 0; p < area; p++)
            {
                for (long i = 0; i < kernel[2]; i++)
                {
                    long row = (p / small[3] * stride[0]) - padding[0] + (i * dilation[0]);
                    for (long j = 0; j < kernel[3] && row >= 0 && row < big[2]; j++)
                    {
                        long column = (p % small[3] * stride[1]) - padding[1] + (j * dilation[1]);
                        if (column >= 0 && column < big[3])
                        {
                            int b = (int)((((plane * big[2]) + row) * big[3]) + column);
                            int s = (int)((((n * small[1]) + channel) * area) + p);
                            int k = (int)((((((channel * perGroup) + (t % perGroup)) * kernel[2]) + i) * kernel[3]) + j);
                            tap(transposed ? s : b, transposed ? b : s, k);
                        }
                    }
                }
            }
        }
    }
}
