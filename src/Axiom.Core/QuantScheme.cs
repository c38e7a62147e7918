namespace Axiom.Core;

/// <summary>A symmetric integer quantization scheme: the bit width, the granularity and, per channel, the channel axis.</summary>
public readonly struct QuantScheme
{
    /// <summary>Initializes a new instance of the <see cref="QuantScheme"/> struct.</summary>
    /// <param name="bits">The bit width, from 2 to 8 (the values are held as Int8).</param>
    /// <param name="granularity">How many scales the quantized tensor carries.</param>
    /// <param name="axis">The channel axis for <see cref="QuantGranularity.PerChannel"/>; negative counts from the end.</param>
    public QuantScheme(int bits, QuantGranularity granularity, int axis = 0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bits, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(bits, 8);
        if (!Enum.IsDefined(granularity))
        {
            throw new ArgumentOutOfRangeException(nameof(granularity), granularity, "Unknown quantization granularity.");
        }

        Bits = bits;
        Granularity = granularity;
        Axis = axis;
    }

    /// <summary>Gets the bit width.</summary>
    public int Bits { get; }

    /// <summary>Gets how many scales the quantized tensor carries.</summary>
    public QuantGranularity Granularity { get; }

    /// <summary>Gets the channel axis of a per-channel scheme.</summary>
    public int Axis { get; }

    /// <summary>The largest quantized magnitude, <c>2^(bits-1) - 1</c>.</summary>
    internal int MaxLevel => Bits >= 2
        ? (1 << (Bits - 1)) - 1
        : throw new InvalidOperationException("The quantization scheme has no bit width; construct it with one.");

    /// <summary>An 8-bit scheme with one scale per index along <paramref name="axis"/>.</summary>
    /// <param name="axis">The channel axis; negative counts from the end.</param>
    public static QuantScheme Int8PerChannel(int axis) => new(8, QuantGranularity.PerChannel, axis);
}
