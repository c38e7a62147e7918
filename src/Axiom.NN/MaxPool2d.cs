using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Max-pools spatial windows of a [n, channel, h, w] tensor, taking the maximum value
/// in each window.
/// </summary>
public sealed class MaxPool2d : Module
{
    private readonly long[] kernelSize;
    private readonly long[]? stride;
    private readonly long[] padding;
    private readonly long[] dilation;
    private readonly bool ceilMode;

    /// <param name="kernelSize">The side length of each pooling window.</param>
    /// <param name="stride">Distance between windows; the window side length by default.</param>
    /// <param name="padding">Padding added on each side.</param>
    /// <param name="dilation">Spacing between window elements.</param>
    /// <param name="ceilMode">Use ceiling instead of floor when sizing the output.</param>
    public MaxPool2d(
        int kernelSize,
        int? stride = null,
        int padding = 0,
        int dilation = 1,
        bool ceilMode = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegative(padding);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dilation);
        // Stride is validated only when given. When it is null, the field stays null.
        if (stride is { } value)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            this.stride = [value, value];
        }

        KernelSize = kernelSize;
        // The same value is used for height and width in every window setting.
        this.kernelSize = [kernelSize, kernelSize];
        this.padding = [padding, padding];
        this.dilation = [dilation, dilation];
        this.ceilMode = ceilMode;
    }

    /// <summary>The side length of each pooling window.</summary>
    public int KernelSize { get; }

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return input.MaxPool2d(kernelSize, stride, padding, dilation, ceilMode);
    }

    public override Shape OutputShape(Shape inputShape)
    {
        // A null stride is replaced by the kernel size here, the stated default. e.g. a 32×32
        // input with kernel 2 and no padding gives 16×16.
        return new Shape(ShapeMath.Pool2d(
            inputShape.ToArray(), kernelSize, stride ?? kernelSize, padding, dilation, ceilMode));
    }
}
