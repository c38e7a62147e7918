/*
 * Stacks a fixed number of SsmDecoderLayer blocks and runs them in order, either over a whole
 * sequence in Forward or one step at a time in DecodeStep. DecodeStep feeds each block's output
 * into the next block and pairs block i with state slot i. The caller therefore keeps a per-block
 * state array of exactly NumLayers entries and passes back the array returned by the previous
 * step. OutputShape chains the same blocks' shape rules in the same order.
 */
using System.Globalization;
using Axiom.Core;

namespace Axiom.NN;

public sealed class SsmDecoder : Module
{
    private readonly SsmDecoderLayer[] layers;

    public SsmDecoder(
        int numLayers,
        int modelDim,
        int stateDim = 16,
        int convKernel = 4,
        int expand = 2,
        Device? device = null) : this(
        numLayers,
        modelDim,
        stateDim,
        convKernel,
        expand,
        Dtype.Default,
        device)
    {
    }

    public SsmDecoder(
        int numLayers,
        int modelDim,
        int stateDim,
        int convKernel,
        int expand,
        Dtype dtype,
        Device? device = null)
    {
        // Zero or negative counts are rejected, so the stack always holds at least one block.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numLayers);

        layers = new SsmDecoderLayer[numLayers];
        for (int layer = 0; layer < numLayers; layer++)
        {
            // Each block is registered under its index formatted with the invariant culture, so
            // the child names are "0", "1" and so on in every culture.
            layers[layer] = RegisterModule(
                layer.ToString(CultureInfo.InvariantCulture),
                new SsmDecoderLayer(
                    modelDim,
                    stateDim,
                    convKernel,
                    expand,
                    dtype,
                    device));
        }
    }

    public int NumLayers => layers.Length;

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        Tensor output = input;
        foreach (SsmDecoderLayer layer in layers)
        {
            output = layer.Forward(output);
        }

        return output;
    }

    /// <summary>
    /// Advances every block by one decoded step: the token enters at a
    /// length-one axis, and every block's recurrent state passes through.
    /// </summary>
    public (Tensor Output, MambaState?[] State) DecodeStep(Tensor step, MambaState?[] state)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(state);
        // The length check lines up states and blocks one to one. A null entry is allowed and goes
        // to its block as is.
        if (state.Length != layers.Length)
        {
            throw new ArgumentException(
                $"SsmDecoder.DecodeStep requires one state per block, got {state.Length} for {layers.Length} blocks.",
                nameof(state));
        }

        // The results go into a fresh array, so the caller's state array is left unchanged.
        var updated = new MambaState?[layers.Length];
        Tensor output = step;
        for (int layer = 0; layer < layers.Length; layer++)
        {
            (output, MambaState layerState) = layers[layer].DecodeStep(output, state[layer]);
            updated[layer] = layerState;
        }

        return (output, updated);
    }

    public override Shape OutputShape(Shape inputShape)
    {
        Shape output = inputShape;
        foreach (SsmDecoderLayer layer in layers)
        {
            output = layer.OutputShape(output);
        }

        return output;
    }
}
