using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// The decode state of a stack of Mamba blocks: one recurrent state per
/// block, and the position of the next step. Unlike the attention decoder's
/// cache there is no growing component — the whole state is fixed size.
/// </summary>
public sealed class SsmDecodeState
{
    internal SsmDecodeState(MambaState?[] layers, int position)
    {
        Layers = layers;
        Position = position;
    }

    public int Position { get; }

    internal MambaState?[] Layers { get; }

    /// <summary>
    /// Returns the state re-ordered along the batch axis, each block's state
    /// selected under the same beam indices.
    /// </summary>
    public SsmDecodeState Reorder(Tensor beams)
    {
        // A block with no state yet stays null; every other block's state is gathered under the
        // same beam indices, so all blocks follow the same beams.
        ArgumentNullException.ThrowIfNull(beams);

        var layers = new MambaState?[Layers.Length];
        for (int layer = 0; layer < layers.Length; layer++)
        {
            layers[layer] = Layers[layer]?.Reorder(beams);
        }

        // Reordering permutes beams, not time steps, so the position carries over unchanged.
        return new SsmDecodeState(layers, Position);
    }
}
