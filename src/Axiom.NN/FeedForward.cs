namespace Axiom.NN;

/// <summary>
/// The transformer feed-forward sublayer: two linear projections around an activation and dropout.
/// </summary>
public sealed class FeedForward : Module
{
    /// <summary>
    /// These are kept apart from the layer chain, so the widths are readable without inspecting the
    /// Linear modules.
    /// </summary>
    private readonly int embedDim;
    private readonly int feedForwardDim;
    private readonly Sequential layers;

    /// <summary>The embedding width carried through the MLP sublayer.</summary>
    public int EmbedDim => embedDim;

    /// <summary>The hidden width of the FN1-to-FN2 projection pair.</summary>
    public int FeedForwardDim => feedForwardDim;

    /// <summary>Create the two-linear feed-forward block.</summary>
    /// <param name="embedDim">The residual-stream width; must be greater than zero.</param>
    /// <param name="feedForwardDim">The hidden MLP width; must be greater than zero.</param>
    /// <param name="dropout">The post-activation dropout probability.</param>
    /// <param name="device">Optional registration device for both projections.</param>
    /// <param name="activation">Optional per-layer factory; defaults to <see cref="ReLU"/>.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="embedDim"/> or
    /// <paramref name="feedForwardDim"/> is not greater than zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="dropout"/> is outside
    /// <c>[0, 1)</c>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="activation"/> returns null.</exception>
    public FeedForward(
        int embedDim,
        int feedForwardDim,
        double dropout = 0.1,
        Device? device = null,
        Func<Module>? activation = null)
        : this(embedDim, feedForwardDim, dropout, Dtype.Default, device, activation)
    {
    }

    /// <summary>Create the two-linear feed-forward block with an explicit dtype.</summary>
    /// <param name="embedDim">The residual-stream width; must be greater than zero.</param>
    /// <param name="feedForwardDim">The hidden MLP width; must be greater than zero.</param>
    /// <param name="dropout">The post-activation dropout probability.</param>
    /// <param name="dtype">Parameter dtype.</param>
    /// <param name="device">Optional registration device for both projections.</param>
    /// <param name="activation">Optional per-layer factory; defaults to <see cref="ReLU"/>.</param>
    /// <exception cref="ArgumentOutOfRangeException">One width is not greater than zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="dropout"/> is outside
    /// <c>[0, 1)</c>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="activation"/> returns null.</exception>
    public FeedForward(
        int embedDim,
        int feedForwardDim,
        double dropout,
        Dtype dtype,
        Device? device = null,
        Func<Module>? activation = null)
    {
        // Only the widths are checked here. The dropout probability is checked by the Dropout
        // constructor inside the chain, after the activation factory has already run.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(embedDim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(feedForwardDim);

        this.embedDim = embedDim;
        this.feedForwardDim = feedForwardDim;
        // The factory is called exactly once per block, so each block owns its own activation
        // instance. A factory returning null throws instead of registering a null module.
        var activationModule = activation is null
            ? new ReLU()
            : activation() ?? throw new ArgumentNullException(
                nameof(activation), "The activation factory produced a null module.");
        // The order is Linear, activation, Dropout, Linear. The chain is registered under
        // "layers", so its parameters are named beneath that key. Both projections have a bias and
        // share the dtype and device. Example: [B, T, 512] with a hidden width of 2048 passes
        // through [B, T, 2048] and comes back to [B, T, 512].
        layers = RegisterModule("layers", new Sequential(
            new Linear(embedDim, feedForwardDim, dtype, true, device),
            activationModule,
            new Dropout(dropout),
            new Linear(feedForwardDim, embedDim, dtype, true, device)));
    }

    /// <summary>Apply FN1, an activation, dropout, and FN2 in order.</summary>
    public override Tensor Forward(Tensor input) => layers.Forward(input);

    /// <summary>The output shape of the layer chain.</summary>
    public override Shape OutputShape(Shape inputShape) => layers.OutputShape(inputShape);
}
