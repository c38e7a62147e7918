/*
 * An encoder–decoder model. Source ids are embedded, positionally encoded from position zero and
 * run through the encoder into memory. Target ids take the same route through their own embedding
 * and the decoder, which attends to that memory under a causal mask, and the head projects the
 * result to target-vocabulary scores. Generation splits this into StartDecode, which encodes the
 * source once and builds per-block caches, and DecodeStep, which feeds one token per beam at the
 * state's position and returns a new state. One positional scheme instance serves the embedding
 * path, the encoder and the decoder.
 */
using Axiom.Core;

namespace Axiom.NN;

public sealed class Transformer : Module
{
    private readonly int embedDim;
    /// <summary>
    /// Dtype and device are kept so the causal mask built in Forward matches the model's element
    /// type and device.
    /// </summary>
    private readonly Dtype dtype;
    private readonly Device? device;
    private readonly Embedding sourceEmbedding;
    private readonly Embedding targetEmbedding;
    private readonly IPositionalScheme positional;
    private readonly TransformerEncoder encoder;
    private readonly TransformerDecoder decoder;
    private readonly Linear head;

    public Transformer(
        int sourceVocabSize,
        int targetVocabSize,
        int embedDim,
        int numHeads,
        int numEncoderLayers,
        int numDecoderLayers,
        int feedForwardDim,
        double dropout = 0.1,
        int maxLength = 5000,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null) : this(
        sourceVocabSize,
        targetVocabSize,
        embedDim,
        numHeads,
        numEncoderLayers,
        numDecoderLayers,
        feedForwardDim,
        dropout,
        maxLength,
        Dtype.Default,
        device,
        positional,
        numKvHeads)
    {
    }

    public Transformer(
        int sourceVocabSize,
        int targetVocabSize,
        int embedDim,
        int numHeads,
        int numEncoderLayers,
        int numDecoderLayers,
        int feedForwardDim,
        double dropout,
        int maxLength,
        Dtype dtype,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null)
    {
        this.embedDim = embedDim;
        this.dtype = dtype;
        this.device = device;
        sourceEmbedding = RegisterModule(
            "sourceEmbedding",
            new Embedding(
                sourceVocabSize,
                embedDim,
                dtype,
                device));
        targetEmbedding = RegisterModule(
            "targetEmbedding",
            new Embedding(
                targetVocabSize,
                embedDim,
                dtype,
                device));
        // Without a supplied scheme, a PositionalEncoding built from embedDim, maxLength and
        // dropout is used. maxLength reaches nothing else.
        this.positional = positional ?? new PositionalEncoding(
            embedDim,
            maxLength,
            dropout,
            dtype,
            device);
        // The scheme is registered as a child through a cast to Module, so a supplied scheme that
        // is not a Module throws InvalidCastException here.
        RegisterModule("positional", (Module)this.positional);
        encoder = RegisterModule(
            "encoder",
            new TransformerEncoder(
                numEncoderLayers,
                embedDim,
                numHeads,
                feedForwardDim,
                dropout,
                dtype,
                device,
                this.positional,
                numKvHeads));
        decoder = RegisterModule(
            "decoder",
            new TransformerDecoder(
                numDecoderLayers,
                embedDim,
                numHeads,
                feedForwardDim,
                dropout,
                dtype,
                device,
                this.positional,
                numKvHeads));
        head = RegisterModule(
            "head",
            new Linear(
                targetVocabSize,
                dtype,
                true,
                device));
    }

    public Linear Head => head;

    /// <summary>
    /// The source-side stack, exposed so generation can encode a source once
    /// into per-layer cross-attention state.
    /// </summary>
    public TransformerEncoder Encoder => encoder;

    /// <summary>
    /// The target-side stack, exposed so generation can run it one token at a
    /// time against <see cref="TransformerDecodeState" />.
    /// </summary>
    public TransformerDecoder Decoder => decoder;

    public Tensor Forward(Tensor source, Tensor target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // No source mask is passed, so every source position takes part in attention. Source and
        // target both start at position offset zero.
        Tensor memory = encoder.Forward(
            positional.EncodeInput(
                sourceEmbedding.Forward(source),
                0));
        using Tensor targetMask = Attention.CausalMask(
            target.Shape[1],
            dtype,
            device);
        // The mask is sized from the target's time axis. For T = 3, position 1 can attend to
        // positions 0 and 1 but not 2. The using declaration disposes the mask when Forward
        // returns, after the decoder has read it.
        Tensor decoded = decoder.Forward(
            positional.EncodeInput(
                targetEmbedding.Forward(target),
                0),
            memory,
            targetMask);
        // The head is applied at every target position, so the sequence axis stays in the output.
        return head.Forward(decoded);
    }

    /// <summary>
    /// Begins a decode: encodes the source once and returns the state to step
    /// from with position zero. Source padding is not threaded here.
    /// </summary>
    public TransformerDecodeState StartDecode(Tensor source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The source takes the same encoding route as in Forward, so the cached cross-attention
        // projections match the teacher-forced pass. The state starts at position 0, the same
        // offset Forward gives the target.
        Tensor memory = encoder.Forward(
            positional.EncodeInput(
                sourceEmbedding.Forward(source),
                0));
        return new TransformerDecodeState(decoder.InitializeCache(memory), 0);
    }

    /// <summary>
    /// Decodes the token at <see cref="TransformerDecodeState.Position" /> of
    /// every beam, embedding it at that position, and returns the projected
    /// logits — [N, vocab], the sequence axis already removed — with the state
    /// advanced. The arithmetic matches the teacher-forced path exactly; only
    /// the sequence axis collapses.
    /// </summary>
    public (Tensor Output, TransformerDecodeState State) DecodeStep(Tensor token, TransformerDecodeState state)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(state);

        // N -> [N, 1], the step's own sequence axis of length one.
        Tensor query = token.Reshape([token.Shape[0], 1]);
        // The offset is state.Position. The third step (Position 2) is therefore encoded as target
        // position 2, the place that token holds in Forward's zero-based pass.
        Tensor embedded = positional.EncodeInput(
            targetEmbedding.Forward(query),
            state.Position);
        (Tensor decoded, DecoderLayerCache[] cache) = decoder.Step(embedded, state.Layers);
        // Select(1, 0) drops the length-one sequence axis, giving [N, vocab]. The returned state
        // holds the caches from decoder.Step and Position + 1, and the incoming state object is
        // not modified.
        return (head.Forward(decoded).Select(1, 0), new TransformerDecodeState(cache, state.Position + 1));
    }

    public override Shape OutputShape(Shape inputShape)
    {
        // The id shape is checked before any submodule sees it.
        EnsureIdShape(inputShape);

        // This encoder branch's result is discarded. The returned shape comes from the target
        // branch alone, and both branches start from the same [N, T] input.
        encoder.OutputShape(
            ((Module)positional).OutputShape(
                sourceEmbedding.OutputShape(inputShape)));
        Shape decodedShape = decoder.OutputShape(
            ((Module)positional).OutputShape(
                targetEmbedding.OutputShape(inputShape)));
        return head.OutputShape(decodedShape);
    }

    public override Shape Build(Shape inputShape)
    {
        EnsureIdShape(inputShape);

        // Build walks the same two branches as OutputShape, so the encoder side is built from the
        // same [N, T] shape as the target side.
        encoder.Build(
            ((Module)positional).Build(
                sourceEmbedding.Build(inputShape)));
        return head.Build(
            decoder.Build(
                ((Module)positional).Build(
                    targetEmbedding.Build(inputShape))));
    }

    /// <summary>
    /// Rejects any input shape whose rank is not two, naming the rank received.
    /// </summary>
    private static void EnsureIdShape(Shape inputShape)
    {
        if (inputShape.Rank != 2)
        {
            throw new ArgumentException(
                $"{nameof(Transformer)} requires a rank-two [N, T] id shape, got rank {inputShape.Rank}.",
                nameof(inputShape));
        }
    }
}
