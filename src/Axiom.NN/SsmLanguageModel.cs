using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// A decoder language model built from Mamba blocks, exposing the same
/// encoder-style forward as the Transformer language model the training
/// builders consume.
/// </summary>
public sealed class SsmLanguageModel : Module
{
    private readonly Embedding embedding;
    private readonly SsmDecoder decoder;
    private readonly Linear head;

    public SsmLanguageModel(
        int vocabSize,
        int modelDim,
        int numLayers,
        int stateDim = 16,
        int convKernel = 4,
        int expand = 2,
        Device? device = null) : this(
        vocabSize,
        modelDim,
        numLayers,
        stateDim,
        convKernel,
        expand,
        Dtype.Default,
        device)
    {
    }

    public SsmLanguageModel(
        int vocabSize,
        int modelDim,
        int numLayers,
        int stateDim,
        int convKernel,
        int expand,
        Dtype dtype,
        Device? device = null)
    {
        embedding = RegisterModule(
            "embedding",
            new Embedding(vocabSize, modelDim, dtype, device));
        decoder = RegisterModule(
            "decoder",
            new SsmDecoder(numLayers, modelDim, stateDim, convKernel, expand, dtype, device));
        head = RegisterModule(
            "head",
            new Linear(vocabSize, dtype, true, device));
    }

    /// <summary>
    /// The decoder stack, exposed for cache-free generation: the full forward
    /// over a grown prefix each step.
    /// </summary>
    public SsmDecoder Decoder => decoder;

    /// <summary>The output projection to the vocabulary.</summary>
    public Linear Head => head;

    public int NumLayers => decoder.NumLayers;

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Ids pass through embedding, the Mamba stack and the head in that order, giving one
        // vocabulary-sized score vector per position.
        return head.Forward(decoder.Forward(embedding.Forward(input)));
    }

    /// <summary>
    /// Begins decoding with an empty state: every block's recurrent state
    /// unset (zero carry) and position zero. Unlike the transformer there is
    /// no memory to encode.
    /// </summary>
    public SsmDecodeState StartDecode() =>
        new(new MambaState?[decoder.NumLayers], 0);

    /// <summary>
    /// Decodes the token at the next position of every beam, reading each
    /// block's state and returning the advanced one. The output is the head
    /// applied to the decoded step.
    /// </summary>
    public (Tensor Output, SsmDecodeState State) DecodeStep(Tensor token, SsmDecodeState state)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(state);

        (Tensor hidden, MambaState?[] layers) = decoder.DecodeStep(embedding.Forward(token), state.Layers);
        // Each call consumes exactly one token per beam, so the position advances by one.
        return (head.Forward(hidden), new SsmDecodeState(layers, state.Position + 1));
    }

    public override Shape OutputShape(Shape inputShape)
    {
        // Only the rank is checked here, before the embedding sees the shape, so a wrong rank is
        // reported against this model. The shape chain follows the same order as Forward.
        EnsureIdShape(inputShape);
        return head.OutputShape(decoder.OutputShape(embedding.OutputShape(inputShape)));
    }

    public override Shape Build(Shape inputShape)
    {
        // Build runs the same embedding, decoder and head chain as OutputShape, after the same
        // rank check.
        EnsureIdShape(inputShape);
        return head.Build(decoder.Build(embedding.Build(inputShape)));
    }

    private static void EnsureIdShape(Shape inputShape)
    {
        if (inputShape.Rank != 2)
        {
            throw new ArgumentException(
                $"{nameof(SsmLanguageModel)} requires a rank-two [N, T] id shape, got rank {inputShape.Rank}.",
                nameof(inputShape));
        }
    }
}
