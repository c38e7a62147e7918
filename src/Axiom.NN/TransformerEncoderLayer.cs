using Axiom.Core;

namespace Axiom.NN;

/// <summary>Self-attentive feed-forward layer with post-normalisation and dropout-stabilised residual paths.</summary>
public sealed class TransformerEncoderLayer : Module
{
    private readonly int embedDim;
    private readonly MultiHeadAttention selfAttention;
    private readonly LayerNorm attentionNorm;
    private readonly FeedForward feedForward;
    private readonly LayerNorm feedForwardNorm;
    private readonly Dropout dropout;

    /// <summary>Initialises a transformer encoder layer with the default dtype.</summary>
    /// <param name="embedDim">The embedding dimension.</param>
    /// <param name="numHeads">The number of attention heads.</param>
    /// <param name="feedForwardDim">The hidden width of the position-wise feed-forward network.</param>
    /// <param name="dropout">The residual and hidden dropout probability.</param>
    /// <param name="device">The device the parameters are created on.</param>
    /// <param name="positional">The positional scheme.</param>
    /// <param name="numKvHeads">The key/value head count (<see langword="null"/> for plain multi-head attention).</param>
    public TransformerEncoderLayer(
        int embedDim,
        int numHeads,
        int feedForwardDim,
        double dropout = 0.1,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null)
        : this(embedDim, numHeads, feedForwardDim, dropout, Dtype.Default, device, positional, numKvHeads)
    {
    }

    /// <summary>Initialises a transformer encoder layer.</summary>
    /// <param name="embedDim">The embedding dimension.</param>
    /// <param name="numHeads">The number of attention heads.</param>
    /// <param name="feedForwardDim">The hidden width of the position-wise feed-forward network.</param>
    /// <param name="dropout">The residual and hidden dropout probability.</param>
    /// <param name="dtype">The tensor creation dtype.</param>
    /// <param name="device">The device the parameters are created on.</param>
    /// <param name="positional">The positional scheme.</param>
    /// <param name="numKvHeads">The key/value head count (<see langword="null"/> for plain multi-head attention).</param>
    public TransformerEncoderLayer(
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
        // A null numKvHeads keeps plain multi-head attention. The positional scheme, if any, is
        // applied inside attention.
        selfAttention = RegisterModule("selfAttention", new MultiHeadAttention(embedDim, numHeads, dtype, bias: true, device, positional, numKvHeads));
        attentionNorm = RegisterModule("attentionNorm", new LayerNorm([embedDim], dtype: dtype, device: device));
        feedForward = RegisterModule("feedForward", new FeedForward(embedDim, feedForwardDim, dropout, dtype, device));
        feedForwardNorm = RegisterModule("feedForwardNorm", new LayerNorm([embedDim], dtype: dtype, device: device));
        // This one Dropout instance is reused on both residual branches. The feed-forward network
        // receives the same probability for its own hidden dropout.
        this.dropout = RegisterModule("dropout", new Dropout(dropout));
    }

    /// <summary>Gets the embedding dimension.</summary>
    public int EmbedDim => embedDim;

    /// <inheritdoc />
    public override Tensor Forward(Tensor input) => Forward(input, mask: null);

    /// <summary>Applies self-attention and feed forward transforms to a sequence tensor.</summary>
    /// <param name="input">The sequence embeddings.</param>
    /// <param name="mask">The optional additive attention mask.</param>
    /// <returns>The transformed sequence embeddings.</returns>
    public Tensor Forward(Tensor input, Tensor? mask)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Post-normalisation: the residual sum is normalised, not the sublayer input. The input
        // serves as query, key and value, and a null mask attends to every position.
        Tensor attended = attentionNorm.Forward(input.Add(dropout.Forward(selfAttention.Forward(input, input, input, mask))));
        Tensor transformed = feedForward.Forward(attended);
        // The second residual adds the normalised attention output, not the original input, so
        // both sublayers sit between the same two norms.
        return feedForwardNorm.Forward(attended.Add(dropout.Forward(transformed)));
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape) => selfAttention.OutputShape(inputShape);
}
