using Axiom.Core;

namespace Axiom.NN;

/// <summary>Mutable, branchable state of a causal language-model decode: one key/value cache per block plus the next position.</summary>
public sealed class CausalDecodeState
{
    internal CausalDecodeState(AttentionCache?[] layers, int position)
    {
        Layers = layers;
        Position = position;
    }

    /// <summary>The index of the next token to be fed.</summary>
    public int Position { get; }

    internal AttentionCache?[] Layers { get; }

    /// <summary>Returns a new state that references each cached beam selection while leaving this one unchanged.</summary>
    public CausalDecodeState Reorder(Tensor beams)
    {
        ArgumentNullException.ThrowIfNull(beams);
        // A fresh array leaves this state's caches untouched, so several beams can branch from one
        // parent. A null entry is a block with nothing cached yet, and it stays null.
        var layers = new AttentionCache?[Layers.Length];
        for (var l = 0; l < layers.Length; l++)
            layers[l] = Layers[l]?.Reorder(beams);
        // Reordering picks rows, not tokens, so the next position is unchanged.
        return new CausalDecodeState(layers, Position);
    }
}
