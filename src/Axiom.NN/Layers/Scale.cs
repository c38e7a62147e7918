using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Wraps a module and multiplies its output by a fixed factor.
/// </summary>
public sealed class Scale : Module
{
    private readonly Module body;

    public Scale(double factor, Module body)
    {
        ArgumentNullException.ThrowIfNull(body);
        Factor = factor;
        // Registered under "0", so the body's parameters are named beneath this module.
        this.body = RegisterModule("0", body);
    }

    /// <summary>Gets the factor the body's output is multiplied by.</summary>
    public double Factor { get; }

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Tensor output = body.Forward(input);
        // FullLike matches the output's shape, dtype and device, so the product is elementwise.
        return output.Mul(output.FullLike(Factor));
    }

    public override Shape OutputShape(Shape inputShape) => body.OutputShape(inputShape);

    public override Shape Build(Shape inputShape) => body.Build(inputShape);
}
