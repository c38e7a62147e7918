using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Applies the logistic sigmoid, elementwise.
/// </summary>
public sealed class Sigmoid : Module
{
    /// <inheritdoc />
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Elementwise, so the result keeps the input's shape, as OutputShape reports.
        return input.Sigmoid();
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape) => inputShape;
}
