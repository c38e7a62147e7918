namespace Axiom.NN;

using Axiom.Core;

/// <summary>
/// Residual vector quantizer: a stack of <see cref="VectorQuantizer"/>s, each quantizing the
/// residual error of the previous. Approximates a vector with a few codes per latent —
/// SoundStream / EnCodec use this to compress an audio latent into a compact code stream.
/// </summary>
/// <remarks>
/// <para>
/// Quantisation runs the levels in order: each level quantises the residual and then the
/// residual is reduced by that level's quantised output.
/// </para>
/// <para>
/// The <see cref="ResidualVectorQuantizerOutput.Codes"/> returned alongside
/// <see cref="ResidualVectorQuantizerOutput.Quantized"/> is an int64 tensor of shape
/// <c>[NumQuantizers, ...rest]</c>. Each <c>codes[k]</c> is the per-position code from the
/// level-<c>k</c> sub-quantizer, so downstream consumers may decode any leading prefix of levels.
/// </para>
/// <para>
/// <see cref="Quantize"/> and <see cref="Dequantize"/> are inference primitives with
/// chained residual semantics: callers round-trip <c>Quantize(input)</c> →
/// <c>Dequantize(codes)</c> to get the quantised output without computing a loss.
/// </para>
/// </remarks>
public sealed class ResidualVectorQuantizer : Module
{
    /// <summary>
    /// Each level gets its own codebook; all share dim, so the residual keeps the input's shape
    /// through the whole chain.
    /// </summary>
    readonly int dim;
    readonly int numQuantizers;
    readonly VectorQuantizer[] levels;

    /// <summary>Builds an RVQ with <paramref name="numQuantizers"/> sequential residual VQ levels.</summary>
    public ResidualVectorQuantizer(int dim, int numQuantizers, int numCodes,
        double decay = 0.99, double commitmentWeight = 0.25, double epsilon = 1e-5, double deadCodeThreshold = 1.0,
        Device? device = null, IInitializer? initializer = null)
        : this(dim, numQuantizers, numCodes, decay, commitmentWeight, epsilon, deadCodeThreshold, Dtype.Default, device, initializer)
    {
    }

    /// <summary>Builds with an explicit parameter dtype.</summary>
    public ResidualVectorQuantizer(int dim, int numQuantizers, int numCodes,
        double decay, double commitmentWeight, double epsilon, double deadCodeThreshold, Dtype dtype,
        Device? device = null, IInitializer? initializer = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numQuantizers);

        this.dim = dim;
        this.numQuantizers = numQuantizers;
        levels = new VectorQuantizer[numQuantizers];
        for (var i = 0; i < numQuantizers; i++)
        {
            // The module names level0, level1, … are the ones these sub-quantizers are registered
            // under, and level i must decode codes[i], so reordering this loop changes which
            // codebook owns which code row.
            levels[i] = RegisterModule($"level{i}", new VectorQuantizer(dim, numCodes, decay,
                commitmentWeight, epsilon, deadCodeThreshold, dtype, device, initializer));
        }
    }

    /// <summary>Element dimensionality of every codebook.</summary>
    public int Dim => dim;

    /// <summary>Number of quantizer levels (RVQ depth).</summary>
    public int NumQuantizers => numQuantizers;

    /// <summary>Forward pass returning the chained quantised output, the stacked codes, and the summed commitment loss.</summary>
    public ResidualVectorQuantizerOutput ForwardWithLoss(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var residual = input;
        // The running sum starts at zero so that after the loop it equals the sum of every level's
        // output.
        var quantized = input.FullLike(0.0);
        // Mean of a zero tensor gives a scalar zero on the input's device and dtype, so each
        // level's loss can be added to it without a special first case.
        var loss = input.FullLike(0.0).Mean();
        var codes = new Tensor[numQuantizers];
        for (var i = 0; i < numQuantizers; i++)
        {
            var level = levels[i].ForwardWithLoss(residual);
            // The residual must shrink before the next level runs: level i+1 sees input minus the
            // outputs of levels 0..i. For example, input 1.0 with level 0 giving 0.8 leaves 0.2
            // for level 1.
            residual = residual.Sub(level.Quantized);
            quantized = quantized.Add(level.Quantized);
            loss = loss.Add(level.Loss);
            codes[i] = level.Codes;
        }

        // Stacking on axis 0 puts the level index first, giving [NumQuantizers, ...rest].
        return new ResidualVectorQuantizerOutput(quantized, Tensor.Stack(codes, 0), loss);
    }

    /// <summary>Runs the forward pass and returns only the quantised tensor.</summary>
    public override Tensor Forward(Tensor input) => ForwardWithLoss(input).Quantized;

    /// <summary>
    /// Chained residual lookup over the <c>NumQuantizers</c> levels. Each level works on the
    /// residual left by the previous one — the inverse of <see cref="Dequantize"/>. Returns the
    /// stacked code tensor with shape <c>[NumQuantizers, ...rest]</c>.
    /// </summary>
    public Tensor Quantize(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var residual = input;
        var codes = new Tensor[numQuantizers];
        for (var i = 0; i < numQuantizers; i++)
        {
            var code = levels[i].Quantize(residual);
            // The residual is reduced by the codebook lookup of the chosen code, which is exactly
            // what Dequantize will add back, so the round trip matches level by level.
            var dequantized = levels[i].Dequantize(code);
            residual = residual.Sub(dequantized);
            codes[i] = code;
        }

        return Tensor.Stack(codes, 0);
    }

    /// <summary>
    /// Sums the per-level embedding lookups along the leading axis.
    /// Pairs with <see cref="Quantize"/> to complete an inference round-trip.
    /// </summary>
    public Tensor Dequantize(Tensor codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        if (codes.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                $"ResidualVectorQuantizer.Dequantize requires an Int64 code tensor, got {codes.Dtype}.",
                nameof(codes));
        }

        // Fewer rows than NumQuantizers are accepted so a leading prefix of levels can be decoded.
        // At least one row is required, which keeps sum non-null after the loop.
        if (codes.Rank < 1 || codes.Shape[0] < 1 || codes.Shape[0] > numQuantizers)
        {
            throw new ArgumentException(
                $"ResidualVectorQuantizer.Dequantize expects a leading axis in [1, {numQuantizers}].",
                nameof(codes));
        }

        // The shape without the level axis, which is the per-level code shape each sub-quantizer
        // expects.
        var innerShape = codes.Shape.ToArray()[1..];
        var levelCount = (int)codes.Shape[0];

        Tensor? sum = null;
        for (var i = 0; i < levelCount; i++)
        {
            // IndexSelect with a one-element index keeps a size-1 leading axis; the reshape drops
            // it.
            var levelCodes = codes.IndexSelect(0, Tensor.FromArray<long>([i], [1], codes.Device))
                                  .Reshape(innerShape);
            var dequantized = levels[i].Dequantize(levelCodes);
            sum = sum is null ? dequantized : sum.Add(dequantized);
        }

        return sum!;
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape) => levels[0].OutputShape(inputShape);
}
