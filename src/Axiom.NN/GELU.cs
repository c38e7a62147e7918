namespace Axiom.NN;

/// <summary>
/// The Gaussian error linear unit: <c>x · Phi(x)</c>, exact (erf) by default or the tanh
/// approximation.
/// </summary>
/// <param name="approximate">"none" for the exact erf form or "tanh"; defaults to exact.</param>
public sealed class GELU(string approximate = "none") : Module
{
    /// <summary>The approximation mode.</summary>
    public string Approximate { get; } = approximate is null
        ? throw new ArgumentNullException(nameof(approximate))
        : approximate;

    /// <summary>Apply the unary op to the whole tensor.</summary>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Only null is rejected at construction. The mode string reaches Gelu unchanged.
        return input.Gelu(Approximate);
    }

    /// <summary>The unchanged shape.</summary>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}
