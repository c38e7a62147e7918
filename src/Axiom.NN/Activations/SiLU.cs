using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Applies the sigmoid linear unit, <c>x · σ(x)</c>, elementwise.
/// </summary>
public sealed class SiLU : Module
{
    /// <inheritdoc />
    public override Tensor Forward(Tensor input)
    {
        // Shape is untouched, which is why OutputShape returns the input shape as it stands.
        ArgumentNullException.ThrowIfNull(input);

        return input.Silu();
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape) => inputShape;
}
