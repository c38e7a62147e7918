namespace Axiom.NN;

/// <summary>
/// The lookup-table module: maps integer token ids to learned vectors, the opening layer of every
/// sequence model (transformers, GANs, LSTMs; maps to PyTorch's <c>nn.Embedding</c>). The forward
/// is the differentiable gather <c>IndexSelect(0, ids.Reshape(-1))</c> over a master-float
/// <c>[NumEmbeddings, EmbeddingDim]</c> weight, so gradients scatter-add back into exactly the
/// gathered rows; the integer input carries no gradient.
/// </summary>
public sealed class Embedding : Module
{
    /// <summary>The lookup table, one <c>EmbeddingDim</c> vector per id.</summary>
    private readonly Parameter weight;

    /// <summary>Initialize the table under the default normal (mean 0, standard deviation 1) policy.</summary>
    /// <param name="numEmbeddings">The vocabulary size — the number of distinct ids.</param>
    /// <param name="embeddingDim">The width of each vector.</param>
    /// <param name="device">The registration home; the default context device when <c>null</c>.</param>
    /// <param name="initializer">The weight policy; defaults to normal (mean 0, std 1).</param>
    /// <exception cref="ArgumentOutOfRangeException">A dimension is not strictly positive.</exception>
    public Embedding(int numEmbeddings, int embeddingDim, Device? device = null,
        IInitializer? initializer = null)
        : this(numEmbeddings, embeddingDim, Dtype.Default, device, initializer)
    {
    }

    /// <summary>Initialize with an explicit dtype.</summary>
    /// <param name="numEmbeddings">The vocabulary size — the number of distinct ids.</param>
    /// <param name="embeddingDim">The width of each vector.</param>
    /// <param name="dtype">The parameter dtype.</param>
    /// <param name="device">The registration home; the default context device when <c>null</c>.</param>
    /// <param name="initializer">The weight policy; defaults to normal (mean 0, std 1).</param>
    /// <exception cref="ArgumentOutOfRangeException">A dimension is not strictly positive.</exception>
    public Embedding(int numEmbeddings, int embeddingDim, Dtype dtype, Device? device = null,
        IInitializer? initializer = null)
    {
        // Both widths are checked before any parameter is registered, so a bad size leaves nothing
        // half-built.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numEmbeddings);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(embeddingDim);

        NumEmbeddings = numEmbeddings;
        EmbeddingDim = embeddingDim;

        // PyTorch's nn.Embedding default is N(0, 1) over the TABLE, the deliberate exception to
        // the fan-scaled linear/conv family — the table has no fan to scale by.
        weight = RegisterParameter("weight", initializer ?? Init.Normal(0d, 1d), [numEmbeddings, embeddingDim], dtype, device);
    }

    /// <summary>The vocabulary size: the number of distinct ids the table holds.</summary>
    public int NumEmbeddings { get; }

    /// <summary>The width of each lookup vector.</summary>
    public int EmbeddingDim { get; }

    /// <inheritdoc />
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Only Int64 ids are accepted. Other integer dtypes are rejected, not cast.
        if (input.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                $"Embedding requires an Int64 id tensor, got {input.Dtype}.",
                nameof(input));
        }

        // Gather the flattened ids' rows and restore the batch axes over the vector axis.
        var rows = weight.Value.IndexSelect(0, input.Reshape(-1L));
        // Flattening lets one gather serve any batch rank. Example: ids [2, 5] with EmbeddingDim 8
        // gather a [10, 8] block, which reshapes to [2, 5, 8].
        return rows.Reshape([.. input.Shape, EmbeddingDim]);
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape) =>
        new([.. inputShape, EmbeddingDim]);
}
