using Axiom.Core;
using Axiom.Memory;

namespace Axiom.NN;

/// <summary>Packs the vector-quantizer loss and codes with the quantized output.</summary>
/// <param name="Quantized">The straight-through quantized output.</param>
/// <param name="Codes">The selected codebook indices.</param>
/// <param name="Loss">The commitment loss.</param>
public readonly record struct VectorQuantizerOutput(Tensor Quantized, Tensor Codes, Tensor Loss);

/// <summary>Quantizes the trailing axis of tensors with a nearest-neighbour EMA codebook.</summary>
public sealed class VectorQuantizer : Module
{
    private readonly int dim;
    private readonly int numCodes;
    private readonly double decay;
    private readonly double commitmentWeight;
    private readonly double epsilon;
    private readonly double deadCodeThreshold;
    private Tensor codebook;
    private Tensor clusterSize;
    private Tensor codebookAvg;

    /// <summary>Initialises a vector quantizer.</summary>
    /// <param name="dim">The quantized vector dimension.</param>
    /// <param name="numCodes">The number of codebook entries.</param>
    /// <param name="decay">The EMA decay in <c>[0, 1)</c>.</param>
    /// <param name="commitmentWeight">The committed-encoding loss weight.</param>
    /// <param name="epsilon">The Laplace smoothing constant.</param>
    /// <param name="deadCodeThreshold">The usage threshold below which a code is replaced.</param>
    /// <param name="device">The device the codebook is created on.</param>
    /// <param name="initializer">The codebook initializer (defaults to <see cref="Init.Normal"/>).</param>
    public VectorQuantizer(int dim, int numCodes, double decay = 0.99, double commitmentWeight = 0.25, double epsilon = 1E-5, double deadCodeThreshold = 1.0, Device? device = null, IInitializer? initializer = null)
        : this(dim, numCodes, decay, commitmentWeight, epsilon, deadCodeThreshold, Dtype.Default, device, initializer)
    {
    }

    /// <summary>Initialises a vector quantizer.</summary>
    public VectorQuantizer(
        int dim,
        int numCodes,
        double decay,
        double commitmentWeight,
        double epsilon,
        double deadCodeThreshold,
        Dtype dtype,
        Device? device = null,
        IInitializer? initializer = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numCodes);
        ArgumentOutOfRangeException.ThrowIfNegative(decay);
        // Decay must stay below 1. At 1 the interpolation weight 1 − decay is zero and batches
        // would never move the averages.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(decay, 1.0);
        ArgumentOutOfRangeException.ThrowIfNegative(commitmentWeight);
        ArgumentOutOfRangeException.ThrowIfNegative(epsilon);
        ArgumentOutOfRangeException.ThrowIfNegative(deadCodeThreshold);

        this.dim = dim;
        this.numCodes = numCodes;
        this.decay = decay;
        this.commitmentWeight = commitmentWeight;
        this.epsilon = epsilon;
        this.deadCodeThreshold = deadCodeThreshold;
        codebook = RegisterBuffer("codebook", (initializer ?? Init.Normal()).Initialize([numCodes, dim], dtype, device, Random));
        // Sizes start at 1 and the average starts as a copy of the codebook, so average / size
        // reproduces the initial codebook.
        clusterSize = RegisterBuffer("cluster_size", Tensor.Full([numCodes], 1.0, dtype, device));
        codebookAvg = RegisterBuffer("codebook_avg", codebook.Clone());
    }

    /// <summary>Gets the quantized vector dimension.</summary>
    public int Dim => dim;

    /// <summary>Gets the number of codebook entries.</summary>
    public int NumCodes => numCodes;

    /// <summary>Gets the exponential moving average decay.</summary>
    public double Decay => decay;

    /// <summary>Gets the committed-encoding loss weight.</summary>
    public double CommitmentWeight => commitmentWeight;

    /// <summary>Gets the dead-code replacement usage threshold.</summary>
    public double DeadCodeThreshold => deadCodeThreshold;

    /// <summary>Gets the current codebook tensor.</summary>
    public Tensor Codebook => codebook;

    /// <summary>Quantizes <paramref name="input"/> and returns output tensor, codes, and commitment loss.</summary>
    /// <param name="input">The tensor whose trailing axis must match the configured dimension.</param>
    /// <returns>The quantized tensor, its codes, and the commitment loss.</returns>
    public VectorQuantizerOutput ForwardWithLoss(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateShape(input.Shape);
        long[] shape = input.Shape.ToArray();
        Tensor flat = input.Reshape(-1, dim);

        Tensor indices;
        using (new NoGradScope())
        {
            // Code selection by argmin has no gradient, so it is computed outside the graph.
            indices = Nearest(flat);
        }

        Tensor selected = codebook.IndexSelect(0, indices);
        // Straight-through: the forward value equals the selected code, while the gradient reaches
        // flat unchanged. The codebook receives no gradient here.
        Tensor quantizedFlat = flat.Add(selected.Sub(flat).Detach());
        // The selected codes are detached, so this loss only pulls the inputs toward their codes.
        // The codebook is moved by the EMA update instead.
        Tensor squaredError = Loss.MeanSquaredError(flat, selected.Detach(), Reduction.Mean);
        Tensor loss = squaredError.Mul(squaredError.FullLike(commitmentWeight));

        // The codebook is updated only while gradients are enabled. The returned output already
        // used the pre-update codebook.
        if (GradMode.IsEnabled)
        {
            UpdateCodebook(flat, indices);
        }

        Tensor quantized = quantizedFlat.Reshape(shape);
        // The trailing axis is dropped. For example, input [4, 16, dim] gives codes [4, 16].
        Tensor codes = indices.Reshape(shape[..^1]);
        return new VectorQuantizerOutput(quantized, codes, loss);
    }

    /// <inheritdoc />
    public override Tensor Forward(Tensor input) => ForwardWithLoss(input).Quantized;

    /// <summary>Returns nearest-codebook integer indices for <paramref name="input"/>.</summary>
    /// <param name="input">The tensor whose trailing axis must match the configured dimension.</param>
    /// <returns>The nearest code indices.</returns>
    public Tensor Quantize(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateShape(input.Shape);
        long[] shape = input.Shape.ToArray();
        using (new NoGradScope())
        {
            return Nearest(input.Reshape(-1, dim)).Reshape(shape[..^1]);
        }
    }

    /// <summary>Reconstructs vectors from code indices.</summary>
    /// <param name="codes">The integer code tensor.</param>
    /// <returns>The reconstructed vectors.</returns>
    public Tensor Dequantize(Tensor codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        if (codes.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                $"VectorQuantizer.Dequantize requires an Int64 code tensor, got {codes.Dtype}.",
                nameof(codes));
        }

        Tensor flat = codebook.IndexSelect(0, codes.Reshape(-1));
        // The codes keep their shape and gain the vector axis. For example, [4, 16] becomes [4,
        // 16, dim].
        long[] output = [..codes.Shape, dim];
        return flat.Reshape(output);
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape)
    {
        ValidateShape(inputShape);
        return inputShape;
    }

    private Tensor Nearest(Tensor flat)
    {
        Tensor inputSquaredNorms = flat.Mul(flat).Sum([1], keepDimensions: true);
        Tensor codeSquaredNorms = codebook.Mul(codebook).Sum([1]);
        Tensor dotProducts = flat.Matmul(codebook.T());
        // Squared distance is ‖x‖² − 2x·c + ‖c‖². [N,1] and [K] broadcast against [N,K]. The
        // square root is skipped because it leaves the argmin unchanged.
        Tensor distances = inputSquaredNorms.Sub(dotProducts.Add(dotProducts)).Add(codeSquaredNorms);
        return distances.Argmin(1);
    }

    private void UpdateCodebook(Tensor flat, Tensor indices)
    {
        using (new NoGradScope())
        {
            Tensor oneHot = Tensor.Zeros([flat.Shape[0], numCodes], flat.Dtype, flat.Device)
                .Scatter(1, indices.Unsqueeze(1), 1.0);
            Tensor batchCounts = oneHot.Sum([0]);
            // This gives the per-code sums of the assigned vectors as [numCodes, dim]. The counts
            // above have shape [numCodes].
            Tensor batchSums = oneHot.T().Matmul(flat);

            // The result is decay·old + (1 − decay)·batch. For example, with decay 0.99, size 1
            // and 5 hits: 0.99 + 0.05 = 1.04.
            Tensor nextClusterSize = clusterSize.Lerp(batchCounts, 1.0 - decay);
            Tensor nextEmbeddingAverage = codebookAvg.Lerp(batchSums, 1.0 - decay);

            Tensor total = nextClusterSize.Sum();
            Tensor smoothed = nextClusterSize.Add(nextClusterSize.FullLike(epsilon))
                .Div(total.Add(total.FullLike(numCodes * epsilon)))
                .Mul(total);
            Tensor nextCodebook = nextEmbeddingAverage.Div(smoothed.Unsqueeze(1));

            // The dead test uses the unsmoothed size. With the defaults, a code missed by one
            // batch drops from 1 to 0.99, which is below 1.0, so it is replaced.
            Tensor deadMask = nextClusterSize.Lt(deadCodeThreshold);
            // Replacements are sampled on every update. The masks below blend them in only for
            // dead rows, so no branching is needed.
            Tensor replacement = SampleBatch(flat);
            Tensor deadFloat = deadMask.To(codebook).Unsqueeze(1);
            Tensor aliveFloat = deadFloat.FullLike(1.0).Sub(deadFloat);

            // A replaced code gets size 1 and average equal to its replacement, which restores
            // average / size = codebook.
            clusterSize = UpdateBuffer("cluster_size", nextClusterSize.MaskedFill(deadMask, 1.0));
            codebookAvg = UpdateBuffer("codebook_avg", nextEmbeddingAverage.Mul(aliveFloat).Add(replacement.Mul(deadFloat)));
            codebook = UpdateBuffer("codebook", nextCodebook.Mul(aliveFloat).Add(replacement.Mul(deadFloat)));
        }
    }

    private Tensor SampleBatch(Tensor flat)
    {
        int count = (int)flat.Shape[0];
        int[] permutation = Random.Permutation(count);
        long[] indices = new long[numCodes];
        for (int code = 0; code < numCodes; code++)
        {
            // Rows repeat when there are more codes than rows. For example, with 3 rows and 5
            // codes the picks are p0, p1, p2, p0, p1.
            indices[code] = permutation[code % count];
        }

        Tensor selected = Tensor.FromArray<long>(indices, [numCodes], flat.Device);
        return flat.IndexSelect(0, selected);
    }

    private void ValidateShape(IReadOnlyList<long> shape)
    {
        // Any leading shape is accepted, but a scalar or a mismatched trailing axis is rejected.
        if (shape.Count < 1 || shape[^1] != dim)
        {
            throw new ArgumentException($"VectorQuantizer expects a trailing axis of {dim}.", nameof(shape));
        }
    }
}
