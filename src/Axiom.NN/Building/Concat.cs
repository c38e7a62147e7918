/*
 * Feeds one input to every branch in order and concatenates their outputs on the last axis; shape
 * propagation mirrors this by adding each branch's last-axis width to the first branch's shape.
 */
namespace Axiom.NN;

using Axiom.Core;
using System.Globalization;

/// <summary>Runs its branches on one input and joins their outputs on the last axis.</summary>
public sealed class Concat : Module
{
    private readonly Module[] branches;

    /// <summary>Creates the layer over its branches, in order; at least one branch is required.</summary>
    public Concat(params Module[] branches)
    {
        ArgumentNullException.ThrowIfNull(branches);
        if (branches.Length == 0)
            throw new ArgumentException("A concat requires at least one branch.", nameof(branches));
        // The branches go into a fresh array, so later writes to the caller's params array do not
        // change the layer, and each is registered under its index as its name.
        this.branches = new Module[branches.Length];
        for (var i = 0; i < branches.Length; i++)
            this.branches[i] = RegisterModule(i.ToString(CultureInfo.InvariantCulture), branches[i]);
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var outputs = new Tensor[branches.Length];
        for (var i = 0; i < branches.Length; i++)
            outputs[i] = branches[i].Forward(input);
        return Tensor.Cat(outputs, -1);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => Combine(inputShape, static (branch, shape) => branch.OutputShape(shape));

    /// <inheritdoc/>
    public override Shape Build(Shape inputShape) => Combine(inputShape, static (branch, shape) => branch.Build(shape));

    /// <summary>
    /// Takes branch 0's propagated shape as the template and adds only each other branch's last
    /// dimension to it, so branches giving [N, T, 8] and [N, T, 4] yield [N, T, 12]; the other axes
    /// come from branch 0 and are not compared.
    /// </summary>
    private Shape Combine(Shape inputShape, Func<Module, Shape, Shape> propagate)
    {
        var reference = propagate(branches[0], inputShape).ToArray();
        var axis = reference.Length - 1;
        for (var index = 1; index < branches.Length; index++)
        {
            var shape = propagate(branches[index], inputShape);
            reference[axis] += shape[shape.Rank - 1];
        }
        return new Shape(reference);
    }
}
