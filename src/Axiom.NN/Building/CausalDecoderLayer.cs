using Axiom.Core;

namespace Axiom.NN;

/// <summary>A decoder-only transformer block: masked self-attention then a feed-forward network.</summary>
public sealed class CausalDecoderLayer : Module
{
    private readonly int embedDim;
    private readonly MultiHeadAttention selfAttention;
    private readonly LayerNorm selfAttentionNorm;
    private readonly FeedForward feedForward;
    private readonly LayerNorm feedForwardNorm;
    private readonly Dropout dropout;

    /// <summary>Creates one post-norm decoder block with defaults as <see cref="CausalDecoder"/>.</summary>
    public CausalDecoderLayer(int embedDim, int numHeads, int feedForwardDim,
        double dropout = 0.1, Device? device = default, IPositionalScheme? positional = null,
        int? numKvHeads = null, Func<Module>? activation = null)
        : this(embedDim, numHeads, feedForwardDim, dropout, Dtype.Default, device, positional, numKvHeads, activation) { }

    /// <param name="dtype">The computation dtype.</param>
    public CausalDecoderLayer(int embedDim, int numHeads, int feedForwardDim,
        double dropout, Dtype dtype, Device? device = default, IPositionalScheme? positional = null,
        int? numKvHeads = null, Func<Module>? activation = null)
    {
        this.embedDim = embedDim;
        // The block is post-norm: each residual sum is normalized afterwards, so both norms span
        // embedDim.
        selfAttention = RegisterModule(nameof(selfAttention),
            new MultiHeadAttention(embedDim, numHeads, dtype, bias: true, device, positional, numKvHeads));
        selfAttentionNorm = RegisterModule(nameof(selfAttentionNorm), new LayerNorm([embedDim], dtype: dtype, device: device));
        feedForward = RegisterModule(nameof(feedForward), new FeedForward(embedDim, feedForwardDim, dropout, dtype, device, activation));
        feedForwardNorm = RegisterModule(nameof(feedForwardNorm), new LayerNorm([embedDim], dtype: dtype, device: device));
        // The name resolves to the string "dropout"; the registered module uses the constructor's
        // rate.
        this.dropout = RegisterModule(nameof(dropout), new Dropout(dropout));
    }

    /// <summary>The query, key, value, and output feature width.</summary>
    public int EmbedDim => embedDim;

    /// <inheritdoc cref="MultiHeadAttention.NumKvHeads"/>
    public int NumKvHeads => selfAttention.NumKvHeads;

    /// <inheritdoc cref="MultiHeadAttention.HeadDim"/>
    public int HeadDim => selfAttention.HeadDim;

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input) => Forward(input, null);

    /// <summary>
    /// Runs the block with an optional additive attention mask of shape [1, 1, T, T].
    /// </summary>
    public Tensor Forward(Tensor input, Tensor? mask)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Self-attention uses the input as query, key and value. The dropped-out output is added
        // to the input and then normalized.
        var attended = selfAttentionNorm.Forward(input.Add(dropout.Forward(selfAttention.Forward(input, input, input, mask))));
        // The second residual wraps the feed-forward network and is normalized after the sum.
        return feedForwardNorm.Forward(attended.Add(dropout.Forward(feedForward.Forward(attended))));
    }

    /// <summary>Processes one token [N, 1, embed], appending this block's <see cref="AttentionCache"/>.</summary>
    public (Tensor Output, AttentionCache Cache) Step(Tensor query, AttentionCache? cache)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The returned cache includes this token's key and value; the caller passes it into the
        // next step.
        var (attentionOutput, next) = selfAttention.StepSelfAttention(query, cache);
        // This applies the same post-norm sublayer order as Forward, on a single position.
        var attended = selfAttentionNorm.Forward(query.Add(dropout.Forward(attentionOutput)));
        return (feedForwardNorm.Forward(attended.Add(dropout.Forward(feedForward.Forward(attended)))), next);
    }

    /// <summary>Processes one token [N, 1, embed] against this layer's preallocated <see cref="PagedKvCache"/>.</summary>
    public Tensor StepPaged(Tensor query, PagedKvCache cache, IReadOnlyList<int> sequenceIds, int offset)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The paged cache is owned by the caller; sequenceIds and offset select where this token's
        // key and value go.
        var attentionOutput = selfAttention.StepSelfAttentionPaged(query, cache, sequenceIds, offset);
        var attended = selfAttentionNorm.Forward(query.Add(dropout.Forward(attentionOutput)));
        return feedForwardNorm.Forward(attended.Add(dropout.Forward(feedForward.Forward(attended))));
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => selfAttention.OutputShape(inputShape);
}
