namespace Axiom.Core;

/// <summary>
/// Symmetric integer quantization: Int8 values, Float32 scales shaped to broadcast against the
/// source, and zero points (all zero), with <c>value ≈ (values - zeroPoints) * scales</c>.
/// </summary>
public sealed class QuantizedTensor
{
    private QuantizedTensor(Tensor values, Tensor scales, Tensor zeroPoints)
    {
        Values = values;
        Scales = scales;
        ZeroPoints = zeroPoints;
    }

    /// <summary>Gets the quantized values (Int8).</summary>
    public Tensor Values { get; }

    /// <summary>Gets the scales (Float32), shaped to broadcast against <see cref="Values"/>.</summary>
    public Tensor Scales { get; }

    /// <summary>Gets the zero points (Int8 zeros), shaped like <see cref="Scales"/>.</summary>
    public Tensor ZeroPoints { get; }

    /// <summary>Quantizes a tensor symmetrically: each scale is its slice's largest magnitude over <c>2^(bits-1) - 1</c>.</summary>
    /// <param name="weight">The tensor to quantize.</param>
    /// <param name="scheme">The scheme, for example <see cref="QuantScheme.Int8PerChannel(int)"/>.</param>
    public static QuantizedTensor Quantize(Tensor weight, QuantScheme scheme)
    {
        Tensor scales = ActivationScale(weight, scheme);
        return new(QuantizeActivation(weight, scales, scheme), scales, Tensor.Zeros(scales.Dims, Dtype.Int8));
    }

    /// <summary>Maps quantized values back to Float32: <c>(values - zeroPoints) * scales</c>.</summary>
    /// <param name="values">The quantized values.</param>
    /// <param name="scales">The scales, broadcasting against the values.</param>
    /// <param name="zeroPoints">The zero points, broadcasting against the values.</param>
    /// <param name="scheme">The scheme the values were quantized with (a symmetric one needs nothing more from it).</param>
    public static Tensor Dequantize(Tensor values, Tensor scales, Tensor zeroPoints, QuantScheme scheme)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(scales);
        ArgumentNullException.ThrowIfNull(zeroPoints);
        return values.Sub(zeroPoints).Mul(scales);
    }

    /// <summary>
    /// The Float32 scale of a tensor per the scheme: shape <c>[1]</c> per tensor, the input's shape
    /// with the last axis 1 per token, and with every axis but the channel axis 1 per channel.
    /// </summary>
    /// <param name="input">The tensor.</param>
    /// <param name="scheme">The scheme.</param>
    public static Tensor ActivationScale(Tensor input, QuantScheme scheme)
    {
        ArgumentNullException.ThrowIfNull(input);
        int channel = scheme.Granularity == QuantGranularity.PerChannel ? input.Axis(scheme.Axis, nameof(scheme)) : -1;
        long[] scaleDims = scheme.Granularity switch
        {
            QuantGranularity.PerChannel => [.. input.Dims.Select((dim, axis) => axis == channel ? dim : 1L)],
            QuantGranularity.PerToken when input.Rank > 0 => [.. input.Dims[..^1], 1],
            _ => [1],
        };
        int[]? map = Tensor.Offsets(input.Dims, scaleDims);
        double[] x = input.Data;
        var scales = new double[Tensor.ElementCount(scaleDims)];
        for (int i = 0; i < x.Length; i++)
        {
            int j = map?[i] ?? i;
            scales[j] = Math.Max(scales[j], Math.Abs(x[i]));
        }

        for (int j = 0; j < scales.Length; j++)
        {
            scales[j] = ScaleOf(scales[j], scheme.MaxLevel);
        }

        return new Tensor(scales, scaleDims, Dtype.Float32);
    }

    /// <summary>Quantizes a tensor with a given scale: <c>round(input / scale)</c> clamped to <c>±(2^(bits-1) - 1)</c>, as Int8.</summary>
    /// <param name="input">The tensor.</param>
    /// <param name="scale">The scale, broadcasting against the input.</param>
    /// <param name="scheme">The scheme, for the bit width.</param>
    public static Tensor QuantizeActivation(Tensor input, Tensor scale, QuantScheme scheme)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(scale);
        return new Tensor(Levels(input, scale, scheme.MaxLevel), input.Dims, Dtype.Int8);
    }

    /// <summary>
    /// Multiplies quantized activations <c>[..., in]</c> by a quantized weight <c>[in, out]</c>,
    /// accumulating integer products and scaling each back by its input and output-channel scales.
    /// </summary>
    /// <param name="quantizedInput">The quantized input.</param>
    /// <param name="inputScale">The input scale: one per tensor or one per row (shape <c>[..., 1]</c>).</param>
    /// <param name="quantizedWeight">The quantized weight, <c>[in, out]</c>.</param>
    /// <param name="weightScale">The weight scales: one per tensor or one per output channel.</param>
    /// <param name="weightZeroPoint">The weight zero points, shaped like <paramref name="weightScale"/>.</param>
    /// <returns>The Float32 product, <c>[..., out]</c>.</returns>
    public static Tensor QuantizedMatmul(
        Tensor quantizedInput, Tensor inputScale, Tensor quantizedWeight, Tensor weightScale, Tensor weightZeroPoint)
    {
        ArgumentNullException.ThrowIfNull(quantizedInput);
        ArgumentNullException.ThrowIfNull(inputScale);
        ArgumentNullException.ThrowIfNull(quantizedWeight);
        ArgumentNullException.ThrowIfNull(weightScale);
        ArgumentNullException.ThrowIfNull(weightZeroPoint);
        if (quantizedWeight.Rank != 2)
        {
            throw new ArgumentException(
                $"QuantizedMatmul expects a rank-two [in, out] weight, got {quantizedWeight.Shape}.", nameof(quantizedWeight));
        }

        long inFeatures = quantizedWeight.Dims[0];
        long outFeatures = quantizedWeight.Dims[1];
        if (quantizedInput.Rank < 1 || quantizedInput.Dims[^1] != inFeatures)
        {
            throw new ArgumentException(
                $"QuantizedMatmul expects a trailing dimension of {inFeatures}, got {quantizedInput.Shape}.", nameof(quantizedInput));
        }

        long[] rowDims = [.. quantizedInput.Dims[..^1], 1];
        int[]? inputMap = Broadcast(rowDims, inputScale, nameof(inputScale));
        int[]? scaleMap = Broadcast([1, outFeatures], weightScale, nameof(weightScale));
        int[]? zeroMap = Broadcast([1, outFeatures], weightZeroPoint, nameof(weightZeroPoint));
        double[] x = quantizedInput.Data, w = quantizedWeight.Data, sx = inputScale.Data, sw = weightScale.Data, zw = weightZeroPoint.Data;
        int rows = (int)Tensor.ElementCount(rowDims), n = (int)inFeatures, m = (int)outFeatures;
        var y = new double[rows * m];
        var sums = new long[m];
        for (int r = 0; r < rows; r++)
        {
            Array.Clear(sums);
            long inputSum = 0;
            for (int k = 0; k < n; k++)
            {
                long xk = (long)x[(r * n) + k];
                inputSum += xk;
                for (int j = 0; xk != 0 && j < m; j++)
                {
                    sums[j] += xk * (long)w[(k * m) + j];
                }
            }

            for (int j = 0; j < m; j++)
            {
                long sum = sums[j] - (inputSum * (long)zw[zeroMap?[j] ?? j]);
                y[(r * m) + j] = sum * sx[inputMap?[r] ?? r] * sw[scaleMap?[j] ?? j];
            }
        }

        return new Tensor(y, [.. rowDims[..^1], outFeatures], Dtype.Float32);
    }

    /// <summary>The scale for a largest magnitude, rounded to Float32; an all-zero slice gets 1 rather than 0.</summary>
    internal static double ScaleOf(double absMax, int maxLevel) => (float)(absMax > 0d ? absMax / maxLevel : 1d);

    /// <summary>The quantized levels of a tensor under a broadcasting scale, as doubles.</summary>
    internal static double[] Levels(Tensor input, Tensor scale, int maxLevel)
    {
        int[]? map = Broadcast(input.Dims, scale, nameof(scale));
        double[] x = input.Data, s = scale.Data;
        var levels = new double[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            levels[i] = Math.Clamp(Math.Round(x[i] / s[map?[i] ?? i]), -maxLevel, maxLevel);
        }

        return levels;
    }

    private static int[]? Broadcast(long[] target, Tensor source, string name)
    {
        if (!Tensor.BroadcastShape(target, source.Dims).AsSpan().SequenceEqual(target))
        {
            throw new ArgumentException(
                $"{name} of shape {source.Shape} does not broadcast to [{string.Join(", ", target)}].", name);
        }

        return Tensor.Offsets(target, source.Dims);
    }
}
