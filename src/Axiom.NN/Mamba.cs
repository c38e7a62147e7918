/*
 * Implements a single Mamba block. Forward splits the input projection into a value half and a
 * gate half. The value half goes through a depth-wise causal convolution and SiLU. From that
 * result the code derives a per-step delta, B and C, runs them through SelectiveScan with A =
 * -exp(A_log) and the D skip, then gates and projects back to model width. DecodeStep repeats the
 * same pipeline for one token. It carries the last ConvKernel-1 value columns and the scan state
 * in a MambaState, which callers pass from one call to the next, starting from null.
 */
using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// A one-block, causal, batch-first selective state-space module in the Mamba formulation.
/// It evaluates the recurrence with a parallel scan; O(1) incremental decoding state is provided.
/// </summary>
public sealed class Mamba : Module
{
    private readonly Linear inProj;
    private readonly Conv1d conv;
    private readonly Linear xProj;
    private readonly Linear dtProj;
    private readonly Linear outProj;
    private readonly Parameter aLog;
    private readonly Parameter skip;

    public Mamba(int modelDim, int stateDim = 16, int convKernel = 4, int expand = 2, Device? device = null)
        : this(modelDim, stateDim, convKernel, expand, Dtype.Default, device)
    {
    }

    public Mamba(int modelDim, int stateDim, int convKernel, int expand, Dtype dtype, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(modelDim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stateDim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(convKernel);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(expand);
        ModelDim = modelDim;
        StateDim = stateDim;
        ConvKernel = convKernel;
        InnerDim = expand * modelDim;
        // Ceiling of modelDim/16, at least one; modelDim 64 gives (64+15)/16 = 4, and modelDim 1
        // gives 1.
        DtRank = Math.Max(1, (modelDim + 15) / 16);
        inProj = RegisterModule("in_proj", new Linear(modelDim, 2 * InnerDim, dtype, false, device));
        // With groups equal to InnerDim, each channel is convolved only with its own kernel. This
        // is what lets DecodeStep reproduce the convolution as a per-channel weighted sum.
        conv = RegisterModule("conv", new Conv1d(InnerDim, InnerDim, convKernel, dtype, padding: convKernel - 1, groups: InnerDim, device: device));
        xProj = RegisterModule("x_proj", new Linear(InnerDim, DtRank + (2 * StateDim), dtype, false, device));
        dtProj = RegisterModule("dt_proj", new Linear(DtRank, InnerDim, dtype, true, device));
        outProj = RegisterModule("out_proj", new Linear(InnerDim, modelDim, dtype, false, device));

        // A = -exp(A_log), A_log[channel, state] = log(1 + state): the S4D/Mamba eigenvalue spacing.
        var initialALog = new double[InnerDim * StateDim];
        for (int channel = 0; channel < InnerDim; channel++)
        {
            for (int state = 0; state < StateDim; state++)
            {
                // The same row repeats for every channel. State 0 gives log 1 = 0, so A = -1;
                // state 3 gives log 4, so A = -4.
                initialALog[(channel * StateDim) + state] = Math.Log(state + 1);
            }
        }

        aLog = RegisterParameter("A_log", new Parameter(Tensor.FromArray(initialALog, [InnerDim, StateDim], dtype, device)));
        skip = RegisterParameter("D", Init.Ones, [InnerDim], dtype, device);
    }

    public int ModelDim { get; }
    public int StateDim { get; }
    public int ConvKernel { get; }
    public int InnerDim { get; }
    public int DtRank { get; }

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Rank != 3)
        {
            throw new ArgumentException($"Mamba requires a rank-three input [N, T, {ModelDim}], got rank {input.Rank}.", nameof(input));
        }

        long steps = input.Shape[1];
        var partitioned = inProj.Forward(input);
        var value = partitioned.Narrow(2, 0, InnerDim);
        var gate = partitioned.Narrow(2, InnerDim, InnerDim);

        // Depth-wise causal convolution over time; the trailing overhang is cut away.
        var convolved = conv.Forward(value.Transpose(1, 2)).Narrow(2, 0, steps).Transpose(1, 2).Silu();
        var projections = xProj.Forward(convolved);
        // Softplus keeps delta positive, so every step size fed to the scan is above zero.
        var delta = Softplus(dtProj.Forward(projections.Narrow(2, 0, DtRank)));
        var b = projections.Narrow(2, DtRank, StateDim);
        var c = projections.Narrow(2, DtRank + StateDim, StateDim);
        var a = aLog.Value.Exp().Negative();
        var ssm = SelectiveScan.Parallel(convolved, delta, a, b, c, skip.Value);
        return outProj.Forward(ssm.Mul(gate.Silu()));
    }

    /// <summary>
    /// Runs one timestep using a [batch, inner, window] convolution window and a
    /// [batch, inner, state] recurrent state.
    /// </summary>
    public (Tensor Output, MambaState State) DecodeStep(Tensor step, MambaState? state)
    {
        ArgumentNullException.ThrowIfNull(step);
        if (step.Rank != 2 || step.Shape[1] != ModelDim)
        {
            throw new ArgumentException(
                $"Mamba.DecodeStep requires a rank-two input [N, {ModelDim}], got shape [{string.Join(", ", step.Shape)}].",
                nameof(step));
        }

        // A null state starts with a zero window of width ConvKernel-1 and a zero scan state,
        // standing in for the zero padding Forward applies at the start of a sequence.
        var state0 = state ?? MambaState.Zeros(step.Shape[0], InnerDim, StateDim, ConvKernel - 1, step.Dtype, step.Device);
        var projected = inProj.Forward(step);
        var value = projected.Narrow(1, 0, InnerDim);
        var gate = projected.Narrow(1, InnerDim, InnerDim);
        // Appends the current value column after the stored ones, so with ConvKernel 4 the window
        // holds 3 past columns plus 1 new column.
        var window = Tensor.Cat([state0.Conv, value.Unsqueeze(2)], 2);
        // Multiplies each window column by its kernel tap and sums over the window, giving one
        // [batch, inner] convolution output without calling conv.Forward.
        var convolved = window.Mul(conv.Weight.Reshape(InnerDim, ConvKernel))
            .Sum(2, false, null);
        convolved = conv.BiasOrNull is { } bias ? convolved.Add(bias) : convolved;
        convolved = convolved.Silu();

        var projections = xProj.Forward(convolved);
        var delta = Softplus(dtProj.Forward(projections.Narrow(1, 0, DtRank)));
        var b = projections.Narrow(1, DtRank, StateDim);
        var c = projections.Narrow(1, DtRank + StateDim, StateDim);
        var a = aLog.Value.Exp().Negative();
        // Unlike Forward, this call also returns the updated recurrent state, so the next token
        // can continue the recurrence.
        var (ssmOutput, nextSsm) = SelectiveScan.Step(state0.Ssm, convolved, delta, a, b, c, skip.Value);
        var output = outProj.Forward(ssmOutput.Mul(gate.Silu()));
        // Drops the oldest column and keeps the newest ConvKernel-1 columns for the next call;
        // with ConvKernel 1 the stored window has width zero.
        return (output, new MambaState(window.Narrow(2, 1, ConvKernel - 1), nextSsm));
    }

    public override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Rank != 3)
        {
            throw new ArgumentException($"Mamba requires a rank-three input shape [N, T, {ModelDim}], got rank {inputShape.Rank}.", nameof(inputShape));
        }

        // Validation of the trailing dimension is delegated to the input projection.
        inProj.OutputShape(inputShape);
        // The shape is unchanged because outProj maps InnerDim back to ModelDim.
        return inputShape;
    }

    private static Tensor Softplus(Tensor input) => input.Exp().Log1p();
}

/// <summary>
/// O(1)-per-token decoding state of one <see cref="Mamba"/> block: the rolling convolution window and
/// the recurrent state.
/// </summary>
public readonly record struct MambaState(Tensor Conv, Tensor Ssm)
{
    public static MambaState Zeros(long batch, int innerDim, int stateDim, int convWindow, Dtype dtype, Device? device = null) => new(
        Tensor.Zeros([batch, innerDim, convWindow], dtype, device),
        Tensor.Zeros([batch, innerDim, stateDim], dtype, device));

    /// <summary>
    /// Picks batch rows of both tensors by the given indices; beams [1, 1, 0] duplicates row 1 and
    /// moves row 0 last, so each row's state follows its selected sequence.
    /// </summary>
    internal MambaState Reorder(Tensor beams) => new(Conv.IndexSelect(0, beams), Ssm.IndexSelect(0, beams));
}
