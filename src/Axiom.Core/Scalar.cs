namespace Axiom.Core;

/// <summary>A single number used as a fill value; converts from double and bool.</summary>
/// <param name="Value">The value as a double.</param>
public readonly record struct Scalar(double Value)
{
    /// <summary>Wraps a double.</summary>
    public static implicit operator Scalar(double value) => new(value);

    /// <summary>Wraps a bool as 1 or 0.</summary>
    public static implicit operator Scalar(bool value) => new(value ? 1d : 0d);
}
