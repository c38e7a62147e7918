using System;
using System.Collections.Generic;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// A one-layer LSTM cell. Its gates are in input, forget, candidate and output
/// order, with input and hidden projections sharing a bias term.
/// </summary>
public sealed class LstmCell : Module
{
    /// <summary>
    /// The weight and bias widths are Gates * hiddenSize. Columns are sliced in input, forget,
    /// candidate, output order, so with hiddenSize 3 the forget gate occupies columns 3 to 5 of 12.
    /// </summary>
    private const int Gates = 4;
    private readonly int hiddenSize;
    private readonly Parameter weightIh;
    private readonly Parameter weightHh;
    private readonly Parameter? bias;

    public LstmCell(
        int inputSize,
        int hiddenSize,
        bool bias = true,
        Device? device = null,
        IInitializer? weightInitializer = null,
        IInitializer? biasInitializer = null)
        : this(inputSize, hiddenSize, Dtype.Default, bias, device, weightInitializer, biasInitializer)
    {
    }

    public LstmCell(
        int inputSize,
        int hiddenSize,
        Dtype dtype,
        bool bias = true,
        Device? device = null,
        IInitializer? weightInitializer = null,
        IInitializer? biasInitializer = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(hiddenSize);
        InputSize = inputSize;
        this.hiddenSize = hiddenSize;
        var weightInit = weightInitializer ?? Init.KaimingUniform(fanMode: FanMode.FanIn);
        // Stored as [input, 4 * hidden] so that input.Matmul(weight) maps a [batch, input] row
        // straight to [batch, 4 * hidden] without a transpose.
        weightIh = RegisterParameter("weight_ih", weightInit, [inputSize, Gates * hiddenSize], dtype, device);
        weightHh = RegisterParameter("weight_hh", weightInit, [hiddenSize, Gates * hiddenSize], dtype, device);
        if (bias)
        {
            // There is one bias, and it is added only in ProjectInput. StepProjected therefore has
            // to receive ProjectInput output, or the bias is dropped.
            this.bias = RegisterParameter("bias", biasInitializer ?? Init.Zeros, [Gates * hiddenSize], dtype, device);
        }
    }

    /// <summary>The number of input features expected in every timestep.</summary>
    public int InputSize { get; }

    /// <summary>The hidden and cell state width.</summary>
    public int HiddenSize => hiddenSize;

    /// <summary>Indicates whether the module was created with learned bias parameters.</summary>
    public bool HasBias => bias is not null;

    /// <summary>
    /// Runs one recurrent step from zero state. <paramref name="input"/> has shape
    /// [batch, feature] and the returned tensor is the hidden state.
    /// </summary>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The cell state is discarded. The zero state takes its batch, dtype and device from the
        // input so that the shapes line up.
        return Step(input, LstmState.Zeros(input.Shape[0], hiddenSize, input.Dtype, input.Device)).Hidden;
    }

    /// <summary>Runs one recurrent step using <paramref name="state"/>.</summary>
    public LstmState Step(Tensor input, LstmState state)
    {
        ArgumentNullException.ThrowIfNull(input);
        return StepProjected(ProjectInput(input), state);
    }

    /// <summary>
    /// Projects a [batch, feature] timestep once, allowing a sequence scan to reuse that input
    /// projection with a differing hidden state per step.
    /// </summary>
    public Tensor ProjectInput(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var projected = input.Matmul(weightIh.Value);
        return bias is null ? projected : projected + bias.Value;
    }

    /// <summary>Runs one recurrent step from a timestep already passed to <see cref="ProjectInput"/>.</summary>
    public LstmState StepProjected(Tensor projectedInput, LstmState state)
    {
        ArgumentNullException.ThrowIfNull(projectedInput);
        // LstmState is a struct, so a default value reaches here with null tensors; checking the
        // fields rejects it.
        ArgumentNullException.ThrowIfNull(state.Hidden);
        ArgumentNullException.ThrowIfNull(state.Cell);
        // Gives [batch, 4 * hidden], the pre-activations of all four gates at once.
        var gates = projectedInput + state.Hidden.Matmul(weightHh.Value);
        var input = gates.Narrow(1, 0, hiddenSize).Sigmoid();
        var forget = gates.Narrow(1, hiddenSize, hiddenSize).Sigmoid();
        var candidate = gates.Narrow(1, 2 * hiddenSize, hiddenSize).Tanh();
        var output = gates.Narrow(1, 3 * hiddenSize, hiddenSize).Sigmoid();
        // New cell = forget * old cell + input * candidate; the new hidden state is then output *
        // tanh(new cell).
        var cell = forget.Mul(state.Cell) + input.Mul(candidate);
        var hidden = output.Mul(cell.Tanh());
        return new LstmState(hidden, cell);
    }

    public override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Rank < 1)
        {
            throw new ArgumentException("LstmCell requires an input of rank at least one.", nameof(inputShape));
        }

        // Only the trailing dimension is checked, and any leading dimensions are kept. With
        // InputSize 10 and hidden 20, [8, 5, 10] becomes [8, 5, 20].
        if (inputShape[inputShape.Count - 1] != InputSize)
        {
            throw new ArgumentException(
                $"LstmCell expects a trailing dimension of {InputSize}, got {inputShape[inputShape.Count - 1]}.",
                nameof(inputShape));
        }

        var output = inputShape.ToArray();
        output[output.Length - 1] = hiddenSize;
        return new Shape(output);
    }
}

/// <summary>
/// The hidden tensor and cell tensor carried between LSTM timesteps. Both tensors are [batch, hidden].
/// </summary>
public readonly record struct LstmState(Tensor Hidden, Tensor Cell)
{
    /// <summary>Creates an all-zero state.</summary>
    public static LstmState Zeros(long batch, int hiddenSize, Dtype dtype, Device? device = null) =>
        new(
            Tensor.Zeros([batch, hiddenSize], dtype, device),
            Tensor.Zeros([batch, hiddenSize], dtype, device));
}

/// <summary>
/// A single-layer batch-first LSTM over a dense [batch, time, feature] sequence tensor.
/// </summary>
public sealed class Lstm : Module
{
    private readonly LstmCell cell;

    public Lstm(
        int inputSize,
        int hiddenSize,
        bool bias = true,
        Device? device = null,
        IInitializer? weightInitializer = null,
        IInitializer? biasInitializer = null)
        : this(inputSize, hiddenSize, Dtype.Default, bias, device, weightInitializer, biasInitializer)
    {
    }

    public Lstm(
        int inputSize,
        int hiddenSize,
        Dtype dtype,
        bool bias = true,
        Device? device = null,
        IInitializer? weightInitializer = null,
        IInitializer? biasInitializer = null)
    {
        // The cell owns every weight; this module only loops it over time.
        cell = RegisterModule("cell", new LstmCell(inputSize, hiddenSize, dtype, bias, device, weightInitializer, biasInitializer));
    }

    /// <summary>The one-layer cell used by this sequence encoder.</summary>
    public LstmCell Cell => cell;

    public int InputSize => cell.InputSize;
    public int HiddenSize => cell.HiddenSize;

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var (states, _) = Unroll(input, null);
        return Tensor.Stack(states, 1);
    }

    /// <summary>
    /// Runs a sequence from <paramref name="initialState"/> and returns every hidden state.
    /// The returned shape is [batch, time, hidden].
    /// </summary>
    public Tensor Forward(Tensor input, LstmState? initialState)
    {
        ArgumentNullException.ThrowIfNull(input);
        var (states, _) = Unroll(input, initialState);
        return Tensor.Stack(states, 1);
    }

    /// <summary>Runs a sequence and returns the final timestep's hidden state, with shape [batch, hidden].</summary>
    public Tensor ForwardFinal(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var (states, _) = Unroll(input, null);
        // Unroll rejects an empty time axis, so index ^1 always exists.
        return states[^1];
    }

    /// <summary>Runs a sequence from <paramref name="initialState"/> and returns the final hidden state.</summary>
    public Tensor ForwardFinal(Tensor input, LstmState? initialState)
    {
        ArgumentNullException.ThrowIfNull(input);
        var (states, _) = Unroll(input, initialState);
        return states[^1];
    }

    /// <summary>
    /// Runs a sequence and returns both the [batch, time, hidden] hidden states and the final
    /// recurrent state.
    /// </summary>
    public (Tensor Output, LstmState State) ForwardSequence(Tensor input, LstmState? initialState = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        var (states, final) = Unroll(input, initialState);
        return (Tensor.Stack(states, 1), final);
    }

    /// <summary>Runs one timestep using and replacing a decoding state.</summary>
    public LstmState Step(Tensor input, LstmState state) => cell.Step(input, state);

    public override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Rank != 3)
        {
            throw new ArgumentException(
                $"Lstm requires a rank-three [N, T, F] input shape, got rank {inputShape.Rank}.",
                nameof(inputShape));
        }

        if (inputShape[^1] != InputSize)
        {
            throw new ArgumentException(
                $"Lstm expects a trailing dimension of {InputSize}, got {inputShape[^1]}.",
                nameof(inputShape));
        }

        // The time axis is kept. With hidden 16, [2, 7, 10] becomes [2, 7, 16].
        return new Shape(inputShape[0], inputShape[1], HiddenSize);
    }

    private (Tensor[] States, LstmState Final) Unroll(Tensor input, LstmState? initialState)
    {
        if (input.Rank != 3)
        {
            throw new ArgumentException(
                $"Lstm requires a rank-three [N, T, F] input, got rank {input.Rank}.",
                nameof(input));
        }

        // A time axis longer than int.MaxValue throws OverflowException, because the states array
        // is int-indexed.
        int steps = checked((int)input.Shape[1]);
        // Rejected here because Stack would get no tensors and states[^1] would be out of range.
        if (steps == 0)
        {
            throw new ArgumentException("Lstm requires a non-empty time axis.", nameof(input));
        }

        long batch = input.Shape[0];
        // Null when no mask scope is active, in which case every step updates every row.
        Tensor? mask = SequenceMaskScope.Current?.ValidatedMask(input);
        // With no initial state, the zero state is sized from the input batch, dtype and device.
        var state = initialState ?? LstmState.Zeros(batch, HiddenSize, input.Dtype, input.Device);
        // The whole sequence is projected once. Each step then selects its [batch, 4 * hidden]
        // slice, leaving only the hidden projection inside the loop.
        var projectedInput = cell.ProjectInput(input);
        var states = new Tensor[steps];
        for (int step = 0; step < steps; step++)
        {
            var newState = cell.StepProjected(projectedInput.Select(1, step), state);
            if (mask is not null)
            {
                // Reshaped to [batch, 1] so one mask value per row broadcasts across the hidden
                // width.
                var active = mask.Select(1, step).Reshape(batch, 1);
                // Hidden and cell go through the same active column, so both halves of the state
                // follow the mask identically.
                newState = new LstmState(
                    SequenceMaskScope.CopyThrough(state.Hidden, newState.Hidden, active),
                    SequenceMaskScope.CopyThrough(state.Cell, newState.Cell, active));
            }
            state = newState;
            // The stored hidden is the post-mask one, so the returned final state and states[^1]
            // are the same tensor.
            states[step] = state.Hidden;
        }

        return (states, state);
    }
}
