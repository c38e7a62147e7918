/*
 * Wraps a 2-D convolution as a module. Four constructors funnel into one. The int overloads turn
 * each scalar into an equal (height, width) pair, and the overloads without a dtype add
 * Dtype.Default. The final constructor fills unset stride, padding and dilation with (1, 1), (0,
 * 0) and (1, 1), checks every value, stores them as two-element long arrays in height, width
 * order, and registers the weight and an optional bias. Forward and OutputShape pass the same
 * arrays to the tensor Conv2d and to ShapeMath.
 */
using Axiom.Core;

using System;
#nullable enable

namespace Axiom.NN;

/// <summary>
/// Applies a 2-D convolution over an input tensor shaped [N, C_in, H, W].
/// </summary>
public sealed class Conv2d : Module
{
    /// <summary>
    /// Shape [outChannels, inChannels / groups, kernelHeight, kernelWidth]; e.g. 8 in, 16 out,
    /// groups 2 and kernel (3, 5) gives [16, 4, 3, 5].
    /// </summary>
    private readonly Parameter weight;
    private readonly Parameter? bias;

    private readonly long[] kernelSize;
    /// <summary>
    /// Each array holds the height value first, then the width value.
    /// </summary>
    private readonly long[] stride;
    private readonly long[] padding;
    private readonly long[] dilation;


    public Conv2d(
        int inChannels, int outChannels, int kernelSize,
        int stride = 1, int padding = 0, int dilation = 1,
        int groups = 1, bool bias = true, Device? device = default,
        IInitializer? weightInitializer = default,
        IInitializer? biasInitializer = default
    ) : this(
        inChannels, outChannels, kernelSize, Dtype.Default,
        stride, padding, dilation, groups, bias, device,
        weightInitializer, biasInitializer
    )
    { }

    /// <summary>
    /// Duplicates each scalar, so kernelSize 3 with stride 2 becomes kernel (3, 3) and stride (2,
    /// 2).
    /// </summary>
    public Conv2d(
        int inChannels, int outChannels, int kernelSize, Dtype dtype,
        int stride = 1, int padding = 0, int dilation = 1,
        int groups = 1, bool bias = true, Device? device = default,
        IInitializer? weightInitializer = default,
        IInitializer? biasInitializer = default
    ) : this(
        inChannels, outChannels, (kernelSize, kernelSize),
        dtype, (stride, stride), (padding, padding), (dilation, dilation),
        groups, bias, device, weightInitializer, biasInitializer
    )
    { }

    public Conv2d(
        int inChannels, int outChannels, (int Height, int Width) kernelSize,
        (int Height, int Width)? stride = default,
        (int Height, int Width)? padding = default,
        (int Height, int Width)? dilation = default,
        int groups = 1, bool bias = true, Device? device = default,
        IInitializer? weightInitializer = default,
        IInitializer? biasInitializer = default
    ) : this(
        inChannels, outChannels, kernelSize, Dtype.Default,
        stride, padding, dilation, groups, bias, device,
        weightInitializer, biasInitializer
    )
    { }

    public Conv2d(
        int inChannels, int outChannels, (int Height, int Width) kernelSize, Dtype dtype,
        (int Height, int Width)? stride = default,
        (int Height, int Width)? padding = default,
        (int Height, int Width)? dilation = default,
        int groups = 1, bool bias = true, Device? device = default,
        IInitializer? weightInitializer = default,
        IInitializer? biasInitializer = default
    )
    {
        (int Height, int Width) strides = stride ?? (1, 1);
        (int Height, int Width) pads = padding ?? (0, 0);
        (int Height, int Width) dilations = dilation ?? (1, 1);

        // Defaults are filled in before these checks, so an omitted stride is validated as (1, 1).
        // A failure names the argument with the local names, e.g. "strides.Height" or
        // "pads.Width".
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize.Height, $"{nameof(kernelSize)}.{nameof(kernelSize.Height)}");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize.Width, $"{nameof(kernelSize)}.{nameof(kernelSize.Width)}");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(strides.Height, $"{nameof(strides)}.{nameof(strides.Height)}");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(strides.Width, $"{nameof(strides)}.{nameof(strides.Width)}");
        ArgumentOutOfRangeException.ThrowIfNegative(pads.Height, $"{nameof(pads)}.{nameof(pads.Height)}");
        ArgumentOutOfRangeException.ThrowIfNegative(pads.Width, $"{nameof(pads)}.{nameof(pads.Width)}");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dilations.Height, $"{nameof(dilations)}.{nameof(dilations.Height)}");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dilations.Width, $"{nameof(dilations)}.{nameof(dilations.Width)}");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groups);
        // Runs after groups is known to be positive, so the modulo never divides by zero; e.g.
        // inChannels 6, outChannels 9 and groups 3 pass, while groups 4 throws.
        if (inChannels % groups != 0 || outChannels % groups != 0)
        {
            throw new ArgumentException(
                $"groups {groups} must evenly divide both inChannels {inChannels} and outChannels {outChannels}.",
                nameof(groups)
            );
        }

        InChannels = inChannels;
        OutChannels = outChannels;
        KernelHeight = kernelSize.Height;
        KernelWidth = kernelSize.Width;
        Groups = groups;

        this.kernelSize = [kernelSize.Height, kernelSize.Width];
        this.stride = [strides.Height, strides.Width];
        this.padding = [pads.Height, pads.Width];
        this.dilation = [dilations.Height, dilations.Width];

        // The weight is registered before the bias, and both use the same dtype and device.
        weight = RegisterParameter("weight", (weightInitializer ?? Init.KaimingUniform(double.NaN, FanMode.FanOut)), [outChannels, inChannels / groups, kernelSize.Height, kernelSize.Width], dtype, device);
        if (bias)
        {
            this.bias = RegisterParameter("bias", (biasInitializer ?? Init.Zeros), [outChannels], dtype, device);
        }
    }


    public int InChannels { get; }
    public int OutChannels { get; }
    public int KernelHeight { get; }
    public int KernelWidth { get; }
    /// <summary>
    /// Returns only the height, so a (3, 5) kernel reports 3; read KernelWidth for the other side.
    /// </summary>
    public int KernelSize => KernelHeight;
    public int Groups { get; }
    public bool HasBias => bias is not null;


    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // bias?.Value yields null when no bias was registered.
        return input.Conv2d(weight.Value, bias?.Value, stride, padding, dilation, Groups);
    }

    /// <summary>
    /// Rebuilds the weight shape from the properties, matching the registered weight.
    /// </summary>
    public override Shape OutputShape(Shape inputShape)
        => new([.. ShapeMath.Conv2d(inputShape.ToArray(), [OutChannels, InChannels / Groups, KernelHeight, KernelWidth], stride, padding, dilation, Groups)]);
}
