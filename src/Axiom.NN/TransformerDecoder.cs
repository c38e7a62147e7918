using System.Globalization;
using Axiom.Core;

namespace Axiom.NN;

public sealed class TransformerDecoder : Module
{
    private readonly TransformerDecoderLayer[] layers;

    public TransformerDecoder(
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

    public TransformerDecoder(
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
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numLayers);

        layers = new TransformerDecoderLayer[numLayers];

        for (int layer = 0; layer < numLayers; layer++)
        {
            // Blocks register under invariant-culture indices, and each block receives the same
            // positional scheme instance.
            layers[layer] = RegisterModule(
                layer.ToString(CultureInfo.InvariantCulture),
                new TransformerDecoderLayer(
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
    /// Decodes a whole target against encoder memory in one pass — the
    /// teacher-forced path.
    /// </summary>
    public Tensor Forward(
        Tensor target,
        Tensor memory,
        Tensor? targetMask = null,
        Tensor? memoryMask = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(memory);

        Tensor output = target;

        foreach (TransformerDecoderLayer layer in layers)
        {
            // The same masks reach every block; only the running output changes from block to
            // block.
            output = layer.Forward(output, memory, targetMask, memoryMask);
        }

        return output;
    }

    /// <summary>
    /// Starts a decode: one cross-attention cache per block, each holding that
    /// block's projected key and value of the memory. Self-attention caches
    /// start unset and grow in <see cref="Step" />.
    /// </summary>
    public DecoderLayerCache[] InitializeCache(Tensor memory)
    {
        ArgumentNullException.ThrowIfNull(memory);

        // Every block builds its own cache from the same memory, because each block projects the
        // memory with its own weights.
        var cache = new DecoderLayerCache[layers.Length];
        for (int layer = 0; layer < layers.Length; layer++)
        {
            cache[layer] = layers[layer].InitializeCache(memory);
        }

        return cache;
    }

    /// <summary>
    /// Decodes one position per beam — <paramref name="query" /> is [N, 1, E],
    /// the position the next attention step lands on. Each block reads its
    /// cached keys and values and returns its updated cache;
    /// <see cref="TransformerDecodeState.Reorder" /> later permutes the caches
    /// along batch exactly as the sampling re-order permutes token buffers.
    /// </summary>
    public (Tensor Output, DecoderLayerCache[] Cache) Step(Tensor query, DecoderLayerCache[] cache)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(cache);
        // Caches are matched to blocks by index, so the array length must equal the block count.
        if (cache.Length != layers.Length)
        {
            throw new ArgumentException(
                $"TransformerDecoder.Step requires one cache per block, got {cache.Length} for {layers.Length} blocks.",
                nameof(cache));
        }

        var updated = new DecoderLayerCache[layers.Length];
        Tensor output = query;

        for (int layer = 0; layer < layers.Length; layer++)
        {
            (output, updated[layer]) = layers[layer].Step(output, cache[layer]);
        }

        return (output, updated);
    }

    public override Shape OutputShape(Shape inputShape)
    {
        Shape output = inputShape;

        foreach (TransformerDecoderLayer layer in layers)
        {
            // The shape threads through every block in order, as in Forward.
            output = layer.OutputShape(output);
        }

        return output;
    }
}
