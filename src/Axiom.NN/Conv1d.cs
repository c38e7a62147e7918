/*
 * Wraps a 1-D convolution as a module. The constructor checks the sizes, stores stride, padding
 * and dilation as one-element long arrays, and registers a weight and an optional bias. Forward
 * hands the input, the current parameter values and those arrays to the tensor's Conv1d.
 * OutputShape gives ShapeMath the same settings with a weight shape rebuilt from the properties,
 * so both describe one configuration.
 */
using Axiom.Core;

using System;
#nullable enable

namespace Axiom.NN;

/// <summary>
/// Applies a 1-D convolution over an input tensor shaped [N, C_in, L].
/// </summary>
public sealed class Conv1d : Module
{
    /// <summary>
    /// Shape [outChannels, inChannels / groups, kernelSize], so each filter sees only its group's
    /// input channels; e.g. 6 in channels with 3 groups gives 2 channels per filter.
    /// </summary>
    private readonly Parameter weight;
    /// <summary>
    /// Null when the module was built with bias false; Forward then passes null for the bias.
    /// </summary>
    private readonly Parameter? bias;

    /// <summary>
    /// One-element arrays, the form handed to the tensor Conv1d call and to ShapeMath.
    /// </summary>
    private readonly long[] stride;
    private readonly long[] padding;
    private readonly long[] dilation;


    /// <summary>
    /// Same as the next constructor with Dtype.Default; every other argument is forwarded
    /// unchanged.
    /// </summary>
    public Conv1d(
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


    public Conv1d(
        int inChannels, int outChannels, int kernelSize, Dtype dtype,
        int stride = 1, int padding = 0, int dilation = 1,
        int groups = 1, bool bias = true, Device? device = default,
        IInitializer? weightInitializer = default,
        IInitializer? biasInitializer = default
    )
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride);
        ArgumentOutOfRangeException.ThrowIfNegative(padding);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dilation);
        // groups is checked positive here, before the modulo below uses it as a divisor.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groups);

        if (inChannels % groups != 0 || outChannels % groups != 0)
        {
            throw new ArgumentException(
                $"groups {groups} must evenly divide both inChannels {inChannels} and outChannels {outChannels}.",
                nameof(groups)
            );
        }

        InChannels = inChannels;
        OutChannels = outChannels;
        KernelSize = kernelSize;
        Groups = groups;

        this.stride = [stride];
        this.padding = [padding];
        this.dilation = [dilation];

        weight = RegisterParameter("weight", (weightInitializer ?? Init.KaimingUniform(double.NaN, FanMode.FanOut)), [outChannels, inChannels / groups, kernelSize], dtype, device);
        if (bias)
        {
            this.bias = RegisterParameter("bias", (biasInitializer ?? Init.Zeros), [outChannels], dtype, device);
        }
    }


    public int InChannels { get; }
    public int OutChannels { get; }
    public int KernelSize { get; }
    public int Groups { get; }
    public bool HasBias => bias is not null;

    internal Tensor Weight => weight.Value;
    internal Tensor? BiasOrNull => bias?.Value;


    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return input.Conv1d(weight.Value, bias?.Value, stride, padding, dilation, Groups);
    }

    /// <summary>
    /// Builds the weight shape from the properties rather than reading the parameter; it matches
    /// the shape registered in the constructor.
    /// </summary>
    public override Shape OutputShape(Shape inputShape)
        => new([.. ShapeMath.Conv1d(inputShape.ToArray(), [OutChannels, InChannels / Groups, KernelSize], stride, padding, dilation, Groups)]);
}
