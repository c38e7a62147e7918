using System;
using System.Globalization;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// A chain of modules applied in order.
/// </summary>
public sealed class Sequential : Module
{
    private readonly Module[] layers;

    /// <summary>
    /// Initializes a new instance of the <see cref="Sequential"/> class.
    /// </summary>
    /// <param name="layers">
    /// The modules, applied in the order given.
    /// </param>
    public Sequential(params Module[] layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        this.layers = new Module[layers.Length];
        for (int i = 0; i < layers.Length; i++)
        {
            // Children are named "0", "1", … by position using the invariant culture, so parameter
            // names do not change with the current culture.
            this.layers[i] = RegisterModule(i.ToString(CultureInfo.InvariantCulture), layers[i]);
        }
    }

    /// <inheritdoc />
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        Tensor output = input;
        foreach (Module layer in layers)
        {
            // With no layers the input comes back unchanged.
            output = layer.Forward(output);
        }

        return output;
    }

    /// <inheritdoc />
    public override Shape OutputShape(Shape inputShape)
    {
        Shape output = inputShape;
        foreach (Module layer in layers)
        {
            output = layer.OutputShape(output);
        }

        return output;
    }

    /// <inheritdoc />
    public override Shape Build(Shape inputShape)
    {
        Shape output = inputShape;
        foreach (Module layer in layers)
        {
            // Build runs in order because each layer is built on the shape the previous layer
            // produced.
            output = layer.Build(output);
        }

        return output;
    }
}
