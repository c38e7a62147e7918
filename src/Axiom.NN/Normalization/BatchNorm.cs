/*
 * Normalizes channel-first inputs per channel on axis 1, then applies a learnable scale and shift.
 * Forward splits on GradMode. With gradients off it uses the running mean and variance buffers.
 * With gradients on it uses statistics of the current batch over every axis except 1, then blends
 * those statistics into the buffers inside a no-grad scope. Subclasses only choose the accepted
 * input ranks through AcceptedRanks, and ValidateInput checks them before either path runs.
 */
using System.Collections.Generic;
using Axiom.Core;
using Axiom.Memory;

namespace Axiom.NN;

/// <summary>Shared batch-norm computation. Grad-enabled passes use batch statistics; no-grad passes use the running buffers.</summary>
public abstract class BatchNorm : Module
{
    private readonly long numFeatures;
    private readonly double eps;
    private readonly double momentum;
    private readonly Parameter weight;
    private readonly Parameter bias;
    private Tensor runningMean;
    private Tensor runningVar;

    private protected abstract ReadOnlySpan<int> AcceptedRanks { get; }

    /// <summary>
    /// Requires numFeatures &gt; 0, eps &gt;= 0 and momentum in [0, 1]. Scale starts at 1, shift at
    /// 0, running mean at 0 and running variance at 1, so an untrained no-grad pass maps x to about
    /// x / sqrt(1 + eps).
    /// </summary>
    private protected BatchNorm(long numFeatures, double eps, double momentum, Dtype dtype, Device? device)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numFeatures);
        ArgumentOutOfRangeException.ThrowIfNegative(eps);
        ArgumentOutOfRangeException.ThrowIfNegative(momentum);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(momentum, 1.0);
        this.numFeatures = numFeatures;
        this.eps = eps;
        this.momentum = momentum;
        weight = RegisterParameter(nameof(weight), Init.Ones, [numFeatures], dtype, device);
        bias = RegisterParameter(nameof(bias), Init.Zeros, [numFeatures], dtype, device);
        runningMean = RegisterBuffer("running_mean", Tensor.Zeros([numFeatures], dtype, device));
        runningVar = RegisterBuffer("running_var", Tensor.Full([numFeatures], 1.0, dtype, device));
    }

    /// <summary>Feature (channel) count.</summary>
    public long NumFeatures => numFeatures;

    /// <summary>The denominator stabilizer.</summary>
    public double Eps => eps;

    /// <summary>The running-statistic momentum.</summary>
    public double Momentum => momentum;

    /// <summary>The running mean buffer, shape [numFeatures].</summary>
    public Tensor RunningMean => runningMean;

    /// <summary>The running variance buffer, shape [numFeatures].</summary>
    public Tensor RunningVar => runningVar;

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateInput(input.Shape);
        var rank = input.Rank;
        var paramShape = BroadcastShape(rank);
        var weightView = weight.Value.Reshape(paramShape);
        var biasView = bias.Value.Reshape(paramShape);

        // Inference path: y = (x - runningMean) / sqrt(runningVar + eps) * weight + bias. It reads
        // the buffers without changing them.
        if (!GradMode.IsEnabled)
        {
            var mean = runningMean.Reshape(paramShape);
            var runningVariance = runningVar.Reshape(paramShape);
            var invStd = runningVariance.Add(runningVariance.FullLike(eps)).Rsqrt();
            return input.Sub(mean).Mul(invStd).Mul(weightView).Add(biasView);
        }

        var dims = ReductionDims(rank);
        var batchMean = input.Mean(dims, keepDim: true);
        // The biased variance is used to normalize this batch, while the buffer update below
        // recomputes the variance in unbiased form.
        var variance = input.Var(dims, unbiased: false, keepDim: true);
        var inv = variance.Add(variance.FullLike(eps)).Rsqrt();
        var normalized = input.Sub(batchMean).Mul(inv).Mul(weightView).Add(biasView);
        using (new NoGradScope())
        {
            var flatBatchMean = batchMean.Reshape([numFeatures]);
            // The running variance tracks the unbiased batch variance.
            var unbiasedVar = input.Var(dims, unbiased: true, keepDim: false);
            // Lerp with momentum m gives old + m * (batch - old). With m = 0.1, a running mean of
            // 0 and a batch mean of 2 give 0.2. An m of 0 leaves the buffers fixed, and an m of 1
            // replaces them. The fields are reassigned through UpdateBuffer under the same names
            // used at registration.
            runningMean = UpdateBuffer("running_mean", runningMean.Lerp(flatBatchMean, momentum));
            runningVar = UpdateBuffer("running_var", runningVar.Lerp(unbiasedVar, momentum));
        }
        return normalized;
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ValidateInput(inputShape);
        return inputShape;
    }

    /// <summary>
    /// Returns a shape of ones with the channel count on axis 1, so rank 4 with C = 16 gives [1,
    /// 16, 1, 1]. The per-channel parameters and buffers then broadcast over the input.
    /// </summary>
    private long[] BroadcastShape(int rank)
    {
        var shape = new long[rank];
        Array.Fill(shape, 1L);
        shape[1] = numFeatures;
        return shape;
    }

    /// <summary>
    /// Lists every axis except the channel axis 1: rank 2 gives [0], rank 3 gives [0, 2] and rank 4
    /// gives [0, 2, 3].
    /// </summary>
    private static long[] ReductionDims(int rank)
    {
        var dims = new long[rank - 1];
        dims[0] = 0;
        for (var d = 2; d < rank; d++)
            dims[d - 1] = d;
        return dims;
    }

    /// <summary>
    /// The rank is checked first, so dims[1] is read only for an accepted rank. Every rank either
    /// subclass accepts is at least 2.
    /// </summary>
    private void ValidateInput(IReadOnlyList<long> dims)
    {
        var accepted = false;
        foreach (var rank in AcceptedRanks)
            accepted |= dims.Count == rank;
        if (!accepted)
            throw new ArgumentException(
                $"{GetType().Name} expects a rank in [{string.Join(", ", AcceptedRanks.ToArray())}], got {dims.Count}.", nameof(dims));
        if (dims[1] != numFeatures)
            throw new ArgumentException(
                $"{GetType().Name} expects {numFeatures} channels on axis 1, got {dims[1]}.", nameof(dims));
    }
}

/// <summary>Batch normalization over [N, C] or [N, C, L] channel-first inputs.</summary>
public sealed class BatchNorm1d : BatchNorm
{
    /// <summary>
    /// Accepts [N, C] and [N, C, L].
    /// </summary>
    private static readonly int[] Ranks = [2, 3];

    /// <summary>Creates a batch-norm layer for the session default dtype; gamma starts at 1 and beta at 0.</summary>
    public BatchNorm1d(long numFeatures, double eps = 1e-5, double momentum = 0.1, Device? device = default)
        : this(numFeatures, eps, momentum, Dtype.Default, device) { }

    /// <inheritdoc cref="BatchNorm1d(long, double, double, Device?)"/>
    public BatchNorm1d(long numFeatures, double eps, double momentum, Dtype dtype, Device? device = default)
        : base(numFeatures, eps, momentum, dtype, device) { }

    /// <inheritdoc/>
    private protected override ReadOnlySpan<int> AcceptedRanks => Ranks;
}

/// <summary>Batch normalization over [N, C, H, W] channel-first inputs.</summary>
public sealed class BatchNorm2d : BatchNorm
{
    /// <summary>
    /// Accepts only [N, C, H, W].
    /// </summary>
    private static readonly int[] Ranks = [4];

    /// <inheritdoc cref="BatchNorm1d(long, double, double, Device?)"/>
    public BatchNorm2d(long numFeatures, double eps = 1e-5, double momentum = 0.1, Device? device = default)
        : this(numFeatures, eps, momentum, Dtype.Default, device) { }

    /// <inheritdoc cref="BatchNorm1d(long, double, double, Dtype, Device?)"/>
    public BatchNorm2d(long numFeatures, double eps, double momentum, Dtype dtype, Device? device = default)
        : base(numFeatures, eps, momentum, dtype, device) { }

    /// <inheritdoc/>
    private protected override ReadOnlySpan<int> AcceptedRanks => Ranks;
}
