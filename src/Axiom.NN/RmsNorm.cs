namespace Axiom.NN;

using Axiom.Core;

/// <summary>
/// RMS normalisation — a simplified, cheaper <see cref="LayerNorm"/> that skips the mean
/// subtraction. Used by modern transformer stacks (LLaMA-style).
/// </summary>
public sealed class RMSNorm : LayerNormBase
{
    /// <summary>Creates an RMS norm with a scalar <paramref name="normalizedSize"/>.</summary>
    public RMSNorm(long normalizedSize, double eps = 1e-5, Device? device = null)
        : this(normalizedShape: [normalizedSize], eps, Dtype.Default, device)
    {
    }

    public RMSNorm(long[] normalizedShape, double eps = 1e-5, Device? device = null)
        : this(normalizedShape, eps, Dtype.Default, device)
    {
    }

    public RMSNorm(long[] normalizedShape, double eps, Dtype dtype, Device? device = null)
        : base(normalizedShape, eps, dtype, device)
    {
    }

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        EnsureTrailingMatches(input.Shape);

        // RMS norm: x / sqrt(mean(x^2) + eps), with learnable affine weight (no bias).
        var squared = input.Square();
        // keepdim true leaves size-1 reduced axes, so the mean broadcasts back against input.
        var mean = squared.Mean(ReductionDims, true);
        // eps sits inside the root so an all-zero row divides by sqrt(eps), not zero. For example,
        // x = [3, 4] gives mean square 12.5 and a scale of about 0.283.
        var shifted = mean.Add(mean.FullLike(Eps));
        var inverseRms = shifted.Rsqrt();
        return input.Mul(inverseRms).Mul(Weight.Value);
    }
}
