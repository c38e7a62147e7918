/*
 * Computes a gated feed-forward. The input goes through two parallel projections to
 * feedForwardDim, and only one of them passes through the activation. The two results are
 * multiplied elementwise, dropout is applied, and a third projection maps back to embedDim. The
 * activation defaults to SiLU and can be replaced by a factory that is invoked once, at
 * construction.
 */
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Gated feed-forward block with a SiLU gate by default: two
/// <c>embedDim → feedForwardDim</c> projections,
/// <c>activation(gate(x)) ⊙ up(x)</c>, and one
/// <c>feedForwardDim → embedDim</c> projection.
/// </summary>
/// <remarks>
/// Three projections instead of <see cref="FeedForward" />'s two.
/// </remarks>
public sealed class SwiGLU : Module
{
    private readonly int embedDim;
    private readonly int feedForwardDim;
    private readonly Linear gate;
    private readonly Linear up;
    private readonly Linear down;
    private readonly Module activation;
    private readonly Dropout dropout;

    public SwiGLU(
        int embedDim,
        int feedForwardDim,
        double dropout = 0.1,
        Device? device = null,
        Func<Module>? activation = null) : this(
        embedDim,
        feedForwardDim,
        dropout,
        Dtype.Default,
        device,
        activation)
    {
    }

    public SwiGLU(
        int embedDim,
        int feedForwardDim,
        double dropout,
        Dtype dtype,
        Device? device = null,
        Func<Module>? activation = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(embedDim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(feedForwardDim);

        this.embedDim = embedDim;
        this.feedForwardDim = feedForwardDim;
        // A null factory means SiLU. A factory that returns null fails here with
        // ArgumentNullException rather than later, in Forward.
        Module gateActivation = activation is null
            ? new SiLU()
            : activation.Invoke()
                ?? throw new ArgumentNullException(nameof(activation), "The activation factory produced a null module.");
        gate = RegisterModule(
            "gate",
            new Linear(embedDim, feedForwardDim, dtype, false, device));
        up = RegisterModule(
            "up",
            new Linear(embedDim, feedForwardDim, dtype, false, device));
        down = RegisterModule(
            "down",
            new Linear(feedForwardDim, embedDim, dtype, false, device));
        this.activation = RegisterModule("activation", gateActivation);
        this.dropout = RegisterModule("dropout", new Dropout(dropout));
    }

    public int EmbedDim => embedDim;

    public int FeedForwardDim => feedForwardDim;

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Gate and up both read the same input, and the activation touches only the gate branch
        // before the product. With feedForwardDim 4, the result is four values, each
        // activation(gate_i) times up_i.
        Tensor gated = activation.Forward(gate.Forward(input)).Mul(up.Forward(input));
        // Dropout acts on the feedForwardDim-wide gated product, before the down projection, not
        // on the block's output.
        return down.Forward(dropout.Forward(gated));
    }

    /// <summary>
    /// The shape is derived through gate and then down only. Up has the same widths as gate, so it
    /// is left out of the chain.
    /// </summary>
    public override Shape OutputShape(Shape inputShape) =>
        down.OutputShape(gate.OutputShape(inputShape));
}
