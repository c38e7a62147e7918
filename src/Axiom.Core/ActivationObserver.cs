namespace Axiom.Core;

/// <summary>Collects the range of the activations seen during calibration and freezes it into a per-tensor scale.</summary>
public sealed class ActivationObserver
{
    private readonly int maxLevel;
    private double min;
    private double max;

    /// <summary>Initializes a new instance of the <see cref="ActivationObserver"/> class.</summary>
    /// <param name="scheme">The scheme the scale is for.</param>
    public ActivationObserver(QuantScheme scheme) => maxLevel = scheme.MaxLevel;

    /// <summary>Merges the range of <paramref name="input"/> into the running range.</summary>
    /// <param name="input">A sample of the activations.</param>
    public void Observe(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        foreach (double value in input.Data)
        {
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }
    }

    /// <summary>Returns the symmetric per-tensor scale (Float32, shape <c>[1]</c>) of everything observed.</summary>
    public Tensor FreezeScale() =>
        new([QuantizedTensor.ScaleOf(Math.Max(-min, max), maxLevel)], [1], Dtype.Float32);
}
