namespace Axiom.Core;

/// <summary>
/// Fake quantization for quantization-aware training: the forward pass sees the
/// quantize-dequantize value, the backward pass the straight-through identity.
/// </summary>
public static class FakeQuant
{
    /// <summary>Fake-quantizes a weight with the scales <see cref="QuantizedTensor.Quantize"/> would give it.</summary>
    /// <param name="weight">The float weight.</param>
    /// <param name="scheme">The weight scheme.</param>
    public static Tensor Weight(Tensor weight, QuantScheme scheme) => RoundTrip(weight, scheme);

    /// <summary>Fake-quantizes activations with the scale <see cref="QuantizedTensor.ActivationScale"/> gives them.</summary>
    /// <param name="input">The float activations.</param>
    /// <param name="scheme">The activation scheme, per tensor or per token.</param>
    public static Tensor Activation(Tensor input, QuantScheme scheme) => RoundTrip(input, scheme);

    private static Tensor RoundTrip(Tensor input, QuantScheme scheme)
    {
        using Tensor scale = QuantizedTensor.ActivationScale(input, scheme);
        double[] values = QuantizedTensor.Levels(input, scale, scheme.MaxLevel);
        int[]? map = Tensor.Offsets(input.Dims, scale.Dims);
        double[] scales = scale.Data;
        for (int i = 0; i < values.Length; i++)
        {
            values[i] *= scales[map?[i] ?? i];
        }

        return new Tensor(values, input.Dims, input.Dtype).Record(g => [g], input);
    }
}
