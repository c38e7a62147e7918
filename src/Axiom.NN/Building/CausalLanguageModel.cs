using Axiom.Core;

namespace Axiom.NN;

/// <summary>A complete causal language model: token embedding plus positional encoding, a masked decoder stack, and a vocabulary projection head. Inputs and outputs are [N, T]-shaped.</summary>
public sealed class CausalLanguageModel : Module
{
    private readonly int embedDim;
    private readonly Dtype dtype;
    private readonly Device? device;
    private readonly Embedding embedding;
    private readonly IPositionalScheme positional;
    private readonly CausalDecoder decoder;
    private readonly Linear head;

    /// <summary>Creates the model with defaults as <see cref="CausalDecoder"/>.</summary>
    public CausalLanguageModel(int vocabSize, int embedDim, int numHeads, int numLayers, int feedForwardDim,
        double dropout = 0.1, int maxLength = 5000, Device? device = default,
        IPositionalScheme? positional = null, int? numKvHeads = null, Func<Module>? activation = null)
        : this(vocabSize, embedDim, numHeads, numLayers, feedForwardDim, dropout, maxLength, Dtype.Default,
            device, positional, numKvHeads, activation) { }

    /// <param name="dtype">The computation dtype.</param>
    public CausalLanguageModel(int vocabSize, int embedDim, int numHeads, int numLayers, int feedForwardDim,
        double dropout, int maxLength, Dtype dtype, Device? device = default, IPositionalScheme? positional = null,
        int? numKvHeads = null, Func<Module>? activation = null)
    {
        this.embedDim = embedDim;
        this.dtype = dtype;
        this.device = device;
        embedding = RegisterModule(nameof(embedding), new Embedding(vocabSize, embedDim, dtype, device));
        // One scheme instance serves both the input encoding here and every decoder block.
        this.positional = RegisterScheme(positional ?? new PositionalEncoding(embedDim, maxLength, dropout, dtype, device));
        decoder = RegisterModule(nameof(decoder),
            new CausalDecoder(numLayers, embedDim, numHeads, feedForwardDim, dropout, dtype, device, this.positional,
                numKvHeads, activation));
        head = RegisterModule(nameof(head), new Linear(vocabSize, dtype, device: device));
    }

    // The scheme also registers as a module: fitting and serialization traverse it.
    private IPositionalScheme RegisterScheme(IPositionalScheme scheme)
    {
        // The cast throws if the scheme does not derive from Module. Registering it puts its state
        // into traversal and serialization.
        RegisterModule(nameof(positional), (Module)scheme);
        return scheme;
    }

    /// <summary>The causal decoder stack.</summary>
    public CausalDecoder Decoder => decoder;

    /// <summary>The projection from decoder to vocabulary logits.</summary>
    public Linear Head => head;

    /// <inheritdoc cref="CausalDecoder.NumLayers"/>
    public int NumLayers => decoder.NumLayers;

    /// <inheritdoc cref="CausalDecoder.NumKvHeads"/>
    public int NumKvHeads => decoder.NumKvHeads;

    /// <inheritdoc cref="CausalDecoder.HeadDim"/>
    public int HeadDim => decoder.HeadDim;

    internal Dtype ParameterDtype => dtype;

    internal Device? ParameterDevice => device;

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The mask is sized by T = input.Shape[1] and is disposed once the forward pass has
        // produced the logits.
        using var mask = Attention.CausalMask(input.Shape[1], dtype, device);
        // A full sequence always starts at position 0.
        var embedded = positional.EncodeInput(embedding.Forward(input), 0);
        var decoded = decoder.Forward(embedded, mask);
        return head.Forward(decoded);
    }

    /// <summary>Runs a full-sequence training pass that also returns a segmented checkpoint over the decoder blocks.</summary>
    public (Tensor Logits, Checkpoint Checkpoint) ForwardCheckpointed(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // No using here: the checkpoint's segments capture this mask and read it after this method
        // returns.
        var mask = Attention.CausalMask(input.Shape[1], dtype, device);
        var embedded = positional.EncodeInput(embedding.Forward(input), 0);
        var checkpoint = decoder.Checkpointed(embedded, mask);
        return (head.Forward(checkpoint.Output), checkpoint);
    }

    /// <summary>Input to a fresh <see cref="DecodeStep"/> walk.</summary>
    public CausalDecodeState StartDecode() => new(new AttentionCache?[decoder.NumLayers], 0);

    /// <summary>Runs one token through the model, returning next-token logits [N, vocab] and the updated state.</summary>
    public (Tensor Logits, CausalDecodeState State) DecodeStep(Tensor token, CausalDecodeState state)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(state);
        // A [N] token batch becomes [N, 1], a one-step sequence. It is encoded at state.Position,
        // so the fifth token, fed at Position 4, gets the same encoding it would get inside a full
        // pass.
        var embedded = positional.EncodeInput(embedding.Forward(token.Reshape([token.Shape[0], 1])), state.Position);
        var (decoded, cache) = decoder.Step(embedded, state.Layers);
        // Select(1, 0) drops the time axis, turning [N, 1, vocab] into [N, vocab]. The input state
        // is not modified.
        return (head.Forward(decoded).Select(1, 0), new CausalDecodeState(cache, state.Position + 1));
    }

    /// <summary>Runs one token through the model against one preallocated <see cref="PagedKvCache"/> per block, returning next-token logits [N, vocab].</summary>
    public Tensor DecodeStepPaged(Tensor token, IReadOnlyList<PagedKvCache> caches,
        IReadOnlyList<int> sequenceIds, int position)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(caches);
        ArgumentNullException.ThrowIfNull(sequenceIds);
        // Position is both the encoding offset and the cache write offset. The caller must advance
        // it by one per step.
        var embedded = positional.EncodeInput(embedding.Forward(token.Reshape([token.Shape[0], 1])), position);
        var decoded = decoder.StepPaged(embedded, caches, sequenceIds, position);
        return head.Forward(decoded).Select(1, 0);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        EnsureIdShape(inputShape);
        // Shapes pass through embedding, then the positional scheme, then the decoder, then the
        // head, in the same order as Forward.
        return head.OutputShape(decoder.OutputShape(((Module)positional).OutputShape(embedding.OutputShape(inputShape))));
    }

    /// <inheritdoc/>
    public override Shape Build(Shape inputShape)
    {
        EnsureIdShape(inputShape);
        // Each Build consumes the shape built by the previous stage, so this order must match
        // Forward.
        return head.Build(decoder.Build(((Module)positional).Build(embedding.Build(inputShape))));
    }

    private static void EnsureIdShape(Shape inputShape)
    {
        if (inputShape.Rank != 2)
            throw new ArgumentException($"CausalLanguageModel requires a rank-two [N, T] id shape, got rank {inputShape.Rank}.", nameof(inputShape));
    }
}
