using Axiom.Core;

namespace Axiom.NN;

/// <summary>The cached key and value heads of one attention layer, each <c>[N, Heads, T, HeadDim]</c>.</summary>
/// <param name="Key">The cached key heads.</param>
/// <param name="Value">The cached value heads.</param>
public readonly record struct AttentionCache(Tensor Key, Tensor Value)
{
    /// <summary>Selects both tensors along the batch axis under beam indices.</summary>
    internal AttentionCache Reorder(Tensor beams) => new(Key.IndexSelect(0, beams), Value.IndexSelect(0, beams));
}
