namespace Axiom.NN;

using System.Diagnostics.CodeAnalysis;
using Axiom.Core;

/// <summary>
/// One step of an Elman recurrent cell: <c>h_new = tanh(x W_ih + h W_hh + b)</c>.
/// Forward over a trailing-<c>InputSize</c> input and an initial hidden state returns the
/// new hidden state; <see cref="Rnn"/> wraps this cell with the time-axis unroll.
/// </summary>
public sealed class RnnCell : Module
{
    readonly int hiddenSize;
    readonly Parameter weightIh;
    readonly Parameter weightHh;
    readonly Parameter? bias;

    /// <summary>
    /// Creates a cell. The weights default to a kaiming-uniform fan-in initializer and the bias
    /// defaults to zero — pass an explicit initializer for a different bias init.
    /// </summary>
    /// <param name="inputSize">Per-step input feature size.</param>
    /// <param name="hiddenSize">Hidden state size.</param>
    /// <param name="bias">Whether to include the hidden bias term.</param>
    /// <param name="device">Device for parameter storage.</param>
    /// <param name="weightInitializer">Weight initializer; defaults to kaiming-uniform fan-in.</param>
    /// <param name="biasInitializer">Bias initializer; default zero.</param>
    public RnnCell(int inputSize, int hiddenSize, bool bias = true, Device? device = null,
        IInitializer? weightInitializer = null, IInitializer? biasInitializer = null)
        : this(inputSize, hiddenSize, Dtype.Default, bias, device, weightInitializer, biasInitializer)
    {
    }

    /// <summary>
    /// Creates a cell with an explicit parameter dtype.
    /// </summary>
    public RnnCell(int inputSize, int hiddenSize, Dtype dtype, bool bias = true, Device? device = null,
        IInitializer? weightInitializer = null, IInitializer? biasInitializer = null)
    {
        // Both sizes are validated before any parameter is allocated with them.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(hiddenSize);

        InputSize = inputSize;
        this.hiddenSize = hiddenSize;

        // One initializer instance serves both weight matrices.
        IInitializer wInit = weightInitializer ?? Init.KaimingUniform(double.NaN, FanMode.FanIn);
        // Weights are stored [in, out] and used as x @ W, so no transpose is needed.
        weightIh = RegisterParameter("weight_ih", wInit, [inputSize, hiddenSize], dtype, device);
        weightHh = RegisterParameter("weight_hh", wInit, [hiddenSize, hiddenSize], dtype, device);
        if (bias)
        {
            // The bias is registered only when requested; HasBias and ProjectInput both key off
            // this field being null.
            this.bias = RegisterParameter("bias", biasInitializer ?? Init.Zeros, [hiddenSize], dtype, device);
        }
    }

    /// <summary>Per-step input feature size (the size of the trailing axis the cell expects).</summary>
    public int InputSize { get; }

    /// <summary>Hidden state size.</summary>
    public int HiddenSize => hiddenSize;

    /// <summary>Whether the recurrence includes a hidden bias.</summary>
    public bool HasBias => bias is not null;

    /// <summary>
    /// Zero-state forward. Builds a zero hidden state on the input's device/dtype with shape
    /// <c>[input.Shape[0], HiddenSize]</c>, then runs <see cref="Forward(Tensor, Tensor)"/>.
    /// The returned tensor is the new hidden state.
    /// </summary>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Shape[0] is taken as the batch size, so this path expects a [N, InputSize] input.
        var hidden = Tensor.Zeros([input.Shape[0], hiddenSize], input.Dtype, input.Device);
        return Forward(input, hidden);
    }

    /// <summary>
    /// State-carrying forward: computes <c>h_new = tanh(input @ W_ih + hidden @ W_hh + bias)</c>
    /// and returns the new hidden state.
    /// </summary>
    public Tensor Forward(Tensor input, Tensor hidden)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(hidden);

        // Rnn relies on this exact split to hoist ProjectInput out of its time loop; both paths
        // must stay equivalent.
        return StepProjected(ProjectInput(input), hidden);
    }

    /// <summary>
    /// Applies the input-to-hidden affine transform for a whole sequence/tile before a
    /// recurrent loop. The recurrent kernel remains in <see cref="StepProjected"/>.
    /// </summary>
    public Tensor ProjectInput(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var projected = input.Matmul(weightIh.Value);
        // The bias is folded into the input projection, so it is added once per sequence rather
        // than once per step.
        return bias is null ? projected : projected + bias.Value;
    }

    /// <summary>
    /// Recurrent step over a tensor whose input projection was produced by
    /// <see cref="ProjectInput"/>. <see cref="Forward(Tensor, Tensor)"/> is exactly these
    /// two methods composed.
    /// </summary>
    public Tensor StepProjected(Tensor projectedInput, Tensor hidden)
    {
        ArgumentNullException.ThrowIfNull(projectedInput);
        ArgumentNullException.ThrowIfNull(hidden);

        // tanh bounds every hidden value to (-1, 1).
        return (projectedInput + hidden.Matmul(weightHh.Value)).Tanh();
    }

    public override Shape OutputShape(Shape inputShape)
    {
        // Hidden-size of the output replaces the trailing input-size dim; any leading axes
        // pass through unchanged.
        if (inputShape.Rank < 1)
        {
            throw new ArgumentException("RnnCell requires an input of rank at least one.", nameof(inputShape));
        }

        if (inputShape[^1] != InputSize)
        {
            throw new ArgumentException(
                $"RnnCell expects a trailing dimension of {InputSize}, got {inputShape[^1]}.",
                nameof(inputShape));
        }

        // For example, [8, 16, 32] with HiddenSize 64 becomes [8, 16, 64].
        var dims = inputShape.ToArray();
        dims[^1] = hiddenSize;
        return new Shape(dims);
    }
}
