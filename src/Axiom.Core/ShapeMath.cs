namespace Axiom.Core;

/// <summary>Output shapes of the convolution and pooling ops (the PyTorch formulas), checking the input against them.</summary>
public static class ShapeMath
{
    /// <summary>The output shape of a 1-D convolution.</summary>
    /// <param name="input">The input shape [N, C, L].</param>
    /// <param name="weight">The weight shape [out, in / groups, k].</param>
    /// <param name="stride">The stride.</param>
    /// <param name="padding">The zero padding on each side.</param>
    /// <param name="dilation">The spacing between kernel taps.</param>
    /// <param name="groups">How many channel groups.</param>
    public static long[] Conv1d(long[] input, long[] weight, long[] stride, long[] padding, long[] dilation, int groups) =>
        Convolution(nameof(Conv1d), 1, input, weight, stride, padding, null, dilation, groups);

    /// <summary>The output shape of a 2-D convolution.</summary>
    /// <param name="input">The input shape [N, C, H, W].</param>
    /// <param name="weight">The weight shape [out, in / groups, kh, kw].</param>
    /// <param name="stride">The stride per spatial axis.</param>
    /// <param name="padding">The zero padding on each side, per spatial axis.</param>
    /// <param name="dilation">The spacing between kernel taps, per spatial axis.</param>
    /// <param name="groups">How many channel groups.</param>
    public static long[] Conv2d(long[] input, long[] weight, long[] stride, long[] padding, long[] dilation, int groups) =>
        Convolution(nameof(Conv2d), 2, input, weight, stride, padding, null, dilation, groups);

    /// <summary>The output shape of a 1-D transposed convolution.</summary>
    /// <param name="input">The input shape [N, C, L].</param>
    /// <param name="weight">The weight shape [in, out / groups, k].</param>
    /// <param name="stride">The stride.</param>
    /// <param name="padding">The padding cut from each side of the output.</param>
    /// <param name="outputPadding">The size added to one side of the output.</param>
    /// <param name="dilation">The spacing between kernel taps.</param>
    /// <param name="groups">How many channel groups.</param>
    public static long[] ConvTranspose1d(long[] input, long[] weight, long[] stride, long[] padding, long[] outputPadding, long[] dilation, int groups) =>
        Convolution(nameof(ConvTranspose1d), 1, input, weight, stride, padding, outputPadding, dilation, groups);

    /// <summary>The output shape of a 2-D transposed convolution.</summary>
    /// <param name="input">The input shape [N, C, H, W].</param>
    /// <param name="weight">The weight shape [in, out / groups, kh, kw].</param>
    /// <param name="stride">The stride per spatial axis.</param>
    /// <param name="padding">The padding cut from each side of the output, per spatial axis.</param>
    /// <param name="outputPadding">The size added to one side of the output, per spatial axis.</param>
    /// <param name="dilation">The spacing between kernel taps, per spatial axis.</param>
    /// <param name="groups">How many channel groups.</param>
    public static long[] ConvTranspose2d(long[] input, long[] weight, long[] stride, long[] padding, long[] outputPadding, long[] dilation, int groups) =>
        Convolution(nameof(ConvTranspose2d), 2, input, weight, stride, padding, outputPadding, dilation, groups);

    /// <summary>The output shape of a 2-D pooling; in ceil mode the last window must start inside the input or the left padding.</summary>
    /// <param name="input">The input shape [N, C, H, W].</param>
    /// <param name="kernelSize">The window size per spatial axis.</param>
    /// <param name="stride">The stride per spatial axis.</param>
    /// <param name="padding">The padding on each side, at most half the window, per spatial axis.</param>
    /// <param name="dilation">The spacing between window cells, per spatial axis.</param>
    /// <param name="ceilMode">Whether to round the window count up instead of down.</param>
    public static long[] Pool2d(long[] input, long[] kernelSize, long[] stride, long[] padding, long[] dilation, bool ceilMode)
    {
        CheckRank("Pool2d", 2, input);
        if (padding[0] > kernelSize[0] / 2 || padding[1] > kernelSize[1] / 2)
        {
            throw new ArgumentException(
                $"Pool2d expects kernel sizes at least twice the padding, got [{string.Join(", ", kernelSize)}] and [{string.Join(", ", padding)}].",
                nameof(kernelSize));
        }

        return Output("Pool2d", input, input[1], kernelSize, stride, padding, null, dilation, ceilMode);
    }

    private static long[] Convolution(
        string op, int spatial, long[] input, long[] weight, long[] stride, long[] padding, long[]? outputPadding, long[] dilation, int groups)
    {
        CheckRank(op, spatial, input);
        bool transposed = outputPadding is not null;
        long channels = transposed ? weight[0] : weight[1] * groups;
        if (input[1] != channels)
        {
            throw new ArgumentException($"{op} expects {channels} input channels, got {input[1]}.", nameof(input));
        }

        return Output(op, input, transposed ? weight[1] * groups : weight[0], weight[2..], stride, padding, outputPadding, dilation, false);
    }

    private static void CheckRank(string op, int spatial, long[] input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Length != spatial + 2)
        {
            string layout = spatial == 1 ? "[N, C, L]" : "[N, C, H, W]";
            throw new ArgumentException($"{op} expects a rank-{spatial + 2} input {layout}, got rank {input.Length}.", nameof(input));
        }
    }

    /// <summary>[N, channels, spatial sizes...]: the convolution (or, given an output padding, transposed convolution) or pooling sizes.</summary>
    private static long[] Output(
        string op, long[] input, long channels, long[] kernel, long[] stride, long[] padding, long[]? outputPadding, long[] dilation, bool ceilMode)
    {
        long[] output = [input[0], channels, .. input[2..]];
        for (int d = 0; d < kernel.Length; d++)
        {
            long size = input[d + 2], span = (dilation[d] * (kernel[d] - 1)) + 1;
            if (outputPadding is not null)
            {
                output[d + 2] = ((size - 1) * stride[d]) - (2 * padding[d]) + span + outputPadding[d];
                continue;
            }

            long room = size + (2 * padding[d]) - span;
            output[d + 2] = room < 0 ? 0 : ((room + (ceilMode ? stride[d] - 1 : 0)) / stride[d]) + 1;
            if (ceilMode && (output[d + 2] - 1) * stride[d] >= size + padding[d])
            {
                output[d + 2]--;
            }
        }

        if (output.Skip(2).Any(size => size <= 0))
        {
            throw new ArgumentException(
                $"{op} input [{string.Join(", ", input)}] gives the empty output [{string.Join(", ", output)}].", nameof(input));
        }

        return output;
    }
}
