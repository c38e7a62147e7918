namespace Axiom.NN;

using Axiom.Core;

/// <summary>
/// Layer normalisation over the trailing <see cref="LayerNormBase.NormalizedShape"/> axes:
/// <c>(x - mean) / sqrt(var + eps) · weight + bias</c>, with the biased variance.
/// </summary>
public sealed class LayerNorm : LayerNormBase
{
    private readonly Parameter bias;

    /// <summary>Creates a layer norm with the default epsilon and an explicit dtype.</summary>
    public LayerNorm(long[] normalizedShape, Dtype dtype, Device? device = null)
        : this(normalizedShape, 1e-5, dtype, device)
    {
    }

    /// <summary>Creates a layer norm with an explicit epsilon and dtype; the weight starts at 1 and the bias at 0.</summary>
    public LayerNorm(long[] normalizedShape, double eps, Dtype dtype, Device? device = null)
        : base(normalizedShape, eps, dtype, device)
    {
        bias = RegisterParameter("bias", Init.Zeros, normalizedShape, dtype, device);
    }

    /// <inheritdoc />
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        EnsureTrailingMatches(input.Shape);
        Tensor centered = input.Sub(input.Mean(ReductionDims, true));
        Tensor variance = centered.Square().Mean(ReductionDims, true);
        return centered.Mul(variance.Add(variance.FullLike(Eps)).Rsqrt()).Mul(Weight.Value).Add(bias.Value);
    }
}
