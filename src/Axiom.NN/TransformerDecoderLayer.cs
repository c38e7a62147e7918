/*
 * One post-norm decoder block with three residual stages. Masked self-attention runs over the
 * target, cross-attention runs from that result into encoder memory, and a feed-forward network
 * follows. Each stage's output passes through dropout, is added to the stage's input and is
 * layer-normalized. Forward does this for all positions at once. InitializeCache projects memory
 * once for cross-attention, and Step repeats the three stages for a single position while reading
 * and extending the self-attention cache.
 */
using Axiom.Core;

namespace Axiom.NN;

public sealed class TransformerDecoderLayer : Module
{
    private readonly int embedDim;
    private readonly MultiHeadAttention selfAttention;
    private readonly LayerNorm selfAttentionNorm;
    private readonly MultiHeadAttention crossAttention;
    private readonly LayerNorm crossAttentionNorm;
    private readonly FeedForward feedForward;
    private readonly LayerNorm feedForwardNorm;
    private readonly Dropout dropout;

    public TransformerDecoderLayer(
        int embedDim,
        int numHeads,
        int feedForwardDim,
        double dropout = 0.1,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null) : this(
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

    public TransformerDecoderLayer(
        int embedDim,
        int numHeads,
        int feedForwardDim,
        double dropout,
        Dtype dtype,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null)
    {
        this.embedDim = embedDim;
        // Only self-attention receives the positional scheme and numKvHeads.
        selfAttention = RegisterModule(
            "selfAttention",
            new MultiHeadAttention(
                embedDim,
                numHeads,
                dtype,
                true,
                device,
                positional,
                numKvHeads));
        selfAttentionNorm = RegisterModule(
            "selfAttentionNorm",
            new LayerNorm([embedDim], 1e-5, dtype, device));
        // Cross-attention gets null for both the positional scheme and numKvHeads, whatever the
        // caller passed to self-attention.
        crossAttention = RegisterModule(
            "crossAttention",
            new MultiHeadAttention(
                embedDim,
                numHeads,
                dtype,
                true,
                device,
                null,
                null));
        crossAttentionNorm = RegisterModule(
            "crossAttentionNorm",
            new LayerNorm([embedDim], 1e-5, dtype, device));
        feedForward = RegisterModule(
            "feedForward",
            new FeedForward(embedDim, feedForwardDim, dropout, dtype, device));
        feedForwardNorm = RegisterModule(
            "feedForwardNorm",
            new LayerNorm([embedDim], 1e-5, dtype, device));
        // A single dropout module, with the same rate given to the feed-forward block, serves all
        // three residual branches.
        this.dropout = RegisterModule("dropout", new Dropout(dropout));
    }

    public int EmbedDim => embedDim;

    /// <summary>
    /// Decodes <paramref name="target" /> against encoder
    /// <paramref name="memory" />; <paramref name="targetMask" /> hides future
    /// decoder positions along the key axis, <paramref name="memoryMask" />
    /// hides padded source positions along the same axis.
    /// </summary>
    public Tensor Forward(
        Tensor target,
        Tensor memory,
        Tensor? targetMask = null,
        Tensor? memoryMask = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(memory);

        // Query, key and value are all the target, and targetMask decides which target positions
        // each query can see.
        Tensor selfAttended = selfAttention.Forward(
            target,
            target,
            target,
            targetMask);
        // Each stage follows the same pattern: dropout on the branch, add the branch's input, then
        // normalize.
        Tensor withSelfAttention = selfAttentionNorm.Forward(
            target.Add(dropout.Forward(selfAttended)));

        // Queries come from the self-attention result, while keys and values come from memory.
        // Memory's length therefore sets the key axis, and memoryMask must match it.
        Tensor crossAttended = crossAttention.Forward(
            withSelfAttention,
            memory,
            memory,
            memoryMask);
        Tensor withCrossAttention = crossAttentionNorm.Forward(
            withSelfAttention.Add(dropout.Forward(crossAttended)));

        Tensor output = feedForward.Forward(withCrossAttention);
        return feedForwardNorm.Forward(
            withCrossAttention.Add(dropout.Forward(output)));
    }

    /// <summary>
    /// Begins a decode with the memory's keys and values already projected;
    /// the self-attention cache stays unset until the first
    /// <see cref="Step" />.
    /// </summary>
    public DecoderLayerCache InitializeCache(Tensor memory) =>
        new(
            null,
            crossAttention.EncodeMemory(memory));

    /// <summary>
    /// Decodes one position per beam — <paramref name="query" /> is
    /// [N, 1, E] — against the cached self-attention keys and values and the
    /// precomputed memory projection. The residual/norm structure is
    /// <see cref="Forward" />'s exactly, at one position instead of many.
    /// </summary>
    public (Tensor Output, DecoderLayerCache Cache) Step(Tensor query, DecoderLayerCache cache)
    {
        // Step must keep Forward's order of stages and norms. If one changes without the other,
        // cached decoding no longer reproduces the teacher-forced result.
        ArgumentNullException.ThrowIfNull(query);

        (Tensor selfAttended, AttentionCache selfAttentionCache) = selfAttention.StepSelfAttention(
            query,
            cache.SelfAttention);
        // The step's own input is the residual here, as the target is in Forward.
        Tensor withSelfAttention = selfAttentionNorm.Forward(
            query.Add(dropout.Forward(selfAttended)));

        // Cross-attention reads the memory keys and values projected in InitializeCache instead of
        // projecting memory on every step.
        Tensor crossAttended = crossAttention.StepCrossAttention(
            withSelfAttention,
            cache.CrossAttention);
        Tensor withCrossAttention = crossAttentionNorm.Forward(
            withSelfAttention.Add(dropout.Forward(crossAttended)));

        Tensor output = feedForward.Forward(withCrossAttention);
        // The with-expression copies the cache record and replaces only the self-attention part.
        // The cross-attention projection carries over, and the caller's cache value is left as it
        // was.
        DecoderLayerCache updated = cache with { SelfAttention = selfAttentionCache };
        return (
            feedForwardNorm.Forward(
                withCrossAttention.Add(dropout.Forward(output))),
            updated);
    }

    /// <summary>
    /// The block keeps the input shape, so self-attention's shape rule stands for the whole block.
    /// </summary>
    public override Shape OutputShape(Shape inputShape) =>
        selfAttention.OutputShape(inputShape);
}
