/*
 * Runs a fixed stack of encoder blocks in order, each taking the previous block's output. One
 * optional mask is passed unchanged to every block. The one-argument Forward is the Module entry
 * point and runs with no mask, and OutputShape chains each block's shape rule in the same order.
 */
using System.Globalization;
using Axiom.Core;

namespace Axiom.NN;

public sealed class TransformerEncoder : Module
{
    private readonly TransformerEncoderLayer[] layers;

    public TransformerEncoder(
        int numLayers,
        int embedDim,
        int numHeads,
        int feedForwardDim,
        double dropout = 0.1,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null) : this(
        numLayers,
        embedDim,
        numHeads,
        feedForwardDim,
        dropout,
        Dtype.Default,
        device,
        positional,
        numKvHeads)
    {
    }

    public TransformerEncoder(
        int numLayers,
        int embedDim,
        int numHeads,
        int feedForwardDim,
        double dropout,
        Dtype dtype,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null)
    {
        // Zero or negative counts are rejected, so the stack always has at least one block.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numLayers);

        layers = new TransformerEncoderLayer[numLayers];

        for (int layer = 0; layer < numLayers; layer++)
        {
            // Blocks are named by index with the invariant culture, giving "0", "1" and so on in
            // every culture.
            layers[layer] = RegisterModule(
                layer.ToString(CultureInfo.InvariantCulture),
                new TransformerEncoderLayer(
                    embedDim,
                    numHeads,
                    feedForwardDim,
                    dropout,
                    dtype,
                    device,
                    positional,
                    numKvHeads));
        }
    }

    public int NumLayers => layers.Length;

    /// <summary>
    /// The Module override has no mask parameter, so it forwards a null mask.
    /// </summary>
    public override Tensor Forward(Tensor input) => Forward(input, null);

    public Tensor Forward(Tensor input, Tensor? mask)
    {
        ArgumentNullException.ThrowIfNull(input);

        Tensor output = input;

        foreach (TransformerEncoderLayer layer in layers)
        {
            // The same mask reaches every block, so positions it hides stay hidden through the
            // whole stack.
            output = layer.Forward(output, mask);
        }

        return output;
    }

    public override Shape OutputShape(Shape inputShape)
    {
        Shape output = inputShape;

        foreach (TransformerEncoderLayer layer in layers)
        {
            output = layer.OutputShape(output);
        }

        return output;
    }
}
