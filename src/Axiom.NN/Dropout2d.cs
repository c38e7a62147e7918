namespace Axiom.NN;

/// <summary>
/// The channel dropout module: zeroes whole <c>H x W</c> feature maps with a given probability and
/// scales SURVIVING MAPS by <c>1 / (1 - probability)</c> (inverted dropout broadcast over the
/// spatial plane), identity while gradients are disabled and at probability zero (PyTorch's
/// <c>nn.Dropout2d</c>).
/// </summary>
/// <param name="probability">The drop probability in <c>[0, 1)</c>; defaults to 0.5.</param>
/// <exception cref="ArgumentOutOfRangeException">
/// <paramref name="probability"/> is outside <c>[0, 1)</c>.
/// </exception>
public sealed class Dropout2d(double probability = 0.5) : Module
{
    /// <summary>The drop probability.</summary>
    public double Probability { get; } = probability < 0d || probability >= 1d
        ? throw new ArgumentOutOfRangeException(
            nameof(probability), probability, "Dropout probability must be in [0, 1).")
        : probability;

    /// <summary>Scale each surviving feature map by its sampled mask, broadcast over the plane.</summary>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The rank check comes before the early return, so a wrong-rank input throws even at
        // probability zero or with gradients disabled.
        if (input.Rank != 4)
        {
            throw new ArgumentException(
                $"Dropout2d expects a 4-D [N, C, H, W] input, got rank {input.Rank}.",
                nameof(input));
        }

        if (Probability == 0d || !GradMode.IsEnabled)
        {
            return input;
        }

        var batch = input.Shape[0];
        var channels = input.Shape[1];
        var keep = 1d - Probability;
        var survivor = 1d / keep;
        var random = RandomState.Default;
        // One draw per (sample, channel) pair, not per element. Example: [8, 16, 32, 32] takes 128
        // draws.
        var values = new double[batch * channels];
        for (var index = 0; index < values.Length; index++)
        {
            values[index] = random.NextUniform(0d, 1d) < keep ? survivor : 0d;
        }

        // The [N, C, 1, 1] mask broadcasts over H and W, so a whole feature map is either zeroed
        // or scaled by the survivor factor together.
        var mask = Tensor.FromArray(values, [batch, channels, 1L, 1L], input.Dtype, input.Device);
        return input.Mul(mask);
    }

    /// <summary>The unchanged shape.</summary>
    public override Shape OutputShape(Shape inputShape)
    {
        // This applies the same rank rule as Forward, so shape inference rejects what Forward
        // would reject.
        if (inputShape.Rank != 4)
        {
            throw new ArgumentException(
                $"Dropout2d expects a 4-D [N, C, H, W] input shape, got rank {inputShape.Rank}.",
                nameof(inputShape));
        }

        return inputShape;
    }
}
