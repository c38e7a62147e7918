namespace Axiom.NN;

using Axiom.Core;
using Axiom.Memory;
using System.Globalization;

/// <summary>A stack of causal decoder blocks over [N, T, Embed].</summary>
public sealed class CausalDecoder : Module
{
    private readonly CausalDecoderLayer[] layers;

    /// <summary>Creates a causal decoder stack with optional rotary/KV-head sharing. <see cref="Dtype.Default"/> means the session default.</summary>
    public CausalDecoder(int numLayers, int embedDim, int numHeads, int feedForwardDim,
        double dropout = 0.1, Device? device = default, IPositionalScheme? positional = null,
        int? numKvHeads = null, Func<Module>? activation = null)
        : this(numLayers, embedDim, numHeads, feedForwardDim, dropout, Dtype.Default, device, positional, numKvHeads, activation) { }

    /// <inheritdoc cref="CausalDecoder(int, int, int, int, double, Device?, IPositionalScheme?, int?, Func{Module}?)"/>
    /// <param name="dtype">The computation dtype.</param>
    public CausalDecoder(int numLayers, int embedDim, int numHeads, int feedForwardDim,
        double dropout, Dtype dtype, Device? device = default, IPositionalScheme? positional = null,
        int? numKvHeads = null, Func<Module>? activation = null)
    {
        // At least one block is required: NumKvHeads and HeadDim read the first block.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numLayers);
        layers = new CausalDecoderLayer[numLayers];
        for (var i = 0; i < numLayers; i++)
            layers[i] = RegisterModule(i.ToString(CultureInfo.InvariantCulture),
                new CausalDecoderLayer(embedDim, numHeads, feedForwardDim, dropout, dtype, device,
                    positional, numKvHeads, activation));
    }

    /// <summary>The number of stacked blocks.</summary>
    public int NumLayers => layers.Length;

    /// <inheritdoc cref="MultiHeadAttention.NumKvHeads"/>
    public int NumKvHeads => layers[0].NumKvHeads;

    /// <inheritdoc cref="MultiHeadAttention.HeadDim"/>
    public int HeadDim => layers[0].HeadDim;

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input) => Forward(input, null);

    /// <summary>Runs the stack with an optional additive mask shared across layers.</summary>
    public Tensor Forward(Tensor input, Tensor? mask)
    {
        ArgumentNullException.ThrowIfNull(input);
        var current = input;
        foreach (var layer in layers)
            current = layer.Forward(current, mask);
        return current;
    }

    /// <summary>Returns a segmented checkpoint over the full stack, optionally sharing an additive mask.</summary>
    public Checkpoint Checkpointed(Tensor input, Tensor? mask = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        var checkpoint = new Checkpoint(input);
        foreach (var layer in layers)
            checkpoint.Apply(x => layer.Forward(x, mask));
        return checkpoint;
    }

    /// <summary>Processes one token through every block, appending a cache per layer.</summary>
    public (Tensor Output, AttentionCache?[] Caches) Step(Tensor query, AttentionCache?[] cache)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(cache);
        // Block i reads cache[i], so the lengths must match exactly.
        if (cache.Length != layers.Length)
            throw new ArgumentException($"CausalDecoder.Step requires one cache per block, got {cache.Length} for {layers.Length} blocks.", nameof(cache));
        // The caller's array is never written, so an earlier state stays valid after a step.
        var next = new AttentionCache?[layers.Length];
        var current = query;
        for (var i = 0; i < layers.Length; i++)
        {
            (current, var latest) = layers[i].Step(current, cache[i]);
            next[i] = latest;
        }
        return (current, next);
    }

    /// <summary>Processes one token through every block against preallocated paged caches.</summary>
    public Tensor StepPaged(Tensor query, IReadOnlyList<PagedKvCache> caches,
        IReadOnlyList<int> sequenceIds, int offset)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(caches);
        // The same offset goes to every block, because all blocks write this token at one
        // position.
        if (caches.Count != layers.Length)
            throw new ArgumentException($"CausalDecoder.StepPaged requires one paged cache per block, got {caches.Count} for {layers.Length} blocks.", nameof(caches));
        var current = query;
        for (var i = 0; i < layers.Length; i++)
            current = layers[i].StepPaged(current, caches[i], sequenceIds, offset);
        return current;
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        var shape = inputShape;
        // Each block maps the shape it receives, so the result is the last block's output shape.
        foreach (var layer in layers)
            shape = layer.OutputShape(shape);
        return shape;
    }
}
