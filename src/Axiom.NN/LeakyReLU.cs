using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Leaky rectified linear unit: the identity for positive input and <c>negativeSlope · x</c> for
/// negative input.
/// </summary>
/// <remarks>
/// The stateless counterpart to <see cref="ReLU"/>. A small negative slope keeps a small
/// gradient flowing through the negative half of the line, which plain <see cref="ReLU"/> does
/// not — that keeps neurons from dying. A slope of zero degenerates to <see cref="ReLU"/>.
/// </remarks>
public sealed class LeakyReLU : Module
{
    private readonly double negativeSlope;

    /// <summary>
    /// Initializes a new instance of the <see cref="LeakyReLU"/> class.
    /// </summary>
    /// <param name="negativeSlope">The multiplier applied to negative inputs. Must be non-negative.</param>
    public LeakyReLU(double negativeSlope = 0.01)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(negativeSlope);
        this.negativeSlope = negativeSlope;
    }

    /// <summary>Gets the multiplier applied to negative inputs.</summary>
    public double NegativeSlope => negativeSlope;

    /// <inheritdoc />
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // max(x, 0) - slope * max(-x, 0) = x for x >= 0, slope * x for x < 0.
        Tensor positive = input.Relu();
        // An exact zero skips the extra negate, relu and multiply. With slope 0.01 and x = -2:
        // relu(-2) = 0, relu(2) = 2, so the result is 0 - 0.02 = -0.02.
        return negativeSlope == 0
            ? positive
            : positive.Sub(input.Neg().Relu().Multiply(negativeSlope));
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape) => inputShape;
}
