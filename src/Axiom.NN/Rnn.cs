namespace Axiom.NN;

using Axiom.Core;

/// <summary>
/// Elman recurrent layer over a batch-first <c>[N, T, F]</c> sequence: unrolls an
/// <see cref="RnnCell"/> along the time axis. When a <see cref="SequenceMaskScope"/> is active,
/// masked time steps carry the previous hidden state through unchanged.
/// </summary>
public sealed class Rnn : Module
{
    readonly RnnCell cell;

    /// <summary>Creates a layer whose cell maps <paramref name="inputSize"/> features to <paramref name="hiddenSize"/>.</summary>
    public Rnn(int inputSize, int hiddenSize, bool bias = true, Device? device = null,
        IInitializer? weightInitializer = null, IInitializer? biasInitializer = null)
        : this(inputSize, hiddenSize, Dtype.Default, bias, device, weightInitializer, biasInitializer)
    {
    }

    /// <summary>Creates a layer with an explicit parameter dtype.</summary>
    public Rnn(int inputSize, int hiddenSize, Dtype dtype, bool bias = true, Device? device = null,
        IInitializer? weightInitializer = null, IInitializer? biasInitializer = null)
    {
        cell = RegisterModule("cell", new RnnCell(inputSize, hiddenSize, dtype, bias, device,
            weightInitializer, biasInitializer));
    }

    /// <summary>The recurrent cell applied at every time step.</summary>
    public RnnCell Cell => cell;

    /// <summary>Per-step input feature size.</summary>
    public int InputSize => cell.InputSize;

    /// <summary>Hidden state size.</summary>
    public int HiddenSize => cell.HiddenSize;

    /// <summary>Runs the sequence from a zero state and returns every hidden state as <c>[N, T, HiddenSize]</c>.</summary>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Tensor.Stack(Unroll(input, null), 1);
    }

    /// <summary>Runs the sequence from <paramref name="initialState"/> and returns every hidden state.</summary>
    public Tensor Forward(Tensor input, Tensor initialState)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Tensor.Stack(Unroll(input, initialState), 1);
    }

    /// <summary>Runs the sequence from a zero state and returns only the last hidden state.</summary>
    public Tensor ForwardFinal(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var states = Unroll(input, null);
        return states[^1];
    }

    /// <summary>Runs the sequence from <paramref name="initialState"/> and returns only the last hidden state.</summary>
    public Tensor ForwardFinal(Tensor input, Tensor initialState)
    {
        ArgumentNullException.ThrowIfNull(input);
        var states = Unroll(input, initialState);
        return states[^1];
    }

    /// <summary>Returns both the stacked hidden states and the last hidden state.</summary>
    public (Tensor Outputs, Tensor FinalState) ForwardSequence(Tensor input, Tensor? initialState = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        var states = Unroll(input, initialState);
        return (Tensor.Stack(states, 1), states[^1]);
    }

    /// <summary>Advances the recurrence by one step.</summary>
    public Tensor Step(Tensor input, Tensor state) => cell.Forward(input, state);

    public override Shape OutputShape(Shape inputShape)
    {
        // These checks mirror the rank and trailing-size rules Unroll applies to real tensors.
        if (inputShape.Rank != 3)
        {
            throw new ArgumentException(
                $"Rnn requires a rank-three [N, T, F] input shape, got rank {inputShape.Rank}.",
                nameof(inputShape));
        }

        if (inputShape[^1] != InputSize)
        {
            throw new ArgumentException(
                $"Rnn expects a trailing dimension of {InputSize}, got {inputShape[^1]}.",
                nameof(inputShape));
        }

        return new Shape([inputShape[0], inputShape[1], HiddenSize]);
    }

    Tensor[] Unroll(Tensor input, Tensor? initialState)
    {
        if (input.Rank != 3)
        {
            throw new ArgumentException(
                $"Rnn requires a rank-three [N, T, F] input, got rank {input.Rank}.",
                nameof(input));
        }

        // checked makes a time axis longer than int.MaxValue throw OverflowException instead of
        // wrapping.
        var steps = checked((int)input.Shape[1]);
        // An empty sequence is rejected because states[^1] and the stack of zero tensors would
        // both fail.
        if (steps == 0)
        {
            throw new ArgumentException("Rnn requires a non-empty time axis.", nameof(input));
        }

        var batch = input.Shape[0];
        // This is null when no scope is active; otherwise the mask has been validated against this
        // input.
        var mask = SequenceMaskScope.Current?.ValidatedMask(input);
        // A supplied initialState is used as is; its shape is not checked here against [batch,
        // HiddenSize].
        var hidden = initialState ?? Tensor.Zeros([batch, HiddenSize], input.Dtype, input.Device);

        // The input projection is computed once for the whole sequence; only the recurrent
        // part runs per step.
        var projected = cell.ProjectInput(input);
        var states = new Tensor[steps];
        for (var t = 0; t < steps; t++)
        {
            // Select(1, t) takes time step t from the [N, T, HiddenSize] projection, giving [N,
            // HiddenSize].
            var next = cell.StepProjected(projected.Select(1, t), hidden);
            hidden = mask is null
                ? next
                : SequenceMaskScope.CopyThrough(hidden, next, mask.Select(1, t).Reshape([batch, 1]));
            // The masked state is what gets stored, so outputs at masked steps repeat the carried
            // state.
            states[t] = hidden;
        }

        return states;
    }
}
