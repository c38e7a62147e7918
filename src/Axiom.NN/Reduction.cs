namespace Axiom.NN;

/// <summary>Specifies how element-wise losses are reduced.</summary>
public enum Reduction
{
    /// <summary>Applies no reduction.</summary>
    None,

    /// <summary>Averages the elements.</summary>
    Mean,

    /// <summary>Sums the elements.</summary>
    Sum,
}
