/*
 * Applies tanh to each element; the shape passes through unchanged.
 */
using Axiom.Core;

namespace Axiom.NN;

public sealed class Tanh : Module
{
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        return input.Tanh();
    }

    public override Shape OutputShape(Shape inputShape) => inputShape;
}
