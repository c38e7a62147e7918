using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// One decoder block: a Mamba mixer with the residual add and layer
/// normalization the transformer layer uses, so the block sits on the same
/// [N, T, D] contract.
/// </summary>
public sealed class SsmDecoderLayer : Module
{
    private readonly Mamba mixer;
    private readonly LayerNorm norm;

    public SsmDecoderLayer(
        int modelDim,
        int stateDim = 16,
        int convKernel = 4,
        int expand = 2,
        Device? device = null) : this(
        modelDim,
        stateDim,
        convKernel,
        expand,
        Dtype.Default,
        device)
    {
    }

    public SsmDecoderLayer(
        int modelDim,
        int stateDim,
        int convKernel,
        int expand,
        Dtype dtype,
        Device? device = null)
    {
        ModelDim = modelDim;
        mixer = RegisterModule(
            "mixer",
            new Mamba(modelDim, stateDim, convKernel, expand, dtype, device));
        norm = RegisterModule(
            "norm",
            new LayerNorm([modelDim], 1e-5, dtype, device));
    }

    public int ModelDim { get; }

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Post-norm order: the residual is added before normalizing, giving norm(x + mixer(x))
        // rather than x + mixer(norm(x)).
        return norm.Forward(input.Add(mixer.Forward(input)));
    }

    /// <summary>
    /// Advances the block at the next position of every beam: the recurrent
    /// step through the mixer, then the same residual add and normalization
    /// the full pass applies.
    /// </summary>
    public (Tensor Output, MambaState State) DecodeStep(Tensor step, MambaState? state)
    {
        ArgumentNullException.ThrowIfNull(step);

        (Tensor residual, MambaState current) = mixer.DecodeStep(step, state);
        // Same residual-then-norm order as Forward. Only the mixer differs, running one recurrent
        // step from the given state.
        return (norm.Forward(step.Add(residual)), current);
    }

    public override Shape OutputShape(Shape inputShape) =>
        norm.OutputShape(mixer.OutputShape(inputShape));
}
