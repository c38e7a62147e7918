using ScalarType = TorchSharp.torch.ScalarType;

namespace Axiom.Core;

/// <summary>The element type of a tensor. Storage is always double; results are rounded to the dtype.</summary>
public sealed class Dtype
{
    private Dtype(string name, ScalarType raw, int byteSize, bool isFloatingPoint)
    {
        Name = name;
        Raw = raw;
        ByteSize = byteSize;
        IsFloatingPoint = isFloatingPoint;
    }

    /// <summary>32-bit float, the default floating type.</summary>
    public static Dtype Float32 { get; } = new("Float32", ScalarType.Float32, 4, true);

    /// <summary>64-bit float.</summary>
    public static Dtype Float64 { get; } = new("Float64", ScalarType.Float64, 8, true);

    /// <summary>16-bit float.</summary>
    public static Dtype Float16 { get; } = new("Float16", ScalarType.Float16, 2, true);

    /// <summary>64-bit signed integer.</summary>
    public static Dtype Int64 { get; } = new("Int64", ScalarType.Int64, 8, false);

    /// <summary>8-bit signed integer.</summary>
    public static Dtype Int8 { get; } = new("Int8", ScalarType.Int8, 1, false);

    /// <summary>Boolean, stored as 0 or 1.</summary>
    public static Dtype Bool { get; } = new("Bool", ScalarType.Bool, 1, false);

    /// <summary>The default floating type, <see cref="Float32"/>.</summary>
    public static Dtype Default => Float32;

    /// <summary>Gets the binding layer's scalar type for this dtype.</summary>
    public ScalarType Raw { get; }

    /// <summary>Gets the size of one element in bytes.</summary>
    public int ByteSize { get; }

    internal string Name { get; }

    internal bool IsFloatingPoint { get; }

    /// <summary>Returns the dtype for a binding-layer scalar type.</summary>
    internal static Dtype FromRaw(ScalarType raw) => raw switch
    {
        ScalarType.Float32 => Float32,
        ScalarType.Float64 => Float64,
        ScalarType.Float16 => Float16,
        ScalarType.Int64 => Int64,
        ScalarType.Int8 => Int8,
        ScalarType.Bool => Bool,
        _ => throw new ArgumentOutOfRangeException(nameof(raw), raw, "Unknown scalar type."),
    };

    /// <inheritdoc />
    public override string ToString() => Name;

    /// <summary>Rounds a computed value to this dtype.</summary>
    internal double Round(double value)
    {
        // Casting through float rounds to the nearest single-precision value, so a Float32 tensor
        // never holds more precision than 32 bits.
        if (this == Float32)
        {
            return (float)value;
        }

        if (this == Float64)
        {
            return value;
        }

        if (this == Float16)
        {
            // The round trip through Half rounds to 16-bit precision; values beyond Half's range
            // become infinity.
            return (double)(Half)value;
        }

        if (this == Bool)
        {
            // Any nonzero value becomes 1, including NaN, because NaN != 0 is true.
            return value != 0d ? 1d : 0d;
        }

        // Integer dtypes truncate toward zero (2.9 becomes 2, -2.9 becomes -2); NaN maps to 0 so
        // integer storage never holds NaN.
        return double.IsNaN(value) ? 0d : Math.Truncate(value);
    }

    /// <summary>The wider of two float types, or the float one, or the wider integer type.</summary>
    internal static Dtype Promote(Dtype a, Dtype b)
    {
        if (a == b)
        {
            return a;
        }

        // A float type wins over an integer or Bool regardless of width, e.g. Int64 with Float16
        // gives Float16.
        if (a.IsFloatingPoint != b.IsFloatingPoint)
        {
            return a.IsFloatingPoint ? a : b;
        }

        // Bool with an integer type gives the integer type.
        if (a == Bool || b == Bool)
        {
            return a == Bool ? b : a;
        }

        // Both are integers here; the wider wins, and on equal size the left operand is kept.
        return a.ByteSize >= b.ByteSize ? a : b;
    }
}
