namespace Axiom.NN;

/// <summary>
/// The cache of one decoder layer: the grown self-attention cache and the static cross-attention
/// cache.
/// </summary>
/// <param name="SelfAttention">The grown self-attention cache; <c>null</c> when there is none.</param>
/// <param name="CrossAttention">The static projection of the encoder memory.</param>
public readonly record struct DecoderLayerCache(AttentionCache? SelfAttention, AttentionCache CrossAttention)
{
    /// <summary>
    /// Both caches take the same beam index tensor so their rows stay aligned. An absent
    /// self-attention cache stays null.
    /// </summary>
    internal DecoderLayerCache Reorder(Tensor beams) =>
        new(SelfAttention?.Reorder(beams), CrossAttention.Reorder(beams));
}
