using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// The decode state of a transformer decoder: one cache per decoder block,
/// holding that block's cross-attention keys and values (projected once at
/// <see cref="TransformerDecoder.InitializeCache" />) and its accumulating
/// self-attention keys and values, plus the position the next step runs at.
/// </summary>
public sealed class TransformerDecodeState
{
    internal TransformerDecodeState(DecoderLayerCache[] layers, int position)
    {
        Layers = layers;
        Position = position;
    }

    /// <summary>The absolute position of the next decoder step.</summary>
    public int Position { get; }

    internal DecoderLayerCache[] Layers { get; }

    /// <summary>
    /// Returns the state re-ordered along the batch axis, every layer's caches
    /// selected under the same beam indices.
    /// </summary>
    public TransformerDecodeState Reorder(Tensor beams)
    {
        ArgumentNullException.ThrowIfNull(beams);

        var layers = new DecoderLayerCache[Layers.Length];
        for (int layer = 0; layer < layers.Length; layer++)
        {
            // Every layer's cache is permuted under the same beam indices, so the caches stay
            // aligned with one another.
            layers[layer] = Layers[layer].Reorder(beams);
        }

        // The position is unchanged: reordering picks beams, not time steps.
        return new TransformerDecodeState(layers, Position);
    }
}
