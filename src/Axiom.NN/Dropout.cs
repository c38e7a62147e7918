namespace Axiom.NN;

/// <summary>
/// The elementwise dropout module: zeroes each element with a given probability and scales the
/// survivors by <c>1 / (1 - probability)</c> (inverted dropout, reduced to a mask multiply over
/// a uniform draw), identity while gradients are disabled and a strict no-op at probability zero
/// (PyTorch's <c>nn.Dropout</c>).
/// </summary>
/// <param name="probability">The drop probability in <c>[0, 1)</c>; defaults to 0.5.</param>
/// <exception cref="ArgumentOutOfRangeException">
/// <paramref name="probability"/> is outside <c>[0, 1)</c>.
/// </exception>
public sealed class Dropout(double probability = 0.5) : Module
{
    /// <summary>The drop probability.</summary>
    public double Probability { get; } = probability < 0d || probability >= 1d
        ? throw new ArgumentOutOfRangeException(
            nameof(probability), probability, "Dropout probability must be in [0, 1).")
        : probability;

    /// <summary>Scale each element by its sampled mask.</summary>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Returns the same tensor, not a copy. A call with gradients disabled never draws from the
        // shared stream.
        if (Probability == 0d || !GradMode.IsEnabled)
        {
            return input;
        }

        var keep = 1d - Probability;
        var survivor = 1d / keep;
        var random = RandomState.Default;
        var values = new double[input.Count];
        for (var index = 0; index < values.Length; index++)
        {
            // Survives with probability keep. Example: p = 0.25 gives keep 0.75 and survivor 1 /
            // 0.75 ≈ 1.333, so the expected value of each element is unchanged.
            values[index] = random.NextUniform(0d, 1d) < keep ? survivor : 0d;
        }

        // The mask takes the input's shape, dtype and device, so the Mul is purely elementwise.
        var mask = Tensor.FromArray(
            values, [.. input.Shape], input.Dtype, input.Device);
        return input.Mul(mask);
    }

    /// <summary>The unchanged shape.</summary>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}
